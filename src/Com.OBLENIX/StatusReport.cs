using System;
using System.IO;
using Microsoft.WindowsMediaServices.Interop;
using Microsoft.Win32;
using Com.OBLENIX;
using Com.OBLENIX.Config;

namespace Com.OBLENIX
{
	/// <summary>
	/// 本插件为wms管理插件，它定期向指定的 web 应用程序提交状态信息。
	/// </summary>
	[System.Runtime.InteropServices.Guid("A4CFAB0D-A664-46c1-AD73-3FDE15A9B8CF")]
	public class StatusReport : IWMSBasicPlugin, IWMSEventNotificationPlugin
	{

		/// <summary>
		/// 插件的 GUID 标识符
		/// </summary>
		public static readonly String GUID = "A4CFAB0D-A664-46c1-AD73-3FDE15A9B8CF";
		/// <summary>
		/// 全局实现正确加载/退出的计数器
		/// </summary>
		private static int enableCount = 0;
		/// <summary>
		/// 全局日志记录类
		/// </summary>
		private static Logger log;
		/// <summary>
		/// 全局配置对象
		/// </summary>
		private static OBLENIXConfig config;
		/// <summary>
		/// 全局配置管理
		/// </summary>
		private ConfigManager configManager;
		/// <summary>
		/// 全局 eventLog 事件记录
		/// </summary>
		private IWMSEventLog eventLog;
		/// <summary>
		/// 全局 namedValues 属性
		/// </summary>
		private WMSNamedValues namedValues;
		/// <summary>
		/// 全局 cryptoUtil 对象
		/// </summary>
		private static CryptoUtility cryptoUtil;
		/// <summary>
		/// 全局 cert 对象，客户端证书对象
		/// </summary>
		private static System.Security.Cryptography.X509Certificates.X509Certificate cert;
		/// <summary>
		/// checkServerCert 检查 SSL 服务端证书
		/// </summary>
		private static bool checkServerCert = false;
		/// <summary>
		/// 报告线程对象
		/// </summary>
		private static System.Threading.Thread reportThread;

		/// <summary>
		/// 构造函数
		/// </summary>
		public StatusReport()
		{
			this.configManager = new ConfigManager();
		}
		/// <summary>
		/// 插件初始化时被 WMS Server 调用
		/// </summary>
		/// <param name="serverContext">the IWMServerContext</param>
		/// <param name="namedValues">(ConfigurationFile, WMSConfiguration and InstallDir)</param>
		/// <param name="classFactory">可用于创建对象的类工厂</param>
		public void InitializePlugin(IWMSContext serverContext, WMSNamedValues namedValues, IWMSClassObject classFactory)
		{
			this.namedValues = namedValues;
			System.Guid guid = typeof(IWMSEventLog).GUID;
			Object ret = null;
			serverContext.GetAndQueryIUnknownValue("WMS_SERVER_EVENT_LOG", 17, ref guid, ref ret, 0);
			this.eventLog = (IWMSEventLog) ret;
			this.eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_INFORMATION, 0, "状态报告插件成功初始化！");
		}

		/// <summary>
		/// 插件关闭时被 WMS Server 调用
		/// </summary>
		public void ShutdownPlugin()
		{
		}

