/*
 * Tracks one media server player's play time in ticks, which builds up between UpdateStartTime and
 * CountPlayTime calls, and can disconnect that player. currentPlayTime adds any still-open
 * interval and converts the total to whole seconds. Two optional background threads poll at a
 * configured interval of at least one second. The inner one removes the player once its play time
 * exceeds ValidPlayTime. The outer one posts parsed data to a web application and removes the
 * player unless the reply is "success". SubmitPlayTime posts the play time once on its own thread,
 * and the loggers and configs must be set before any of these are started.
 */
using System;
using System.Threading;
using System.Net.Security;
using System.Web;
using System.Security.Cryptography.X509Certificates;

using Microsoft.WindowsMediaServices.Interop; // require MediaService 9.0 or above

using Com.OBLENIX.Config;

namespace Com.OBLENIX
{
	/// <summary>
	/// 在线用户类，本身具有的功能：
	/// 	1、启动和阻断自己
	/// 	2、根据指定的参数向指定的 URL 提交播放时间
	/// 	3、内置了启动和终止两个定时检查线程
	/// 		（1） 如果启动了内置的定时检查线程，那么该
	/// 			线程会按照 Checker 的参数向 Web 进
	/// 			程发送连接验证的请求
	/// 		（2） 不论是否启动了内置的定时检查线程，在
	/// 			线程生命周期结束时都应停止
	/// 	4、当启动定时检查阻断请求时和启动定时检查
	/// 		线程时，需要指定对应的日志写入器
	/// 	5、定时检查配置、数据，播放时间计时配置
	/// 		、数据由 OnlineUser 的提供方面进行设置，
	/// 		而不是由 OnlineUser 指定/生成
	/// </summary>
	public class OnlineUser
	{
		/// <summary>
		/// 表示一次播放过程的开始时间
		/// </summary>
		private long startTime = 0;
		/// <summary>
		/// 一个播放请求内有效的播放时间，超出这段时间则
		/// 中断该用户
		/// </summary>
		private long validPlayTime = 0;
		/// <summary>
		/// 用户的播放时间
		/// </summary>
		private long playTime = 0;

		/// <summary>
		/// 内部定时检查生成的播放开始时间
		/// </summary>
		private DateTime playStart;
		/// <summary>
		/// 内部定时检查生成的播放时间底部时间
		/// </summary>
		private DateTime playEnd;
		/// <summary>
		/// 用户的播放 ID
		/// </summary>
		private int playerId;
		
		/// <summary>
		/// 检查和计时日志写入器，都需要 setter 方法，都必须指定
		/// </summary>
		public Logger checkerLog, timerLog;
		/// <summary>
		/// 自定义 HTTP 参数解析器，不需要 setter 方法，所有配置参数详见 Parser 类
		/// </summary>
		private UrlParamParser parser;

		/// <summary>
		/// 检查配置，需要 setter 方法
		/// </summary>
		public Com.OBLENIX.Config.Checker CheckerConfig = null;
		/// <summary>
		/// 计时配置，需要 setter 方法
		/// </summary>
		public Com.OBLENIX.Config.Timer TimerConfig = null;
		
		/// <summary>
		/// HTTP 连接的客户端证书，不是必须的
		/// </summary>
		public X509Certificate ClientCertificate = null;
		/// <summary>
		/// 是否检查 Web 服务器证书的有效性
		/// </summary>
		public bool CheckServerCert = false;

		/// <summary>
		/// 最后一次提交播放时间时是否必须向服务器提交
		/// </summary>
		public bool MustSubmit = false;

		/// <summary>
		/// Kept so that AbortInnerCheck and AbortOuterCheck can stop the polling loops. Each Start
		/// call stores its new thread here.
		/// </summary>
		private Thread innerCheckerThread = null, outerCheckerThread = null;

		/// <summary>
		/// Player list of a WMSServer created in the constructor. findPlayerIndex and interrupt
		/// refresh it before each lookup, and interrupt re-checks the ID, because a player's index
		/// can change between polls.
		/// </summary>
		private IWMSPlayers players;
		/// <summary>
		/// Built once in StartOuterCheck and reused by every outer poll; only its PostData changes
		/// between requests.
		/// </summary>
		private WebApplication checkerWebApp;

