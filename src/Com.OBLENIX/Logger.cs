/*
 * Writes timestamped, level-tagged lines to GB2312 text files, opening a new file once the running
 * byte count passes the roll size. A Logger built with logEnable false sets nothing up, and Write
 * and Close then do nothing. NewStreamWriter names each file from the prefix, the current time
 * down to the second, the static LOG_ID counter and the suffix. If a write fails, the error goes
 * to the WMS event log, but only when both WMSEventLog and WMSNamedValues have been assigned.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.WindowsMediaServices.Interop;

namespace Com.OBLENIX
{
	/// <summary>
	/// 实现系统工作日志功能，提供写文件的同事向事件日志中写入信息的功能
	/// </summary>
	public class Logger
	{
		// 记录日志ID，表示当前系统中写入的日志总数
		public static int LOG_ID = 10000;
		// 当前日志文件读写指针
		private StreamWriter streamWriter;
		// 是否记录日志
		private bool logEnable;
		// 日志文件保存路径
		private string logPath;
		// 记录当前日志文件大小
		private int logSize;
		// 日志文件名前缀
		private string prefix;
		// 日志文件名后缀
		private string suffix;
		// 自动滚动日志文件大小
		private int rollSize;
		// 日志级别
		private LOG_LEVEL logLevel;
		// 用于同时将日志保存到WMS事件日志中
		public IWMSEventLog WMSEventLog;
		/// <summary>
		/// Passed to LogEvent together with WMSEventLog; the fallback logging is skipped unless
		/// both are set.
		/// </summary>
		public WMSNamedValues WMSNamedValues;

		/// <summary>
		/// 自动滚动日志文件大小，最小 100k
		/// </summary>
		public int RollSize
		{
			get{return rollSize;}
			set
			{
				// The setter takes kilobytes but stores bytes, so 100 becomes 102400 and the
				// getter returns bytes.
				if(value >= 100)
				{
					rollSize = value * 1024;
				}
				else
				{
					throw new ArgumentException("日志文件自动滚动大小不得小余 100K");
				}
			}
		}

		/// <summary>
		/// 日志级别，默认为 INFO
		/// </summary>
		public LOG_LEVEL LogLevel
		{
			get{return logLevel;}
			set
			{
				// The range check relies on the enum values 1 to 3 being contiguous, so any other
				// cast integer is rejected.
				if(value >= LOG_LEVEL.INFO && value <= LOG_LEVEL.ERROR)
				{
					logLevel = value;
				}
				else
				{
					throw new ArgumentException("无效的日志级别：" + value);
				}
			}
		}

		/// <summary>
		/// 类的构造函数
		/// </summary>
		/// <param name="logPath">日志文件存放路径</param>
		/// <param name="logEnable">是否记录日志</param>
		/// <param name="prefix">日志文件名前缀</param>
		/// <param name="suffix">日志文件名后缀</param>
		public Logger(string logPath, bool logEnable, string prefix, string suffix)
		{
			// When logEnable is false, the field logEnable keeps its default false, which turns
			// Write and Close into no-ops.
			if(logEnable)
			{
				// 初始化日志大小
				logSize = 0;
				// 日志是否可记录
				this.logEnable = logEnable;
				// 保存的日志文件路径
				this.logPath = logPath;
				// 日志文件名前缀
				this.prefix = prefix;
				// 日志文件名后缀
				this.suffix = suffix;
				// 日志文件自动滚动大小，默认是 1Mb
				rollSize = 1024 * 1024;
				// 日志级别，默认为 INFO
				logLevel = LOG_LEVEL.INFO;
				try
				{
					// The trailing backslash lets NewStreamWriter join logPath and prefix directly
					// into a file path.
					if(! logPath.EndsWith("\\"))
					{
						this.logPath += "\\";
					}
					streamWriter = NewStreamWriter();
				}
				catch(Exception e)
				{
					throw new Exception("日志初始化错误：" + e.Message);
				}
			}
		}

		/// <summary>
		/// 写一条日志
		/// </summary>
		/// <param name="log">日志信息（不要超过1K）</param>
		/// <param name="level">日志级别</param>
		public void Write(string log, LOG_LEVEL level)
		{
			// Messages below the threshold are dropped: with WARNING set, INFO lines are skipped.
			if(logEnable && level >= logLevel && streamWriter != null)
			{
				try
				{
					lock(this)
					{
						// 写日志时先获取级别单词
						string ll = null;
						switch(level)
						{
							case LOG_LEVEL.INFO:
								ll = " [信息] ";
								break;
							case LOG_LEVEL.WARNING:
								ll = " [警告] ";
								break;
							case LOG_LEVEL.ERROR:
								ll = " [错误] ";
								break;
						}

						// 当文件大于预设大小时重新创建新的日志文件
						if(logSize > rollSize)
						{
							// The size check runs before writing, so a file can exceed rollSize by
							// one line before the next Write rolls it.
							streamWriter.Close();
							streamWriter = NewStreamWriter();
							logSize = 0;
						}
                        // The timestamp uses DateTime's default format for the current culture.
                        log = "[" + DateTime.Now.ToString() + "]" + ll + log;
						streamWriter.WriteLine(log);
						// Flushing after each line keeps the file current on disk; logSize is
						// counted by hand from the GB2312 byte length.
						streamWriter.Flush();

						// 2 为回车换行符的长度
						logSize += Encoding.GetEncoding("gb2312").GetBytes(log).Length + 2;
					}
				}
				catch(Exception e)
				{
					// The exception is swallowed either way, so callers never see a logging
					// failure.
					if(WMSEventLog != null && WMSNamedValues != null)
					{
						WMSEventLog.LogEvent(WMSNamedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_WARNING, 0, "日志写入错误，日志信息：" + log + "，出错原因：" + e.Message);
					}
				}
			}
		}

		/// <summary>
		/// 创建新的日志文件读写指针，使用 GB2312 字符编码
		/// </summary>
		/// <returns>日志文件读写指针</returns>
		private StreamWriter NewStreamWriter()
		{
			DateTime now = DateTime.Now;
			// Each date and time part below 10 gets a leading zero, giving yyyyMMddHHmmss,
			// followed by a dot and LOG_ID, which is incremented after use so files created in the
			// same second get distinct names.
			string unit = now.Year + ((now.Month >= 10)? now.Month.ToString() : ("0" + now.Month)) + ((now.Day >= 10) ? now.Day.ToString() : ("0" + now.Day))
				+ ((now.Hour >= 10) ? now.Hour.ToString() : ("0" + now.Hour)) + ((now.Minute >= 10) ? now.Minute.ToString() : ("0" + now.Minute))
				+ ((now.Second >= 10) ? now.Second.ToString() : ("0" + now.Second)) + "." + LOG_ID++;
			string logfile = logPath + prefix + unit + suffix + ".txt";

			// The false argument makes the writer overwrite an existing file of that name instead
			// of appending.
			return new StreamWriter(logfile, false, Encoding.GetEncoding("gb2312"));
		}

		/// <summary>
		/// 关闭日志文件读写指针，在此之后不允许再进行写日志操作
		/// </summary>
		public void Close()
		{
			if(logEnable)
			{
				// Clearing the writer makes later Write calls skip through the streamWriter null
				// check.
				streamWriter.Close();
				streamWriter = null;
			}
		}
	}
}