		/// <summary>
		/// 启用插件时被 WMS Server 调用
		/// </summary>
		/// <param name="lFlags">
		/// 启用模式指示器，0 = (normal mode) 普通模式；
		/// WMS_EA_ENABLE_PROGRAMMATIC = 用户被初始化为断言所提供的用户名和口令的 Windows 安全上下文；
		/// WMS_EA_ENABLE_PROGRAMMATIC_GUEST = 使用用户名 ANONYMOUS 和空口令作为断言用户的 Windows 安全上下文（匿名用户）。
		/// </param>
		/// <param name="lHeartbeatPeriod">要初始化的间隔，单位为毫秒。默认为 0，此情况下服务器不周期地调用OnHeartbeat。要利用周期性心跳事件，必须将 lHeartbeatPeriod 初始化为所需的间隔</param>
		public void EnablePlugin(ref int lFlags, ref int lHeartbeatPeriod)
		{
			try
			{
				lock (typeof (StatusReport))
				{
					// The loop always ends at the break after one pass; any failure leaves it
					// through the exception instead.
					for (;;)
					{
						// The shared config is replaced only after validation, so an incomplete
						// config never reaches a report thread that is already running.
						OBLENIXConfig newConfig = configManager.LoadByRegister();
						if (newConfig.WMSPlugin == null || newConfig.WMSPlugin.Global == null || newConfig.WMSPlugin.Global.Log == null || newConfig.WMSPlugin.Global.StatusReport == null)
						{
							throw new Exception("配置文件错误，全局配置不完整");
						}
						config = newConfig;
						//初始化日志
						if (log == null)
						{
							log = new Logger(	config.WMSPlugin.Global.Log.Path, config.WMSPlugin.Global.Log.Enable, "StatusReport.", null);
							log.RollSize = config.WMSPlugin.Global.Log.RollSize;
							log.LogLevel = (LOG_LEVEL) config.WMSPlugin.Global.Log.Level;
							log.WMSEventLog = this.eventLog;
							log.WMSNamedValues = this.namedValues;
							log.Write("插件已初始化并启用", LOG_LEVEL.INFO);
							log.Write("自动新日志触发值："+log.RollSize+" Byte", LOG_LEVEL.INFO);
							log.Write("日志级别："+log.LogLevel, LOG_LEVEL.INFO);
						}
						updateGlobalConfig();
						//更新配置文件间隔
						int interval = config.WMSPlugin.Global.UpdateInterval;
						if (interval > 0)
						{
							log.Write("配置自动更新间隔："+interval+" 秒", LOG_LEVEL.INFO);
						}
						else
						{
							log.Write("配置自动更新已禁用", LOG_LEVEL.INFO);
						}
						// The heartbeat period is in milliseconds while UpdateInterval is in
						// seconds; 30 becomes 30000. Zero or less means the server does not call
						// OnHeartbeat, so config is not reloaded.
						lHeartbeatPeriod = interval * 1000;
						// Only one report thread exists for all instances; later enables reuse it
						// and only bump the counter.
						if (reportThread == null)
						{
							reportThread = new System.Threading.Thread(new System.Threading.ThreadStart(ReportStart));
							reportThread.Start();
						}
						//添加启用计数器
						StatusReport.enableCount++;
						this.eventLog.LogEvent(this.namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_INFORMATION, 0, "状态报告插件成功启用！");
						break;
					}
				}
			}
			catch (Exception e)
			{
				// On failure enableCount is not incremented, but a thread already started keeps
				// running. Rethrowing tells the server that this plugin is not enabled.
				this.eventLog.LogEvent(this.namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_ERROR, -1072884355, "插件启用错误："+e.Message);
				throw;
			}
		}

		/// <summary>
		/// Called under the same lock as the heartbeat. Every branch sets cert and cryptoUtil, so a
		/// setting removed from the config also clears the object it built.
		/// </summary>
		private void updateGlobalConfig()
		{
			lock (typeof (StatusReport))
			{
				if (config.WMSPlugin.Global.Certificate != null)
				{
					StatusReport.checkServerCert = config.WMSPlugin.Global.Certificate.CheckServer;
					if (config.WMSPlugin.Global.Certificate.Require)
					{
						log.Write("初始化SSL客户端证书", LOG_LEVEL.INFO);
						try
						{
							StatusReport.cert = CertificateLoader.Load(		config.WMSPlugin.Global.Certificate.File,		config.WMSPlugin.Global.Certificate.Format);
						}
						catch (Exception e)
						{
							// A certificate that fails to load is dropped with a warning, and
							// reports go out without a client certificate instead of stopping.
							StatusReport.cert = null;
							log.Write("客户端证书初始化失败，请检查配置，"+e.Message, LOG_LEVEL.WARNING);
						}
					}
					else
					{
						StatusReport.cert = null;
					}
				}
				else
				{
					StatusReport.cert = null;
					// With no Certificate section, server certificate checking is turned off as
					// well.
					StatusReport.checkServerCert = false;
				}
				if (config.WMSPlugin.Global.Encrypt != null && config.WMSPlugin.Global.Encrypt.Enable)
				{
					log.Write("初始化URL参数加密设置", LOG_LEVEL.INFO);
					try
					{
						StatusReport.cryptoUtil = new CryptoUtility(config.WMSPlugin.Global.Encrypt.Key, config.WMSPlugin.Global.Encrypt.IV, config.WMSPlugin.Global.Encrypt.KeySize);
					}
					catch (Exception e)
					{
						// If the key, IV or size is rejected, parameters are sent unencrypted
						// until a later reload succeeds.
						StatusReport.cryptoUtil = null;
						log.Write("URL参数加密设置初始化失败，请检查配置，"+e.Message, LOG_LEVEL.WARNING);
					}
				}
				else
				{
					StatusReport.cryptoUtil = null;
				}
			}
		}