		/// <summary>
		/// 设置有效的播放时间
		/// </summary>
		public long ValidPlayTime
		{
			set
			{
				// Zero or negative values are ignored and the previous limit stays. The initial
				// limit of 0 lets the inner checker cut off any player whose play time reaches 1
				// second.
				if (value > 0)
				{
					validPlayTime = value;
				}
			}
		}

		/// <summary>
		/// 获得用户的播放时间
		/// </summary>
		public long PlayTime
		{
			get
			{
				// Counts only intervals already closed by CountPlayTime, and integer division
				// truncates. For example, 25,000,000 ticks gives 2 seconds.
				return this.playTime / TimeSpan.TicksPerSecond;
			}
		}

		/// <summary>
		/// 构造方法
		/// </summary>
		/// <param name="playerId">用户 id</param>
		/// <param name="parser">URL 参数解析器</param>
		public OnlineUser(int playerId, UrlParamParser parser)
		{
			if (playerId < 1)
			{
				throw new ArgumentException("playerId不能小余1");
			}

			this.playerId = playerId;
			this.parser = parser;
			// Both timestamps start at construction time. playEnd moves forward on each
			// CountPlayTime while playStart stays fixed, and both are sent as PlayStart and
			// PlayEnd.
			this.playStart = this.playEnd = DateTime.Now;
			// Opens the first play interval at once, so counting starts at construction.
			this.UpdateStartTime();
			this.players = (new WMSServer()).Players;
		}

		/// <summary>
		/// 公开增加播放时间的方法
		/// </summary>
		public void UpdateStartTime()
		{
			// Opens an interval only when none is open, so a repeated call keeps the earlier start
			// and no elapsed time is lost.
			if (startTime <= 0)
			{
				this.startTime = DateTime.Now.Ticks;
			}
		}

		/// <summary>
		/// 公开统计播放时间的方法
		/// </summary>
		public void CountPlayTime()
		{
			// playEnd is updated even when no interval is open.
			this.playEnd = DateTime.Now;
			if (startTime > 0)
			{
				// Adds the open interval and closes it by zeroing startTime, so a second call with
				// no UpdateStartTime in between adds nothing. For example, a start at tick
				// 100,000,000 and now at 130,000,000 add 30,000,000 ticks, which is 3 seconds.
				this.playTime += DateTime.Now.Ticks - startTime;
				this.startTime = 0;
			}
		}

		/// <summary>
		/// 启动内部定时检查
		/// </summary>
		/// <exception cref="Exception">无法正常工作的原因</exception>
		public void StartInnerCheck()
		{
			// The checks run in this order, so the first missing setting is the one reported.
			// TimerConfig is required because the inner loop takes its period from
			// TimerConfig.Interval.
			if (this.checkerLog == null)
			{
				throw new Exception("必须指定一个日志写入器");
			}
			else if (this.TimerConfig == null)
			{
				throw new Exception("计时配置为空");
			}
			else if (this.CheckerConfig == null)
			{
				// 内部检查线程使用其中的 Retry
				throw new Exception("定时检查配置为空");
			}

			// The thread runs innerCheckerRun until the player is gone, cut off, out of retries,
			// or aborted.
			this.innerCheckerThread = new Thread(new ThreadStart(this.innerCheckerRun));
			this.innerCheckerThread.Start();
		}

