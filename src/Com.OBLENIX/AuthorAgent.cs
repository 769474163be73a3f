/*
 * Authorizes media play requests on a Windows Media server by running each request through the
 * checks configured for its publishing point and, when enabled, an HTTP call to a web application
 * whose reply decides allow or deny. The server calls InitializePlugin first to obtain the event
 * log, then EnablePlugin, which reads edition flags through updateRegister and loads configuration
 * and loggers through updateConfig; OnHeartbeat repeats that pair at the reported interval.
 * AuthorizeEvent reads the fields those two methods fill and hands its result to the callback in a
 * finally block. DisablePlugin closes the loggers and clears loaded state so the next enable
 * rebuilds it, and two static functions write and remove the COM registration keys.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WMSServerAPI = Microsoft.WindowsMediaServices.Interop.WMSServerClass;
using System.Security.Cryptography.X509Certificates;
using Com.OBLENIX.Config;

namespace Com.OBLENIX
{
	/// <summary>
	/// WMS扩展插件 － 授权代理插件
	/// Windows Media Server Plus! Plug-in - Authorization Agent Plug-in
	/// </summary>
	[Guid("AB06D348-3CA2-490b-9312-4297E24B9D93")]
	public class AuthorAgent : Microsoft.WindowsMediaServices.Interop.IWMSBasicPlugin, Microsoft.WindowsMediaServices.Interop.IWMSEventAuthorizationPlugin
	{

		#region 常量
		/// <summary>
		/// AuthorAgent的GUID
		/// </summary>
		public static readonly string GUID = "AB06D348-3CA2-490b-9312-4297E24B9D93";
		#endregion

		#region 私有成员
		/// <summary>
		/// 日志管理器
		/// </summary>
		private Logger log;
		/// <summary>
		/// Second logger, writing files with the ".check" suffix; it is handed to each OnlineUser
		/// as checkerLog rather than used by this class for request logging.
		/// </summary>
		private Logger userLog;
		/// <summary>
		/// 配置信息
		/// </summary>
		private OBLENIXConfig config;

		/// <summary>
		/// WMS事件日志接口
		/// </summary>
		private Microsoft.WindowsMediaServices.Interop.IWMSEventLog eventLog;
		/// <summary>
		/// Kept from InitializePlugin and passed with every LogEvent call and to both loggers.
		/// </summary>
		private Microsoft.WindowsMediaServices.Interop.WMSNamedValues namedValues;

		/// <summary>
		/// Edition flags copied by updateRegister; until the first update the plugin behaves as a
		/// trial. Trial caps players at 50 and queries publishing points with 2 instead of 0;
		/// isTrade turns off timing and checks; isAdvanced or isLicense unlock the client
		/// certificate and URL encryption; isLicense also requires the server IP to equal
		/// registerName.
		/// </summary>
		private bool isTrail = true;
		private bool isTrade = false;
		private bool isAdvanced = false;
		private bool isLicense = false;
		private string registerName;
		/// <summary>
		/// Built by updateConfig only for advanced or license editions and left null when disabled
		/// or when construction fails; AuthorizeEvent skips it when null.
		/// </summary>
		private CryptoUtility cryptoUtil;
		private X509Certificate cert;
		private ConfigManager configManager;

		#endregion

		#region 公共方法
		/// <summary>
		/// 初始化
		/// </summary>
		public AuthorAgent()
		{
			// Lives as long as the plugin; used both for the registry-based global load and for
			// per-publishing-point queries in AuthorizeEvent.
			configManager = new ConfigManager();
		}

		#endregion

		#region IWMSBasicPlugin 成员
		/// <summary>
		/// 插件初始化方法
		/// </summary>
		/// <param name="serverContext">
		/// 发送对 IWMSContext 接口的引用，通过该接口插件可初始化以获取 Windows Media Station Service 的全局环境和状态信息。
		/// </param>
		/// <param name="namedValues">(in) 对 IWMSNamedValues 的引用个数 </param>
		/// <param name="classFactory"></param>
		public void InitializePlugin(Microsoft.WindowsMediaServices.Interop.IWMSContext serverContext, Microsoft.WindowsMediaServices.Interop.WMSNamedValues namedValues, Microsoft.WindowsMediaServices.Interop.IWMSClassObject classFactory)
		{
			this.namedValues = namedValues;
			// The event log interface is requested by its interface GUID and returned through the
			// ref parameter; it must exist before anything logs, since the loggers created later
			// also receive it.
			System.Guid guid = typeof (Microsoft.WindowsMediaServices.Interop.IWMSEventLog).GUID;
			object instance = null;
			serverContext.GetAndQueryIUnknownValue("WMS_SERVER_EVENT_LOG", 17, ref guid, ref instance, 0);
			this.eventLog = (Microsoft.WindowsMediaServices.Interop.IWMSEventLog)instance;
			eventLog.LogEvent(namedValues, Microsoft.WindowsMediaServices.Interop.WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_INFORMATION, 0, "授权代理插件成功初始化！");
		}

		/// <summary>
		/// 关闭插件方法
		/// </summary>
		public void ShutdownPlugin()
		{
		}
		#endregion

		#region IWMSPlugin 成员
		/// <summary>
		/// 启动插件方法
		/// </summary>
		/// <param name="lFlags">保存用于启动插件的相关参数原样传递 </param>
		/// <param name="lHeartbeatPeriod">(out)以毫秒为单位保存服务器刷新配置文件的时间间隔</param>
		public void EnablePlugin(ref int lFlags, ref int lHeartbeatPeriod)
		{
			try
			{
				// Order matters: updateRegister sets isAdvanced and isLicense before updateConfig
				// decides whether to build cert and cryptoUtil, and the log used just below exists
				// only after updateConfig.
				this.updateRegister();
				this.updateConfig();
				if (isTrail)
				{
					log.Write("---------------------------------------------", LOG_LEVEL.WARNING);
					log.Write("试用版本，如果您支持本软件，请注册！", LOG_LEVEL.WARNING);
					log.Write("注册方法请查看帮助或登录：http://www.vod-plugin.example", LOG_LEVEL.WARNING);
					log.Write("---------------------------------------------", LOG_LEVEL.WARNING);
				}

				// 设置心跳，自动刷新配置
				int interval = config.WMSPlugin.Global.UpdateInterval;
				if (interval > 0) 
				{
					log.Write("配置自动更新间隔："+interval+" 秒", LOG_LEVEL.INFO);
				}
				else 
				{
					log.Write("配置自动更新已禁用", LOG_LEVEL.INFO);
				}

				// Configuration gives seconds and the server expects milliseconds, so 60 becomes
				// 60000; a value of 0 or less passes through as is and is logged as disabled.
				lHeartbeatPeriod = interval*1000;

				eventLog.LogEvent(
					namedValues,
					Microsoft.WindowsMediaServices.Interop.WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_INFORMATION,
					0,
					"授权代理插件成功启用！"
					);
			}
			catch (Exception e)
			{
				eventLog.LogEvent(
					namedValues,
					Microsoft.WindowsMediaServices.Interop.WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_ERROR,
					unchecked((int)0xC00D157D),
					"插件启用错误："+e.Message
					);
				// 让服务器知道插件未能启用
				throw;
			}
		}

		/// <summary>
		/// 禁用插件方法
		/// </summary>
		public void DisablePlugin()
		{
			// 启用失败时日志可能尚未创建
			if (log != null)
			{
				log.Write("插件被禁用", LOG_LEVEL.INFO);
				log.Close();
			}
			if (userLog != null)
			{
				userLog.Close();
			}
			// Clearing these makes the next updateConfig create fresh loggers, because loggers are
			// only created while null; the edition flags are not reset here.
			config = null;
			log = null;
			userLog = null;
			cert = null;
			cryptoUtil = null;
		}

		public object GetCustomAdminInterface()
		{
			// No custom administration object is offered.
			return null;
		}
		#endregion

		#region IWMSEventNotificationPlugin 成员
		public void OnHeartbeat()
		{
			try 
			{
				// A reload failure is logged as a warning and not rethrown, so the plugin stays
				// enabled with whatever fields were already set.
				log.Write("刷新配置文件", LOG_LEVEL.INFO);
				this.updateRegister();
				this.updateConfig();
			}
			catch(Exception e)
			{
				eventLog.LogEvent(
					namedValues,
					Microsoft.WindowsMediaServices.Interop.WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_WARNING,
					unchecked((int)0xC00D157D),
					"插件错误：" + e.Message
					);
			}
		}

		private void updateConfig() 
		{
			config = configManager.LoadByRegister();


			// Only the global log section is checked up front because the loggers need it; the
			// certificate and encryption sections are null-checked where they are used.
			if (config.WMSPlugin == null
				|| config.WMSPlugin.Global == null
				|| config.WMSPlugin.Global.Log == null
				)
			{
				throw new Exception("配置文件错误，全局配置不完整");
			}

			// Loggers are created once per enable, so later heartbeats do not change their path,
			// enable flag, roll size or level.
			if (log == null) 
			{
				log = new Logger(
					config.WMSPlugin.Global.Log.Path,
					config.WMSPlugin.Global.Log.Enable,
					"AuthorAgent.", ".author"
					);
				log.RollSize = config.WMSPlugin.Global.Log.RollSize;
				log.LogLevel = (LOG_LEVEL)(config.WMSPlugin.Global.Log.Level);
				log.WMSEventLog = this.eventLog;
				log.WMSNamedValues = this.namedValues;
				log.Write("插件已初始化并启用", LOG_LEVEL.INFO);
				log.Write("自动新日志触发值："+log.RollSize+" Byte", LOG_LEVEL.INFO);
				log.Write("日志级别："+log.LogLevel, LOG_LEVEL.INFO);
			}

			if (userLog == null) 
			{
				userLog = new Logger(
					config.WMSPlugin.Global.Log.Path,
					config.WMSPlugin.Global.Log.Enable,
					"AuthorAgent.", ".check"
					);
				userLog.RollSize = config.WMSPlugin.Global.Log.RollSize;
				userLog.LogLevel = (LOG_LEVEL)(config.WMSPlugin.Global.Log.Level);
				userLog.WMSEventLog = this.eventLog;
				userLog.WMSNamedValues = this.namedValues;
				userLog.Write("自动新日志触发值："+log.RollSize+" Byte", LOG_LEVEL.INFO);
				userLog.Write("日志级别："+log.LogLevel, LOG_LEVEL.INFO);
			}

			// For other editions cert and cryptoUtil are left untouched, but AuthorizeEvent also
			// checks the edition before using them.
			if (isAdvanced || isLicense)
			{
				if (config.WMSPlugin.Global.Certificate != null && config.WMSPlugin.Global.Certificate.Require)
				{
					log.Write("初始化SSL客户端证书", LOG_LEVEL.INFO);
					try 
					{
						// A failed load is downgraded to a warning with cert null, so web requests
						// then go out without a client certificate.
						cert = CertificateLoader.Load(config.WMSPlugin.Global.Certificate.File, config.WMSPlugin.Global.Certificate.Format);
					}
					catch (Exception e) 
					{
						cert = null;
						log.Write("客户端证书初始化失败，请检查配置，"+e.Message, LOG_LEVEL.WARNING);
					}
				}
				else 
				{
					cert = null;
				}

				if (config.WMSPlugin.Global.Encrypt != null && config.WMSPlugin.Global.Encrypt.Enable)
				{
					log.Write("初始化URL参数加密设置", LOG_LEVEL.INFO);
					try 
					{
						// Same pattern as the certificate: a bad key, IV or size leaves cryptoUtil
						// null and URL parameters unencrypted.
						cryptoUtil = new CryptoUtility(
							config.WMSPlugin.Global.Encrypt.Key,
							config.WMSPlugin.Global.Encrypt.IV,
							config.WMSPlugin.Global.Encrypt.KeySize
							);
					}
					catch (Exception e) 
					{
						cryptoUtil = null;
						log.Write("URL参数加密设置初始化失败，请检查配置，"+e.Message, LOG_LEVEL.WARNING);
					}
				}
				else 
				{
					cryptoUtil = null;
				}
			}
		}

		private void updateRegister()
		{
			// A new manager per call; VerifyRegister runs first, then its results are copied into
			// the fields read by updateConfig and AuthorizeEvent.
			RegisterManager rm = new RegisterManager();
			rm.VerifyRegister();
			this.isTrail = rm.TrailEdition;
			this.isTrade = rm.TradeEdition;
			this.isAdvanced = rm.AdvancedEdition;
			this.isLicense = rm.LicenseEdition;
			this.registerName = rm.RegisterName;
		}

		#endregion

		#region IWMSEventAuthorizationPlugin 成员
		/// <summary>
		/// 获取需要授权的事件
		/// </summary>
		/// <returns></returns>
		public object GetAuthorizedEvents() 
		{
			// A single event type is requested; AuthorizeEvent never inspects pEvent, so every
			// call is handled the same way.
			Microsoft.WindowsMediaServices.Interop.WMS_EVENT_TYPE[] arr =
				new Microsoft.WindowsMediaServices.Interop.WMS_EVENT_TYPE[]{(Microsoft.WindowsMediaServices.Interop.WMS_EVENT_TYPE)7};
			return arr;
		}

		public void AuthorizeEvent(ref Microsoft.WindowsMediaServices.Interop.WMS_EVENT pEvent, Microsoft.WindowsMediaServices.Interop.IWMSContext pUserCtx, Microsoft.WindowsMediaServices.Interop.IWMSContext pPresentationCtx, Microsoft.WindowsMediaServices.Interop.IWMSCommandContext pCommandCtx, Microsoft.WindowsMediaServices.Interop.IWMSEventAuthorizationCallback pCallback, object Context)
		{
			// result starts as deny and is set to 0 only on the two allow paths, so every
			// exception or rejection leaves it denied.
			int playerId = 0;	// 会话ID
			int result = unchecked((int)0x80070005);	// 最后点播操作结果

			// WMS授权操作
			try 
			{
				log.Write("开始新的用户授权", LOG_LEVEL.INFO);

				// Counts the server's current players; with 51 connected a trial denies the new
				// request.
				if (isTrail && new WMSServerAPI().Players.Count > 50) 
				{
					throw new Exception("超出试用版 50 用户限制！");
				}

				string publishingPoint = null;
				string clientIp = null;
				WMSContextTool ct = new WMSContextTool(pUserCtx, pPresentationCtx, pCommandCtx);

				//获取会话ID
				try 
				{
					// Each getter is wrapped to rethrow with a step-specific message, which the
					// outer catch logs before denying.
					playerId = ct.GetPlayerId();
					log.Write("会话ID："+playerId, LOG_LEVEL.INFO);
				} 
				catch (Exception e)
				{
					throw new Exception("无法获取会话ID，"+e.Message);
				}

				// 获取用户IP
				try
				{
					clientIp = ct.GetClientIP();
					log.Write("["+playerId+"] 客户端IP："+clientIp, LOG_LEVEL.INFO);
				}
				catch(Exception e)
				{
					throw new Exception("无法获取客户端IP，"+e.Message);
				}

				// 获取发布点名称
				try 
				{
					publishingPoint = ct.GetPublishPoint();
					log.Write("["+playerId+"] 发布点："+publishingPoint, LOG_LEVEL.INFO);
				}
				catch (Exception e) 
				{
					throw new Exception("无法获取发布点名称，"+e.Message);
				}

				// 获取URL
				string mediaUrl;
				try 
				{
					mediaUrl = ct.GetMediaUrl();
					log.Write("["+playerId+"] 点播URL："+mediaUrl, LOG_LEVEL.INFO);
				} 
				catch(Exception) 
				{
					throw new Exception("无法获取点播URL");
				}

				if (isLicense) 
				{
					// Exact, case-sensitive string comparison against the registered name.
					string serverIp = ct.GetServerIP();
					if (!serverIp.Equals(registerName)) 
					{
						throw new Exception("服务器IP不符合许可版注册");
					}
				}

				// 获取发布点的配置信息
				log.Write("["+playerId+"] 获取发布点配置", LOG_LEVEL.INFO);
				PublishPoint gp = null;
				if (isTrail)
				{
					// Trial editions pass 2 and other editions pass 0 to the publishing point
					// query.
					gp = configManager.QueryPublishPointConfig(publishingPoint, 2);
				}
				else 
				{
					gp = configManager.QueryPublishPointConfig(publishingPoint, 0);
				}
				Com.OBLENIX.Config.AuthorAgent pubConf = gp.AuthorAgent;
				if (pubConf == null) 
				{
					throw new Exception("发布点配置错误，未包含<AuthorAgent>项");
				}

				// 检查Cookie
				// 当使用WMP直接访问本插件授权的发布点时，
				// 可能会不发送某些必要的参数，如果参数后面的格式
				// 发生变化，WebApp可能无法检查出本次点播
				// 为了弥补这个不足，可以启用Cookie验证功能，
				// 要求用户播放前必须通过额外的程序，例如
				// 用户必须登录，在浏览器中设置安全的Cookie，要求
				// 这些安全Cookie的值，每次都不同。
				// 播放必须在限定的时间内开始，超过限定的时间之后
				// 再启动播放，要求Cookie将失效。
				if (pubConf.CookieAuthen) 
				{
					log.Write("["+playerId+"] 使用Cookie验证", LOG_LEVEL.INFO);
					// Without a Cookie header the request is denied before the secure cookie is
					// checked.
					string header = ct.GetHeaderLine("Cookie");
					if (header == null) 
					{
						throw new Exception("客户端未发送Cookie");
					}
					log.Write("["+playerId+"] Cookie："+header, LOG_LEVEL.INFO);
					// 检查发送的安全令牌（Cookie项）
					string cookieName = pubConf.SecureCookie;
					if (cookieName == null)
					{
						throw new Exception("配置错误，未设置安全Cookie");
					}
					// A plain substring test on the whole header: a SecureCookie of "sid" passes
					// with "a=1; sid=9".
					if (header.IndexOf(pubConf.SecureCookie.Trim()) == -1)
					{
						throw new Exception("客户端发送的Cookie与安全Cookie不匹配");
					}
				}

				// 防下载检测
				if (pubConf.AntiDown)
				{
					log.Write("["+playerId+"] 防下载检测", LOG_LEVEL.INFO);
					// The checker reads the request through the same context tool; a false result
					// denies the request.
					AntiDownloadChecker adc = new AntiDownloadChecker(ct);
					if (adc.Check())
					{
						log.Write("["+playerId+"] 合法播放器", LOG_LEVEL.INFO);
					}
					else 
					{
						throw new Exception("非法播放器");
					}
				}

				// 检查IP限制
				if (pubConf.UseIPLimit) 
				{
					log.Write("["+playerId+"] 检测是否符合IP限制", LOG_LEVEL.INFO);
					if (gp.IPLimit == null)
					{
						throw new Exception("发布点的IP限制项<IPLimit>为空");
					}
					// The limit list comes from the publishing point, and Info is logged whether
					// the address is allowed or denied.
					IPControl ipCtrl = new IPControl(gp.IPLimit);
					if (ipCtrl.Permit(clientIp)) 
					{
						log.Write("["+playerId+"] 允许连接，"+ipCtrl.Info, LOG_LEVEL.INFO);
					}
					else 
					{
						log.Write("["+playerId+"] 拒绝连接，"+ipCtrl.Info, LOG_LEVEL.WARNING);
						throw new Exception("不符合IP限制");
					}
				}

				// Web Author功能
				if (pubConf.WebAuthor) 
				{
					if (pubConf.WebApp == null)
					{
						throw new Exception("发布点配置错误，未包含<WebApp>项");
					}

					// Web程序只能使用 HTTP POST方法，头信息类型
					// 类似于下面的表单格式:
					// -----------------------------------------
					// [session]=[xxxxxx]
					// [publishingPoint]=[yyyyyy]
					// [action]=[OnMediaAccess]
					// [param1]=[value1]
					// ......
					// -----------------------------------------

					// 将参数转储到 HASHTABLE
					log.Write("["+playerId+"] 解析自定义的 HTTP 参数", LOG_LEVEL.INFO);
					UrlParamParser parser = new UrlParamParser(ct);
					// Encryption is applied only when cryptoUtil was built and the edition still
					// permits it.
					if (cryptoUtil != null) 
					{
						if (isAdvanced || isLicense) 
						{
							log.Write("["+playerId+"] URL参数加密", LOG_LEVEL.INFO);
							parser.CryptoUtility = cryptoUtil;
						}
					}
					// Parse produces the body to send from the configured PostData; notes it
					// collects in PromptInfo are logged as warnings and then cleared.
					string postData = parser.Parse(pubConf.WebApp.PostData);
					if (parser.PromptInfo.Count > 0)
					{
						foreach(object o in parser.PromptInfo) 
						{
							log.Write("["+playerId+"] 解析提示："+o.ToString(), LOG_LEVEL.WARNING);
						}
						parser.ClearPrompt();
					}
					log.Write("["+playerId+"] 提交 Web 程序："+pubConf.WebApp.Url, LOG_LEVEL.INFO);
					log.Write("["+playerId+"] 提交方法："+pubConf.WebApp.Method+"，数据：\r\n"+postData, LOG_LEVEL.INFO);

					// 提交代理网页服务器进行验证
					WebApplication webApp = new WebApplication(gp.AuthorAgent.WebApp);

					// 设置客户端安全证书
					if (cert != null)
					{
						// The client certificate is attached only for advanced or license
						// editions.
						if (isAdvanced || isLicense)
						{
							log.Write("["+playerId+"] 使用客户端证书："+config.WMSPlugin.Global.Certificate.File, LOG_LEVEL.INFO);
							webApp.ClientCertificate = cert;
						}
					}

					if (pubConf.WebApp.Username != null
						&& !pubConf.WebApp.Username.Equals(""))
					{
						// Only the user name and domain are logged; the password is masked.
						log.Write("["+playerId+"] 使用身份验证，用户名："+pubConf.WebApp.Username+"，密码：******，域："+pubConf.WebApp.Domain, LOG_LEVEL.INFO);
					}

					// 服务器证书拒绝
					if (config.WMSPlugin.Global.Certificate != null)
					{
						// Set only when a certificate section exists; otherwise WebApplication
						// keeps its own default.
						webApp.CheckServerCert = config.WMSPlugin.Global.Certificate.CheckServer;
					}

					webApp.PostData = postData;

					// 执行HTTP操作获取执行结果
					string wr = webApp.Run().Trim().ToLower();
					// wr is trimmed and lower-cased, so every keyword test below ignores case.
					log.Write("["+playerId+"] Web程序返回："+wr, LOG_LEVEL.INFO);

					// 返回须以 allow 一词开头，"not allowed" 之类的拒绝不算允许
					bool allow = System.Text.RegularExpressions.Regex.IsMatch(wr, @"^allow\b");
					// These are substring tests anywhere in the reply: "allow counttime
					// innercheck[300]" sets allow, hasCountTime and hasInnerCheck.
					bool hasCountTime = wr.IndexOf("counttime") != -1;
					bool hasInnerCheck = wr.IndexOf("innercheck") != -1;
					bool hasOuterCheck = wr.IndexOf("outercheck") != -1;

					if (allow)
					{
						// 播放计时功能需要在线用户跟踪管理
						// 以及需要跟踪媒体的播放情况
						if(hasCountTime || hasInnerCheck || hasOuterCheck) 
						{
							// Trade editions skip timing and checks with a warning, but the
							// request is still allowed below.
							if (isTrade)
							{
								log.Write("普及版不支持播放计时和定时检查！", LOG_LEVEL.WARNING);
							}
							else 
							{
								OnlineUser onlineUser;
								// Each tracked session is built from the player ID and this
								// request's parser, with checker and timer settings, the check log
								// and, for advanced or license editions, the certificate settings.
								onlineUser = new OnlineUser(playerId, parser);
								onlineUser.CheckerConfig = gp.AuthorAgent.Checker;
								onlineUser.TimerConfig = gp.AuthorAgent.Timer;
								onlineUser.checkerLog = userLog;
								if (isAdvanced || isLicense)
								{
									onlineUser.ClientCertificate = cert;
									if (config.WMSPlugin.Global.Certificate != null)
									{
										onlineUser.CheckServerCert = config.WMSPlugin.Global.Certificate.CheckServer;
									}
								}
								try 
								{
									// The user is registered before the timing and check flags are
									// applied; a failure here becomes a denial through the outer
									// catch.
									OnlineUserManager.AddUser(playerId, onlineUser);
								}
								catch (Exception e) 
								{
									throw new Exception("无法添加用户到在线列表中，"+e.Message);
								}

								if (hasCountTime)
								{
									log.Write("["+playerId+"] 需要播放计时", LOG_LEVEL.INFO);
									// 必须在OnMediaCompleted和OnMediaError提交参数
									onlineUser.MustSubmit = true;
								}

								if (hasInnerCheck)
								{
									log.Write("["+playerId+"] 需要内部定时检查", LOG_LEVEL.INFO);
									// 内部定时提交
									int s = wr.IndexOf('[');
									int e = wr.IndexOf(']');
									int validTime;
									if (s != -1 && e != -1 && e > s)
									{
										try 
										{
											validTime = Int32.Parse(wr.Substring(++s, e-s));
										}
										catch (Exception) 
										{
											validTime = 0;
										}
										if (validTime > 0)
										{
											onlineUser.ValidPlayTime = validTime;
											onlineUser.StartInnerCheck();
										}
									}
								}

								if (hasOuterCheck)
								{
									log.Write("["+playerId+"] 需要外部定时检查", LOG_LEVEL.INFO);
									// 外部定时提交
									onlineUser.StartOuterCheck();
								}
							}
						}
						log.Write("["+playerId+"] 允许点播", LOG_LEVEL.INFO);
						// One of only two places that grant the request.
						result = 0x0;
					}
					else 
					{
						// Any reply not starting with the word allow, including "not allowed",
						// keeps the initial deny code.
						log.Write("["+playerId+"] 拒绝点播", LOG_LEVEL.WARNING);
					}
				}
				else 
				{
					// With web authorization off, passing the earlier checks is enough to allow.
					log.Write("["+playerId+"] 未启用Web授权，允许点播", LOG_LEVEL.INFO);
					result = 0x0;
				}

			}
			catch(Exception e) 
			{
				// log is null when no updateConfig has succeeded since the last enable, so the
				// error goes to the server event log instead.
				if (log != null)
				{
					log.Write("["+playerId+"] 发生错误，拒绝点播："+e.Message, LOG_LEVEL.ERROR);
				}
				else
				{
					eventLog.LogEvent(namedValues, Microsoft.WindowsMediaServices.Interop.WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_ERROR, unchecked((int)0xC00D157D), "插件错误："+e.Message);
				}
			}
			finally 
			{
				// 授权结果反馈
				// * 0 允许
				// * unchecked((int)0x80070005) 拒绝
				pCallback.OnAuthorizeEvent(result, Context);
			}
		}

		#endregion

		#region COM 注册组件信息管理
		/// <summary>
		/// 注册类
		/// </summary>
		/// <param name="t"></param>
		[ComRegisterFunction()]
		public static void RegisterFunction(Type t)
		{
			// HKLM
			RegistryKey hklm = Registry.LocalMachine;
			// HKCR
			RegistryKey hkcr = Registry.ClassesRoot;

			try 
			{
				// Registers the class under the server's event notification and authorization
				// plugins and writes its display properties under CLSID; errors are shown in a
				// message box rather than thrown.
				hklm = hklm.CreateSubKey(@"SOFTWARE\Microsoft\Windows Media\Server\RegisteredPlugins\Event Notification and Authorization\{" + GUID + "}");
				hklm.SetValue(null, @"WMS 功能扩展插件－授权代理插件");

				hkcr = hkcr.CreateSubKey(@"CLSID\{" + GUID + "}\\Properties");
				hkcr.SetValue("Name",@"WMS 功能扩展插件－授权代理插件");
				hkcr.SetValue("Author",@"示例作者 author@mail.example");
				hkcr.SetValue("CopyRight",@"Copyright 2003-2006 . All rights reserved");
				hkcr.SetValue("Description",@"本插件将媒体URL中的参数转发到Web程序进行授权，根据Web程序返回的结果决定是否允许用户点播。");
				hkcr.SetValue("Subcategory","Authorize");
			}
			catch (Exception e) 
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "插件注册失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally 
			{
				hklm.Close();
				hkcr.Close();
			}
		}

		/// <summary>
		/// 注销类
		/// </summary>
		/// <param name="t"></param>
		[ComUnregisterFunction()]
		public static void UnRegisterFunction(Type t)
		{
			// HKLM
			RegistryKey hklm = Registry.LocalMachine;
			// HKCR
			RegistryKey hkcr = Registry.ClassesRoot;
			try 
			{
				// DeleteSubKey throws when the key is missing, which skips the remaining
				// deletions; the last call passes false so a missing ProgID key is ignored.
				hklm.DeleteSubKey(@"SOFTWARE\Microsoft\Windows Media\Server\RegisteredPlugins\Event Notification and Authorization\{" + GUID + "}");
				hkcr.DeleteSubKeyTree(@"CLSID\{" + GUID + "}");
				hkcr.DeleteSubKeyTree(@"Com.OBLENIX.AuthorAgent", false);
			}
			catch (Exception e) 
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "插件注销失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally 
			{
				hklm.Close();
				hkcr.Close();
			}
		}

		#endregion

	}
}