		/// <summary>
		/// 停用插件时被 WMS Server 调用
		/// </summary>
		public void DisablePlugin()
		{
			log.Write("插件被禁用", LOG_LEVEL.INFO);
			// enableCount counts EnablePlugin calls that got past loading the config, so the shared
			// thread, log, certificate and crypto object are torn down only when the last one is
			// disabled.
			StatusReport.enableCount--;
			if (StatusReport.enableCount == 0)
			{
				log.Write("中断状态报告线程", LOG_LEVEL.INFO);
				// Join waits for the worker to leave its loop before log is closed and set to
				// null, because the worker writes to log up to its last line.
				reportThread.Abort();
				reportThread.Join();
				log.Close();
				reportThread = null;
				//注销对象
				config = null;
				log = null;
				StatusReport.cert = null;
				StatusReport.cryptoUtil = null;
			}
		}

		/// <summary>
		/// 返回插件的自定义管理接口的 IDispatch 指针
		/// </summary>
		/// <returns></returns>
		public object GetCustomAdminInterface()
		{
			return null;
		}
		/// <summary>
		/// 用于处理定期心跳信息
		/// </summary>
		public void OnHeartbeat()
		{
			OBLENIXConfig newConfig;
			lock (typeof (StatusReport))
			{
				log.Write("刷新配置文件", LOG_LEVEL.INFO);
				try
				{
					newConfig = this.configManager.LoadByRegister();
					// The new config is only published after it passes these checks, so a broken
					// file keeps the previous settings in use. Unlike EnablePlugin, the Log
					// section is not required here.
					if (newConfig.WMSPlugin == null || newConfig.WMSPlugin.Global == null || newConfig.WMSPlugin.Global.StatusReport == null)
					{
						throw new Exception("配置文件错误，全局配置不完整");
					}
					// Assigning the reference in one step means the worker sees either the old or
					// the new config object, never a partial one.
					config = newConfig;
					updateGlobalConfig();
				}
				catch (Exception e)
				{
					this.eventLog.LogEvent(this.namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_WARNING, -1072884355, "插件错误："+e.Message);
				}
			}
		}

		/// <summary>
		/// 返回一个事件类型数组，说明插件希望处理哪种事件，插件 要处理事件，必须实现 OnEvent 方法搜索给定类型的事件
		/// </summary>
		/// <returns></returns>
		public object GetHandledEvents()
		{
			return new WMS_EVENT_TYPE[1] {
				WMS_EVENT_TYPE.WMS_EVENT_REPORT
			};
		}
		/// <summary>
		///处理已注册的指定的事件处理
		/// </summary>
		/// <param name="pEvent">事件对象</param>
		/// <param name="pUserCtx">描述提交事件用户的 IWMSContext 对象</param>
		/// <param name="pPresentationCtx">对于质量、路由器和上下文事件，描述正被操作的表示形式；此上下文是事件数据的可能值的搜索范围的一部分，即使事件并不特定于您的会话下的任何表示形式(即当 WMS_EVENT.dwFlags包括WMS_FLAG_EVENT_SERVERWIDE 位时)也是如此</param>
		/// <param name="pCommandCtx">对于已执行远整命令的命令事件，描述已执行的命令；此参数对于其它事件是不必要的</param>
		public void OnEvent(ref WMS_EVENT pEvent, IWMSContext pUserCtx, IWMSContext pPresentationCtx, IWMSCommandContext pCommandCtx)
		{

		}