		/// <summary>
		/// 启动外部定时检查
		/// </summary>
		/// <exception cref="Exception">无法正常工作的原因</exception>
		public void StartOuterCheck()
		{
			// Unlike the inner check, this needs only CheckerConfig and its WebApp, which supplies
			// the URL and the post data template.
			if (this.checkerLog == null)
			{
				throw new Exception("必须指定一个日志写入器");
			}
			else if (this.CheckerConfig == null)
			{
				throw new Exception("外部定时检查配置为空");
			}
			else if (this.CheckerConfig.WebApp == null)
			{
				throw new Exception("外部定时检查配置中未包含 Web 应用程序配置");
			}

			// Any error while building the web application or starting the thread reaches the
			// caller, which then knows that no checker runs.
			try
			{
				checkerWebApp = new WebApplication(this.CheckerConfig.WebApp);
				// CheckServerCert and ClientCertificate are copied now, so changing them on this
				// object later does not affect the running outer checker.
				checkerWebApp.CheckServerCert = this.CheckServerCert;

				if (this.ClientCertificate != null)
				{
					checkerLog.Write("[" + playerId + "] " + "外部定时检查使用客户端证书", LOG_LEVEL.INFO);
					checkerWebApp.ClientCertificate = this.ClientCertificate;
				}
				// This branch only writes a log line.
				if (!(CheckerConfig.WebApp.Username == null || CheckerConfig.WebApp.Username.Equals("")))
				{
					checkerLog.Write("[" + playerId + "] " + "外部定时检查使用身份验证，用户名：" + CheckerConfig.WebApp.Username + "，域：" + CheckerConfig.WebApp.Domain, LOG_LEVEL.INFO);
				}
				this.outerCheckerThread = new Thread(new ThreadStart(this.outerCheckerRun));
				this.outerCheckerThread.Start();
			}
			catch (Exception e)
			{
				// The caught exception is wrapped and only its message is kept.
				throw new Exception("无法启动外部定时检查，" + e.Message);
			}
		}

		/// <summary>
		/// 中断外部定时检查
		/// </summary>
		public void AbortOuterCheck()
		{
			// Abort raises ThreadAbortException inside the loop. The loop catches it, resets the
			// abort and leaves through its normal exit log.
			if (outerCheckerThread != null && outerCheckerThread.IsAlive)
			{
				outerCheckerThread.Abort();
			}
		}

		/// <summary>
		/// 中断内部定时检查
		/// </summary>
		public void AbortInnerCheck()
		{
			if (this.innerCheckerThread != null && this.innerCheckerThread.IsAlive)
			{
				this.innerCheckerThread.Abort();
			}
		}

		/// <summary>
		/// 提交播放时间
		/// </summary>
		/// <exception cref="Exception">当 TimerConfig 或 WebApp 为空，或者 timerLog 为空时抛出</exception>
		public void SubmitPlayTime()
		{
			// Validation runs on the caller's thread, so configuration errors throw. Everything
			// after this runs on a new thread and only logs its failures.
			if (this.timerLog == null)
			{
				throw new Exception("必须指定一个日志写入器");
			}
			else if (this.TimerConfig == null)
			{
				throw new Exception("计时配置为空");
			}
			else if (this.TimerConfig.WebApp == null)
			{
				throw new Exception("计时配置中未包含Web应用程序配置");
			}
			
			// Each call starts a separate thread, so two calls post independently.
			Thread t = new Thread(new ThreadStart(this.submitPlayTime));
			t.Start();
		}

		private void submitPlayTime()
		{
			try
			{
				timerLog.Write("[" + playerId + "] " + "提交播放时间", LOG_LEVEL.INFO);
				
				// A fresh WebApplication is built for each submission, unlike the outer checker's
				// reused instance.
				WebApplication wp = new WebApplication(this.TimerConfig.WebApp);
				
				if (this.ClientCertificate != null)
				{
					this.timerLog.Write("[" + playerId + "] " + "使用客户端证书", LOG_LEVEL.INFO);
					wp.ClientCertificate = this.ClientCertificate;
				}
				
				
				if (!(TimerConfig.WebApp.Username == null || TimerConfig.WebApp.Username.Equals("")))
				{
					timerLog.Write("[" + playerId + "] " + "使用身份验证，用户名：" + TimerConfig.WebApp.Username + "，域：" + TimerConfig.WebApp.Domain, LOG_LEVEL.INFO);
				}


				timerLog.Write("[" + playerId + "] " + "解析自定义的 HTTP 参数", LOG_LEVEL.INFO);
				if (this.parser.CryptoUtility != null)
				{
					timerLog.Write("[" + playerId + "] " + "URL参数加密", LOG_LEVEL.INFO);
				}
				
				// These values go into the parser's OtherParam, which the outer checker thread
				// also writes, just before Parse reads the PostData setting.
				this.parser.OtherParam["PlayStart"]= this.playStart.ToString("yyyy-MM-dd HH:mm:ss");
				this.parser.OtherParam["PlayEnd"] = this.playEnd.ToString("yyyy-MM-dd HH:mm:ss");
				
				// Whole seconds, including any open interval. For example, 40 seconds closed plus
				// 5 seconds open gives 45.
				this.parser.OtherParam["PlayTime"] = this.currentPlayTime();
				String data = this.parser.Parse(this.TimerConfig.WebApp.PostData);
				// Parse warnings are logged and then cleared so the next parse does not report
				// them again.
				if (this.parser.PromptInfo.Count > 0)
				{
					foreach (Object line in this.parser.PromptInfo)
					{
						timerLog.Write("[" + playerId + "] " + "HTTP 参数解析提示：" + line.ToString(), LOG_LEVEL.WARNING);
					}
					this.parser.ClearPrompt();
				}
				wp.PostData = data;

				wp.CheckServerCert = this.CheckServerCert;

				timerLog.Write("[" + playerId + "] " + "提交播放计时请求：" + wp.Url, LOG_LEVEL.INFO);
				timerLog.Write("[" + playerId + "] " + "提交方法：" + wp.Method + "，数据：\r\n" + data, LOG_LEVEL.INFO);
				
				// Retry counts extra attempts, so Retry = 2 allows up to 3 calls to Run. A
				// successful Run sets count to 0 to leave the loop.
				int count = this.TimerConfig.Retry + 1;
				int timerDelay = this.TimerConfig.Delay * 1000;
				// A negative Delay becomes one second. A Delay of 0 stays 0, and retries then
				// follow each other immediately.
				if (timerDelay < 0)
				{
					timerDelay = 1000;
				}
				String sendRs = null;
				while (count > 0)
				{
					try
					{
						sendRs = wp.Run();
						count = 0;
					}
					catch (Exception e)
					{
						timerLog.Write("[" + playerId + "] " + e.Message, LOG_LEVEL.ERROR);
						// There is no sleep after the last failed attempt, so the loop ends at
						// once.
						if ((--count) > 0)
						{
							timerLog.Write("[" + playerId + "] " + "剩余重试次数 " + count + "，延迟 " + this.TimerConfig.Delay + " 秒后重试", LOG_LEVEL.ERROR);
							Thread.Sleep(timerDelay);
						}
					}
				}

				// The submission succeeds only when the reply, trimmed and lower-cased, is exactly
				// "success". If every attempt threw, sendRs is still null and a failure is logged.
				if (sendRs != null && sendRs.Trim().ToLower().Equals("success"))
				{
					timerLog.Write("[" + playerId + "] " + "计时成功", LOG_LEVEL.INFO);
				}
				else
				{
					timerLog.Write("[" + playerId + "] " + "计时失败", LOG_LEVEL.WARNING);
				}
			}
			catch (Exception e)
			{
				timerLog.Write("[" + playerId + "] " + "播放计时错误：" + e.Message, LOG_LEVEL.ERROR);
			}
		}