		/// <summary>
		/// 状态报告的工作线程，注：线程是全局共享的
		/// </summary>
		private static void ReportStart()
		{
			// One parser is kept for the thread's whole life, so prompts are cleared after each
			// report to stop them being logged again.
			UrlParamParser paramParser = new UrlParamParser(null);
			Com.OBLENIX.Config.StatusReport report = null;
			//默认1秒
			int interval = 1000;
			log.Write("状态报告线程启动", LOG_LEVEL.INFO);
			while(true)
			{
				// The thread re-reads the shared config every cycle, so a config swapped in by
				// OnHeartbeat takes effect on the next report without restarting the thread.
				report = config.WMSPlugin.Global.StatusReport;
				interval = report.Interval * 1000;
				// A zero, negative or sub-second Interval is raised to 1000 ms, so the loop never
				// spins; for example Interval 0 gives 0 ms, which becomes 1000.
				if (interval < 1000)
				{
					interval = 1000;
				}
				try
				{
					//取得报告周期
					System.Threading.Thread.Sleep(interval);
					log.Write("触发状态报告", LOG_LEVEL.INFO);
					if (report.WebApp == null)
					{
						throw new Exception("状态报告配置错误，没有配置Web程序");
					}
					WebApplication app = new WebApplication(report.WebApp);
					if (cert != null)
					{
						log.Write("使用客户端证书", LOG_LEVEL.INFO);
						app.ClientCertificate = cert;
					}
					if (report.WebApp.Username != null && ! report.WebApp.Username.Equals(""))
					{
						log.Write("使用身份验证，用户名："+report.WebApp.Username+"，密码：******，域："+report.WebApp.Domain, LOG_LEVEL.INFO);
					}
					log.Write("解析自定义的 HTTP 参数", LOG_LEVEL.INFO);
					// The parser takes the current crypto object on every report, so a reload that
					// clears or replaces cryptoUtil applies to the next report.
					paramParser.CryptoUtility = cryptoUtil;
					if (cryptoUtil != null)
					{
						log.Write("URL参数加密", LOG_LEVEL.INFO);
					}
					String data = paramParser.Parse(report.WebApp.PostData);
					if (paramParser.PromptInfo.Count > 0)
					{
						foreach (Object o in paramParser.PromptInfo)
						{
							log.Write("HTTP 参数解析提示："+o, LOG_LEVEL.WARNING);
						}
						paramParser.ClearPrompt();
					}
					app.PostData = data;
					app.CheckServerCert = checkServerCert;
					log.Write("提交状态报告："+app.Url, LOG_LEVEL.INFO);
					log.Write("提交方法："+app.Method+"，数据：\r\n"+data, LOG_LEVEL.INFO);
					String ret = app.Run();
					log.Write("Web程序返回结果："+ret, LOG_LEVEL.INFO);
				}
				catch (System.Threading.ThreadAbortException)
				{
					//重置终止异常使其不会 re-throw
					System.Threading.Thread.ResetAbort();
					break;
				}
				catch (Exception e)
				{
					log.Write("状态报告错误："+e.Message, LOG_LEVEL.ERROR);
				}
			}
			log.Write("状态报告线程退出", LOG_LEVEL.INFO);
		}

		/// <summary>
		/// 插件注册
		/// </summary>
		/// <param name="t"></param>
		[System.Runtime.InteropServices.ComRegisterFunction]
		public static void RegisterFunction(Type t)
		{
			RegistryKey localmachine = Registry.LocalMachine;
			RegistryKey classesroot = Registry.ClassesRoot;
			try
			{
				//Register as a Event-Notification and Authorization server plug-in.
				string s = "SOFTWARE\\Microsoft\\Windows Media\\Server\\RegisteredPlugins\\Event Notification and Authorization\\{" + GUID + "}";
				// The key under RegisteredPlugins is what the server reads to list this as an
				// event notification plugin.
				localmachine = localmachine.CreateSubKey(s);
				localmachine.SetValue(null, "WMS 功能扩展插件－状态报告插件");

				//Create this plug-in's properties.
				s = @"CLSID\{" +GUID + @"}\Properties";
				classesroot = classesroot.CreateSubKey(s);
				classesroot.SetValue("Name", "WMS 功能扩展插件－状态报告插件");
				classesroot.SetValue("Author", "李明 developer@mail.example");
				classesroot.SetValue("CopyRight", "Copyright 2003-2006 . All rights reserved");
				classesroot.SetValue("Description", "本插件根据配置定期将服务器以及发布点的状态报告给 Web 应用程序。");
			}
			catch(Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "插件注册失败",
					System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
			}
			finally
			{
				// Close runs in finally so both keys are released even when a step fails and a
				// message box is shown.
				localmachine.Close();
				classesroot.Close();
			}
		}
		/// <summary>
		/// 插件注销
		/// </summary>
		/// <param name="t"></param>
		[System.Runtime.InteropServices.ComUnregisterFunction]
		public static void UnRegisterFunction(Type t)
		{
			/* Delete registry entries that are added during registration.*/
			RegistryKey localmachine = Registry.LocalMachine;
			RegistryKey classesroot = Registry.ClassesRoot;
			try
			{
				string s = "SOFTWARE\\Microsoft\\Windows Media\\Server\\RegisteredPlugins\\Event Notification and Authorization\\{" + GUID + "}";
				localmachine.DeleteSubKey(s);
				s = @"CLSID\{" + GUID + "}";
				// DeleteSubKeyTree throws if the key is missing, so when the CLSID key is absent
				// the next deletion is skipped and the error is shown.
				classesroot.DeleteSubKeyTree(s);
				classesroot.DeleteSubKeyTree("Com.OBLENIX.StatusReport", false);
			}
			catch(Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "插件注销失败",
					System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
			}
			finally
			{
				localmachine.Close();
				classesroot.Close();
			}
		}
	}
}