		private void innerCheckerRun()
		{
			int playerIndex = 0;
			// The number of consecutive errors still allowed. It starts at Retry + 1 and is reset
			// after every clean check.
			int count = CheckerConfig.Retry + 1;
			long ptime = 0;
			
			// Uses TimerConfig.Interval, clamped to at least 1000 ms, so an Interval of 0 or below
			// gives one second.
			int interval = this.TimerConfig.Interval * 1000;
			if (interval < 1000)
			{
				interval = 1000;
			}

			this.checkerLog.Write("[" + playerId + "] " + "内部定时检查线程启动", LOG_LEVEL.INFO);
				
			while (count > 0)
			{
				try
				{
					// Because the sleep comes first, the first check happens one interval after
					// the thread starts.
					Thread.Sleep(interval);

					checkerLog.Write("[" + playerId + "] " + "触发内部定时检查", LOG_LEVEL.INFO);

					checkerLog.Write("[" + playerId + "] " + "同步WMS播放列表中的索引", LOG_LEVEL.INFO);
					playerIndex = this.findPlayerIndex();

					// When the player is no longer in the server list, the thread ends without
					// interrupting anything.
					if (playerIndex == -1)
					{
						this.checkerLog.Write("[" + playerId + "] " + "无法找到索引，WMS播放列表中没有该用户", LOG_LEVEL.INFO);
						break;
					}

					ptime = currentPlayTime();
					this.checkerLog.Write("[" + playerId + "] " + "已播放 " + ptime + " 秒，允许播放 " + this.validPlayTime + " 秒", LOG_LEVEL.INFO);

					// The comparison is strict. With validPlayTime 60, a player at 60 seconds
					// continues and is cut off at the first check showing 61 or more.
					if (ptime > this.validPlayTime)
					{
						checkerLog.Write("[" + playerId + "] " + "播放时间已超出，中断连接", LOG_LEVEL.WARNING);

						this.interrupt(playerIndex);

						count = 0;
					}
					else
					{
						// A clean check restores the full error budget, so only consecutive errors
						// lead to a cut-off.
						count = this.CheckerConfig.Retry + 1;
					}
				}
				catch (ThreadAbortException threadError)
				{
					// ResetAbort cancels the abort so the thread can leave the loop normally and
					// write its exit log.
					Thread.ResetAbort();
					count = 0;
				}
				catch (Exception e)
				{
					checkerLog.Write("[" + playerId + "] " + "内部定时检查错误：" + e.Message, LOG_LEVEL.ERROR);
					// After Retry + 1 consecutive errors the player is cut off. playerIndex may
					// come from an earlier iteration or still be 0, and interrupt checks it
					// against the ID.
					if (--count == 0)
					{
						checkerLog.Write("[" + playerId + "] " + "错误超过 " + CheckerConfig.Retry + " 次，中断连接", LOG_LEVEL.ERROR);
						this.interrupt(playerIndex);
					}
				}
			}

			this.checkerLog.Write("[" + playerId + "] " + "内部定时检查线程退出", LOG_LEVEL.INFO);
		}

		private void outerCheckerRun()
		{
			// Stays -1 until the first lookup. If errors come before any lookup, interrupt fails
			// to read index -1 and falls back to searching by ID.
			int playerIndex = -1;

			int count = CheckerConfig.Retry + 1;
			
			// Unlike the inner checker, the period comes from CheckerConfig.Interval.
			int interval = this.CheckerConfig.Interval * 1000;
			if (interval < 1000)
			{
				interval = 1000;
			}
			
			checkerLog.Write("[" + playerId + "] " + "外部定时检查线程启动", LOG_LEVEL.INFO);

			while (count > 0)
			{
				try
				{
					Thread.Sleep(interval);
					checkerLog.Write("[" + playerId + "] " + "触发外部定时检查", LOG_LEVEL.INFO);
					checkerLog.Write("[" + playerId + "] " + "同步WMS播放列表中的索引", LOG_LEVEL.INFO);
					playerIndex = this.findPlayerIndex();

					if (playerIndex == -1)
					{
						this.checkerLog.Write("[" + playerId + "] " + "无法找到索引，WMS播放列表中没有该用户", LOG_LEVEL.INFO);
						break;
					}
					
					this.parser.OtherParam["PlayStart"] = this.playStart.ToString("yyyy-MM-dd HH:mm:ss");
					this.parser.OtherParam["PlayEnd"] = this.playEnd.ToString("yyyy-MM-dd HH:mm:ss");
					this.parser.OtherParam["PlayTime"] = this.currentPlayTime();

					checkerLog.Write("[" + playerId + "] " + "解析自定义的 HTTP 参数", LOG_LEVEL.INFO);
					if (this.parser.CryptoUtility != null)
					{
						checkerLog.Write("[" + playerId + "] " + "URL参数加密", LOG_LEVEL.INFO);
					}
					String parsedData = this.parser.Parse(this.CheckerConfig.WebApp.PostData);
					if (this.parser.PromptInfo.Count > 0)
					{
						foreach (Object line in this.parser.PromptInfo)
						{
							checkerLog.Write("[" + playerId + "] " + "解析提示：" + line.ToString(), LOG_LEVEL.WARNING);
						}
						this.parser.ClearPrompt();
					}

					checkerWebApp.PostData = parsedData;
					
					checkerLog.Write("[" + playerId + "] " + "提交定时检查请求：" + checkerWebApp.Url, LOG_LEVEL.INFO);
					checkerLog.Write("[" + playerId + "] " + "提交方法：" + checkerWebApp.Method + "，数据：\r\n" + parsedData, LOG_LEVEL.INFO);
					
					// Exceptions from Run go to the error branch below and use up retries instead
					// of cutting the player off at once.
					String checkResult = checkerWebApp.Run();

					checkerLog.Write("[" + playerId + "] " + "Web程序返回：" + checkResult, LOG_LEVEL.INFO);

					// Any reply other than "success", ignoring case and surrounding whitespace,
					// cuts the player off at once. A null reply throws here and counts as an error
					// instead.
					if (!checkResult.Trim().ToLower().Equals("success"))
					{
						checkerLog.Write("[" + playerId + "] " + "中断其连接", LOG_LEVEL.INFO);
						this.interrupt(playerIndex);
						count = 0;
					}
					else
					{
						count = this.CheckerConfig.Retry + 1;
					}
				}
				catch (ThreadAbortException threadError)
				{
					Thread.ResetAbort();
					count = 0;
				}
				catch (Exception e)
				{
					checkerLog.Write("[" + playerId + "] " + "外部定时检查错误：" + e.Message, LOG_LEVEL.ERROR);
					if (--count == 0)
					{
						checkerLog.Write("[" + playerId + "] " + "错误超过 " + CheckerConfig.Retry + " 次，中断连接", LOG_LEVEL.ERROR);
						this.interrupt(playerIndex);
					}
				}
			}

			checkerLog.Write("[" + playerId + "] " + "外部定时检查线程退出", LOG_LEVEL.INFO);
		}

		private void interrupt(int playerIndex)
		{
			// Tries the given index first. If it no longer holds this player's ID, the list is
			// searched again.
			IWMSPlayer p = null;
			try
			{
				this.players.Refresh();
				p = this.players[playerIndex];
			}
			catch (Exception e1)
			{}

			// p is null when the index was out of range or the refresh failed.
			if (p == null || this.playerId != p.ID)
			{
				playerIndex = this.findPlayerIndex();
			}

			// A negative index here means the search found no player with this ID.
			if (playerIndex >= 0)
			{
				try
				{
					this.players.Remove(playerIndex);
					checkerLog.Write("[" + playerId + "] " + "成功中断连接", LOG_LEVEL.INFO);
				}
				catch (Exception e)
				{
					this.checkerLog.Write("[" + playerId + "] " + "中断连接时发生错误，" + e.Message, LOG_LEVEL.ERROR);
				}
			}
			else
			{
				this.checkerLog.Write("[" + playerId + "] " + "播放队列中没有该 ID 的连接", LOG_LEVEL.WARNING);
			}

			return;
		}

		/// <summary>
		/// Scans the refreshed list linearly by ID. It returns -1 when no player matches or when a
		/// server call throws.
		/// </summary>
		private int findPlayerIndex()
		{
			try
			{
				this.players.Refresh();
				for (int i = 0; i < this.players.Count; i++)
				{
					if (this.players[i].ID == this.playerId)
					{
						return i;
					}
				}
				return -1;
			}
			catch (Exception e)
			{
				return -1;
			}
		}

		/// <summary>
		/// Seconds played so far, without closing the open interval as CountPlayTime does. For
		/// example, playTime of 50,000,000 ticks plus an open 20,000,000-tick interval gives 7.
		/// </summary>
		private long currentPlayTime()
		{
			long pt = 0;

			if (startTime > 0)
			{
				pt = this.playTime + DateTime.Now.Ticks - this.startTime;
			}
			else
			{
				pt = this.playTime;
			}

			return pt / TimeSpan.TicksPerSecond;
		}
	}
}
