/*
 * Acts as a Windows Media Services authentication plugin for the BASIC protocol. The server calls
 * InitializePlugin to get the event log, then EnablePlugin and the periodic OnHeartbeat; both
 * re-read the edition flags through RegisterManager and reload configuration into shared fields
 * (loggers, client certificate, crypto helper). Authenticate gathers session, client IP, publish
 * point and URL through WMSContextTool and applies the publish point's cookie, anti-download and
 * IP checks. It then either accepts anonymously or posts the user name and password to a
 * configured web application and reads its text reply, and an accepted reply may register an
 * OnlineUser for play timing and periodic checks. Any exception ends as a denial reported through
 * the callback, and the static functions add and remove the registry keys that list the plugin.
 */
using System;

using System.Net;

using System.Runtime.InteropServices;

using Microsoft.WindowsMediaServices.Interop;



using Com.OBLENIX.Config;



namespace Com.OBLENIX
{
	/// <summary>
	/// 插件类
	/// </summary>
	[GuidAttribute("A46E3D57-F29A-4E0B-A6EF-5CC09A8DE008")] 
	public class BasicAuthen :		
		IWMSBasicPlugin,
		IWMSAuthenticationPlugin,
		IWMSAuthenticationContext
	{	
		#region 声明插件的静态变量
		// 创建插件的 Class ID（GUID）
		public static readonly string GUID = "A46E3D57-F29A-4E0B-A6EF-5CC09A8DE008";
		#endregion 
		/*******************************************************************************************************/
		#region 声明插件的实例变量
		// 声明日志对象
		private Logger		log;
		// 声明用户日志对象
		private Logger		userLog;
		// 声明插件配置对象
		private OBLENIXConfig	config;
		// 声明加密工具对象
		private CryptoUtility	cryptoUtil;
		// 声明 SSL 客户端证书对象
		private System.Security.Cryptography.X509Certificates.X509Certificate cert;
		// 声明配置管理对象
		private ConfigManager configManager;
		// 声明服务器事件日志对象
		private IWMSEventLog eventLog;
		// 声明服务器全局参数数组
		private WMSNamedValues namedValues;
		// 试用版标志
		private bool isTrail;
		// 普及版标志
		private bool isTrade;
		// 高级版标志
		private bool isAdvanced;
		// 许可版标志
		private bool isLicense;
		// 注册名称
		private string registerName;
		#endregion
		/*******************************************************************************************************/
		#region 实现 IWMSBasicPlugin 接口
		// 初始化插件前的准备工作
		public BasicAuthen() 
		{			
			// Built once here and never cleared by DisablePlugin, so updateConfig and Authenticate
			// share the same manager across enable and disable cycles.
			this.configManager = new ConfigManager();
		}

		// 初始化插件
		// 通过 serverContext 获取服务器事件日志
		public void InitializePlugin(IWMSContext serverContext,WMSNamedValues namedValues,IWMSClassObject classFactory)
		{
			// Kept because every LogEvent call and both loggers pass these server values back to
			// the server.
			this.namedValues = namedValues;

			// The interface GUID makes GetAndQueryIUnknownValue return the event log already
			// queried for IWMSEventLog, which the cast below relies on.
			Guid guid = typeof(IWMSEventLog).GUID;
			object obj = null;
			// 17 为服务器事件日志的名称提示 ID
			serverContext.GetAndQueryIUnknownValue("WMS_SERVER_EVENT_LOG", 17, ref guid, ref obj, 0);
			this.eventLog = (IWMSEventLog)obj;

			// eventLog must be set here before anything else, because EnablePlugin, OnHeartbeat
			// and Authenticate fall back to it whenever the file logger is missing.
			this.eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_INFORMATION, 0, "用户验证插件成功初始化！");
		}

		// 终止插件
		public void ShutdownPlugin()
		{
		}
		#endregion
		/*******************************************************************************************************/
		#region 实现 IWMSBasicPlugin 接口（启用与禁用）
		// 启用插件
		public void EnablePlugin(ref int lFlags,ref int lHeartbeatPeriod)
		{
			// Order matters: updateRegister sets the edition flags that updateConfig reads to
			// decide on certificate and crypto, and updateConfig creates log, which every Write
			// below needs.
			try
			{
				// 判断当前的服务器是否合法正确
				this.updateRegister();

				// 更新设置
				this.updateConfig();

				// Runs after updateConfig, so log exists by now.
				if(this.isTrail == true)
				{
					this.log.Write("---------------------------------------------",LOG_LEVEL.WARNING);
					this.log.Write("试用版本，如果您支持本软件，请注册！",			LOG_LEVEL.WARNING);
					this.log.Write("注册方法请查看帮助或登录：http://www.vodplugin.example",LOG_LEVEL.WARNING);					
					this.log.Write("---------------------------------------------",LOG_LEVEL.WARNING);
				}
				// 查找更新时间
				int interval = this.config.WMSPlugin.Global.UpdateInterval;
				// A value of 60 gives a heartbeat of 60000 ms; zero or a negative value is
				// reported as disabled and passed on unchanged after the multiplication.
				if(interval > 0)
				{
					this.log.Write("配置自动更新间隔："+interval+" 秒",LOG_LEVEL.INFO);
				}
				else
				{
					this.log.Write("配置自动更新已禁用",LOG_LEVEL.INFO);
				}
				// 设置更新时间（转换为毫秒单位）
				lHeartbeatPeriod = interval * 1000;

				this.eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_INFORMATION, 0, "用户验证插件成功启用！");
			}
			catch(Exception e)
			{
				// log may still be null here, since updateConfig can throw before creating it, so
				// the server event log is used, and the rethrow lets the server see the failure.
				this.eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_ERROR, unchecked((int)0xC00D157D), "插件启用错误："+e.Message);
				// 让服务器知道插件未能启用
				throw;
			}			
		}

		// 禁用插件
		public void DisablePlugin()
		{
			// 启用失败时日志可能尚未创建
			if(this.log != null)
			{
				// 写入日志
				this.log.Write("插件被禁用",LOG_LEVEL.INFO);

				// 关闭日志，避免程序关闭前最后一次日志滚动
				// 可能导致的日志文件名重名。
				this.log.Close();
			}
			// The user logger is closed on its own, because it writes to a separate file.
			if(this.userLog != null)
			{
				this.userLog.Close();
			}
			// Nulling the loggers makes the next updateConfig build them again from the current
			// settings, since it only creates loggers that are null.
			this.config = null;
			this.log = null;
			this.userLog = null;
			this.cert = null;
			this.cryptoUtil = null;
		}

		// 获取定制管理界面
		public object GetCustomAdminInterface()
		{
			// Null tells the server the plugin has no custom admin interface.
			return null;
		}

		// 每间隔一定时间刷新一次
		public void OnHeartbeat()
		{
			// Failures here are only logged as a warning and not rethrown, so the plugin stays
			// enabled, and fields keep whatever values were set before the failing step.
			try
			{
				this.log.Write("刷新配置文件",LOG_LEVEL.INFO);

				// 判断当前的服务器是否合法正确
				this.updateRegister();

				// 更新设置
				this.updateConfig();
			}
			catch(Exception e)
			{
				this.eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_WARNING, unchecked((int)0xC00D157D), "插件错误："+e.Message);
			}
		}

		/************************/
		/*    辅助内部操作       */
		/************************/
		// 更新设置值
		private void updateConfig()
		{
			// 读取设置值
			this.config = this.configManager.LoadByRegister();

			// 检测全局设置
			if(this.config.WMSPlugin == null||this.config.WMSPlugin.Global == null||this.config.WMSPlugin.Global.Log == null)
			{
				// Validating Global and Log first keeps the logger setup below from dereferencing
				// null; the exception reaches EnablePlugin, which rethrows it, or OnHeartbeat,
				// which only logs it.
				throw new Exception("配置文件错误，全局配置不完整");
			}

			// 检测日志设置
			if(this.log == null)		// 初次初始化
			{
				// Created only on the first load, so later reloads do not change the path, enable
				// flag, roll size or level of an existing logger until DisablePlugin clears it.
				this.log = new Logger(	this.config.WMSPlugin.Global.Log.Path,
					this.config.WMSPlugin.Global.Log.Enable,
					"BasicAuthen.",
					".authen");					// 指定日志文件的日志名和扩展名
				this.log.RollSize = this.config.WMSPlugin.Global.Log.RollSize;
				this.log.LogLevel = (LOG_LEVEL)this.config.WMSPlugin.Global.Log.Level;
				this.log.WMSEventLog = this.eventLog;
				this.log.WMSNamedValues = this.namedValues;

				this.log.Write("插件已初始化并启用",LOG_LEVEL.INFO);
				this.log.Write("自动新日志触发值："+this.log.RollSize+" Byte",LOG_LEVEL.INFO);
				this.log.Write("日志级别："+this.log.LogLevel,LOG_LEVEL.INFO);
			}

			// 检测用户日志设置
			if(this.userLog == null)	// 初次初始化
			{
				// Same settings with a different extension, so user check entries land in their
				// own file; this logger is handed to each OnlineUser as checkerLog.
				this.userLog = new Logger(	this.config.WMSPlugin.Global.Log.Path,
					this.config.WMSPlugin.Global.Log.Enable,
					"BasicAuthen.",
					".check");					// 指定日志文件的日志名和扩展名
				this.userLog.RollSize = this.config.WMSPlugin.Global.Log.RollSize;
				this.userLog.LogLevel = (LOG_LEVEL)this.config.WMSPlugin.Global.Log.Level;
				this.userLog.WMSEventLog = this.eventLog;
				this.userLog.WMSNamedValues = this.namedValues;

				this.userLog.Write("自动新日志触发值："+this.log.RollSize+" Byte",LOG_LEVEL.INFO);
				this.userLog.Write("日志级别："+this.log.LogLevel,LOG_LEVEL.INFO);
			}

			// 检测加密和客户端证书设置
			// 仅高级版和许可版支持
			if(this.isAdvanced == true || this.isLicense == true)
			{
				// 检测SSL客户端证书设置
				if(this.config.WMSPlugin.Global.Certificate != null&&this.config.WMSPlugin.Global.Certificate.Require == true)
				{
					// For other editions this whole block is skipped, so cert and cryptoUtil keep
					// earlier values; Authenticate checks the edition again before using either of
					// them.
					this.log.Write("初始化SSL客户端证书",LOG_LEVEL.INFO);				
					try
					{
						this.cert = CertificateLoader.Load(this.config.WMSPlugin.Global.Certificate.File,this.config.WMSPlugin.Global.Certificate.Format);
					}
					catch(Exception e)
					{
						this.cert = null;
						// A load failure only warns: web authentication then continues with no
						// client certificate.
						this.log.Write("客户端证书初始化失败，请检查配置，"+e.Message,LOG_LEVEL.WARNING);
					}
				}
				else
				{
					// Cleared when no certificate is required, so a certificate loaded on an
					// earlier reload stops being used.
					this.cert = null;
				}


				if(this.config.WMSPlugin.Global.Encrypt != null && this.config.WMSPlugin.Global.Encrypt.Enable ==  true)
				{
					this.log.Write("初始化URL参数加密设置",LOG_LEVEL.INFO);
					try
					{
						// Key, IV and KeySize come straight from configuration; if construction
						// fails the helper stays null and the parser gets no crypto helper.
						this.cryptoUtil = new CryptoUtility(this.config.WMSPlugin.Global.Encrypt.Key, this.config.WMSPlugin.Global.Encrypt.IV, this.config.WMSPlugin.Global.Encrypt.KeySize);
					}
					catch(Exception e)
					{
						this.cryptoUtil = null;
						this.log.Write("URL参数加密设置初始化失败，请检查配置，"+e.Message,LOG_LEVEL.WARNING);
					}
				}
				else
				{
					this.cryptoUtil = null;
				}
			}
		}

		// 确定该服务器是否合法
		private void updateRegister()
		{
			// A fresh manager on every enable and heartbeat re-evaluates the edition; if
			// VerifyRegister throws, all flags keep their previous values and the caller handles
			// the exception.
			RegisterManager registerManager = new RegisterManager();
			registerManager.VerifyRegister();
			this.isTrail	= registerManager.TrailEdition;
			this.isTrade		= registerManager.TradeEdition;
			// 高级版增加了 URL 参数加密和 SSL 客户端证书
			this.isAdvanced	= registerManager.AdvancedEdition;
			// 许可版绑定服务器IP
			this.isLicense	= registerManager.LicenseEdition;
			// For the license edition this value is compared with the server IP in Authenticate.
			this.registerName = registerManager.RegisterName;
		}
		#endregion
		/*******************************************************************************************************/
		#region 实现 IWMSAuthenticationPlugin 接口
		/************************/
		/*     功能点播          */
		/************************/
		// 创建验证操作上下文
		public IWMSAuthenticationContext CreateAuthenticationContext()
		{
			// Returns the plugin itself, so all authentications share its fields; per-request
			// state lives only in Authenticate's locals.
			return this;
		}
		/************************/
		/*   插件接口的实现      */
		/************************/
		// 获得验证插件标志
		public int GetFlags()
		{
		    // 0x00000002
			return 2;
		}

		// 获得插件显示名称
		public string GetPackageName()
		{
			return "WMS 功能扩展插件－用户验证插件";
		}

		// 获得插件支持的用户验证协议名称
		public string GetProtocolName()
		{
			// The matching responseBlob in Authenticate is expected to hold "user:password" bytes.
			return "BASIC";
		}
		#endregion
		/*******************************************************************************************************/
		#region 实现 IWMSAuthenticationContext 接口
		/************************/
		/*     主要操作          */
		/************************/
		// 对用户进行身份验证
		public void Authenticate(object responseBlob,
			IWMSContext pUserCtx, 		
			IWMSContext pPresentationCtx,
			IWMSCommandContext pCommandCtx,
			IWMSAuthenticationCallback pCallback,
			object context)
		{
			// Stays 0 until the session ID is read, so early errors are logged with the prefix
			// [0].
			int				playerId = 0;			// 播放 ID
			// Starts as denied; only the anonymous and allow branches set success, and the finally
			// block always reports this value, so any exception means denial.
			WMS_AUTHENTICATION_RESULT result = WMS_AUTHENTICATION_RESULT.WMS_AUTHENTICATION_DENIED;

			try
			{
				this.log.Write("开始新的用户验证",LOG_LEVEL.INFO);

				// 试用版只允许最多 50 个用户同时播放，否则拒绝服务
				// 判断在线用户数
				if(this.isTrail == true)
				{
					// 在线用户数过大，拒绝播放					
					WMSServer server = new WMSServerClass();
					// 51 or more players on the server rejects the request; 50 still passes.
					if(server.Players.Count > 50)
					{						
						throw new Exception("超出试用版 50 用户限制！");
					}
				}

				// 点播相关变量声明
				string publishPoint = null;
				// 默认获取的是逻辑IP
				string	ip = null;

				// 先获取用户操作上下文属性
				WMSContextTool tool		= new WMSContextTool(pUserCtx, pPresentationCtx, pCommandCtx);

				// 获取播放 ID（Session ID）
				try
				{
					// Each lookup is wrapped only to prefix a clearer message; the outer catch
					// logs it and denies.
					playerId	= tool.GetPlayerId();
					this.log.Write("会话ID：" + playerId, LOG_LEVEL.INFO);
				}
				catch(Exception e)
				{
					throw new Exception("无法获取会话ID，"+e.Message);
				}

				// 获取用户真实IP地址
				try
				{
					ip = tool.GetClientIP();
					this.log.Write("["+playerId+"] 客户端IP："+ip, LOG_LEVEL.INFO);
				}
				catch(Exception e)
				{
					throw new Exception("无法获取客户端IP，"+e.Message);
				}
				// 获取发布点（同时获取的还有点播Url，服务器IP，其他所有的对发布点进一步确认的信息）
				try
				{
					publishPoint = tool.GetPublishPoint();		// 获取的是发布点的逻辑名
					this.log.Write("["+playerId+"] 发布点："+publishPoint, LOG_LEVEL.INFO);
				}
				catch(Exception e)
				{
					throw new Exception("无法获取发布点名称，"+e.Message);
				}
				// 获取媒体资源（点播Url）
				string mediaUrl;
				try
				{
					mediaUrl = tool.GetMediaUrl();			// 获取的是点播Url
					this.log.Write("["+playerId+"] 点播URL："+mediaUrl, LOG_LEVEL.INFO);
				}
				catch(Exception)
				{
					// Unlike the other lookups, the inner exception's message is dropped here.
					throw new Exception("无法获取点播URL");
				}

				// 许可版情况下，服务器IP应与许可一致
				if(this.isLicense == true)
				{
					// 许可版IP取得本地IP
					string serverIP = tool.GetServerIP(); 
					// Exact, case-sensitive string comparison: the server IP text must equal the
					// registered name character for character.
					if(!serverIP.Equals(this.registerName))
					{
						// 服务器IP与注册信息不一致，拒绝服务
						throw new Exception("服务器IP不符合许可版注册");
					}
				}				

				this.log.Write("["+playerId+"] 获取发布点配置",LOG_LEVEL.INFO);
				// The trial edition reads a separate configuration type for the same publish
				// point.
				PublishPoint ppConfig = null;
				// 获取发布点配置，根据发布点及类型
				if(this.isTrail == true)
				{
					//  试用版使用试用版配置类型
					ppConfig = this.configManager.QueryPublishPointConfig(publishPoint, PublishPointConfigType.BASIC_AUTHEN_TRAIL_EDITION);
				}
				else
				{
					ppConfig = this.configManager.QueryPublishPointConfig(publishPoint, PublishPointConfigType.BASIC_AUTHEN);				
				}

				// 检测发布点配置的合法性和完整性
				Com.OBLENIX.Config.BasicAuthen basicAuthenConfig = ppConfig.BasicAuthen;
				// A null ppConfig would raise a NullReferenceException on the line above, which
				// the outer catch turns into a denial.
				if(basicAuthenConfig == null)
				{
					throw new Exception("发布点配置错误，未包含<BasicAuthen>项");
				}

				// 先检测是否采用了 Cookie 验证
				// 注意：该方式可能由于用户采用阻止 Cookie 而失效
				if(basicAuthenConfig.CookieAuthen == true)
				{
					this.log.Write("["+playerId+"] 使用Cookie验证",LOG_LEVEL.INFO);
					// A null result means the request carried no Cookie header at all.
					string cookie = tool.GetHeaderLine("Cookie");
					if(cookie == null)
					{
						// 不存在安全Cookie，则拒绝访问						
						// 再验证Cookie是否为空，并且最低限度要和安全 Cookie 相同
						throw new Exception("客户端未发送Cookie");
					}
					this.log.Write("["+playerId+"] Cookie："+cookie,LOG_LEVEL.INFO);
					if(basicAuthenConfig.SecureCookie == null)
					{
						throw new Exception("配置错误，未设置安全Cookie");
					}
					// Substring search of the trimmed secure cookie in the whole header: with
					// "abc" configured, a header "sid=1; abc" passes.
					if(cookie.IndexOf(basicAuthenConfig.SecureCookie.Trim()) == -1)
					{
						throw new Exception("客户端发送的Cookie与安全Cookie不匹配");
					}
				}

				// 检测是否启用防下载检测
				if(basicAuthenConfig.AntiDown == true)
				{
					this.log.Write("["+playerId+"] 防下载检测",LOG_LEVEL.INFO);
					// 检测播放器是否合法
					AntiDownloadChecker checker = new AntiDownloadChecker(tool);
					// The checker reads the request through the same context tool.
					if(checker.Check() == true)
					{
						this.log.Write("["+playerId+"] 合法播放器",LOG_LEVEL.INFO);
					}
					else
					{
						throw new Exception("非法播放器");
					}
				}

				// 检测是否设置了IP限制
				if(basicAuthenConfig.UseIPLimit == true)
				{
					this.log.Write("["+playerId+"] 检测是否符合IP限制",LOG_LEVEL.INFO);
					// The IP rules live on the publish point itself, not inside the BasicAuthen
					// section.
					if(ppConfig.IPLimit == null)
					{
						throw new Exception("发布点的IP限制项<IPLimit>为空");
					}
					// 符合IP限制
					IPControl control = new IPControl(ppConfig.IPLimit);
					// Uses the client IP read earlier from the context tool.
					if(control.Permit(ip) == true)
					{
						this.log.Write("["+playerId+"] 允许连接，" + control.Info, LOG_LEVEL.INFO);
					}
					else
					{
						this.log.Write("["+playerId+"] 拒绝连接，" + control.Info,LOG_LEVEL.WARNING);
						throw new Exception("不符合IP限制");
					}
				}

				// 检测是否采用匿名认证
				if(basicAuthenConfig.AnonymousAuthen == true)
				{					
					this.log.Write("["+playerId+"] 允许匿名点播",LOG_LEVEL.INFO);
					// Anonymous access skips the web check, but the cookie, anti-download and IP
					// checks above have already applied.
					result = WMS_AUTHENTICATION_RESULT.WMS_AUTHENTICATION_SUCCESS;
				}
				else
				{
					if(basicAuthenConfig.WebAuthen == true)
					{
						if(basicAuthenConfig.WebApp == null)
						{
							throw new Exception("发布点配置错误，未包含<WebApp>项");
						}

						// 解析POST 数据块
						this.log.Write("["+playerId+"] 解析自定义的 HTTP 参数", LOG_LEVEL.INFO);
						// The parser is created first so the credentials can be put into its
						// OtherParam table before Parse runs on the PostData template below.
						UrlParamParser parser = new UrlParamParser(tool);

						// 设置用户名和密码
						this.log.Write("["+playerId+"] 获取用户名和密码",LOG_LEVEL.INFO);
						try
						{
							// GB2312 text split at the first colon: "bob:pa:ss" gives user "bob"
							// and password "pa:ss"; with no colon, Substring(0, -1) throws and the
							// request is denied.
							string usrpwd	= System.Text.Encoding.GetEncoding("gb2312").GetString((byte[])responseBlob);
							int splitPoint	= usrpwd.IndexOf(":");
							parser.OtherParam["Username"]	= usrpwd.Substring(0,splitPoint);
							parser.OtherParam["Password"]	= usrpwd.Substring(splitPoint+1);
						}
						catch(Exception e)
						{
							throw new Exception("无法获取用户名和密码，"+e.Message);
						}
						// 判断加密开关
						if(this.cryptoUtil != null)
						{
							// 高级版才可以支持加密
							if(this.isAdvanced ==  true || this.isLicense == true)
							{
								this.log.Write("["+playerId+"] URL参数加密",LOG_LEVEL.INFO);
								// Encryption applies only when the helper was built and the
								// edition is advanced or license.
								parser.CryptoUtility = this.cryptoUtil;
							}
						}
						string postdata = parser.Parse(basicAuthenConfig.WebApp.PostData);
						// Parser warnings are logged per request and then cleared.
						if(parser.PromptInfo.Count > 0)
						{
							// 记录解析提示信息
							foreach(object m in parser.PromptInfo)
							{
								this.log.Write("["+playerId+"] 解析提示："+m.ToString(),LOG_LEVEL.WARNING);
							}
							parser.ClearPrompt();
						}

						// 提交验证
						this.log.Write("["+playerId+"] 提交 Web 程序："+basicAuthenConfig.WebApp.Url, LOG_LEVEL.INFO);
						
						this.log.Write("["+playerId+"] 提交方法："+basicAuthenConfig.WebApp.Method, LOG_LEVEL.INFO);

						// Target URL, method and post data settings come from the publish point's
						// WebApp section.
						WebApplication app = new WebApplication(basicAuthenConfig.WebApp);
						// 判断是否使用客户端证书
						if(this.cert != null)
						{
							// 高级版才可以使用客户端证书
							if(this.isAdvanced == true || this.isLicense == true)
							{
								this.log.Write("["+playerId+"] 使用客户端证书："+this.config.WMSPlugin.Global.Certificate.File, LOG_LEVEL.INFO);
								
								// 设置客户端证书
								app.ClientCertificate = this.cert;
							}
						}
						// 如果存在用户名和口令，则默认设置了身份验证
						if(basicAuthenConfig.WebApp.Username != null && !basicAuthenConfig.WebApp.Username.Equals(""))
						{
							// Only logged here; nothing on app is set from these values.
							this.log.Write("["+playerId+"] 使用身份验证，用户名："+basicAuthenConfig.WebApp.Username +
								"，域："+ basicAuthenConfig.WebApp.Domain , LOG_LEVEL.INFO);
						}
						// 设置是否检查服务器证书
						if(this.config.WMSPlugin.Global.Certificate != null)
						{
							// Server certificate checking is set only when a Certificate section
							// exists.
							app.CheckServerCert = this.config.WMSPlugin.Global.Certificate.CheckServer;
						}
						app.PostData = postdata;
						// Trimmed and lowercased so the keyword tests ignore case: "ALLOW
						// CountTime" becomes "allow counttime".
						string retn = app.Run().Trim().ToLower();
						this.log.Write("["+playerId+"] Web程序返回："+retn, LOG_LEVEL.INFO);

						
						// 确定返回类型
						// 返回须以 allow 一词开头，"not allowed" 之类的拒绝不算允许
						bool returnAllow		= System.Text.RegularExpressions.Regex.IsMatch(retn, @"^allow\b");
						// The three keywords may appear anywhere in the reply, in any order.
						bool returnPlayTime		= retn.IndexOf("counttime")		== -1 ? false:true;
						bool returnInnerCheck	= retn.IndexOf("innercheck")		== -1 ? false:true;
						bool returnOuterCheck	= retn.IndexOf("outercheck")		== -1 ? false:true;

						// The reply is allowed or denied first; the keywords only matter once it
						// is allowed.
						if(returnAllow == true)			// 允许点播
						{
							// 判断是否需要播放计时、内部检查或外部检查
							if(returnPlayTime == true || returnInnerCheck == true || returnOuterCheck == true)
							{
								// 普及版不支持播放计时和定时检查
								if(this.isTrade == true)
								{
									// The trade edition still allows playback, just without
									// registering an online user.
									this.log.Write("普及版不支持播放计时和定时检查！", LOG_LEVEL.WARNING);
								}
								else
								{
									// 申请一个在线用户
									OnlineUser onlineUser = new OnlineUser(playerId,parser);
									// Checker and timer settings come from the same BasicAuthen
									// section that allowed the request.
									onlineUser.CheckerConfig = basicAuthenConfig.Checker;
									onlineUser.TimerConfig = basicAuthenConfig.Timer;
									onlineUser.checkerLog = this.userLog;
									
									// 保存播放器的客户端证书
									if(this.isAdvanced == true || this.isLicense == true)
									{
										// Stored only for these editions; it may be null when no
										// certificate loaded.
										onlineUser.ClientCertificate = this.cert;
										// 设置是否检查服务器证书
										if(this.config.WMSPlugin.Global.Certificate != null)
										{
											onlineUser.CheckServerCert = this.config.WMSPlugin.Global.Certificate.CheckServer;
										}
									}

									try
									{
										// Keyed by the session ID; if adding fails, the request is
										// denied even though the web application allowed it.
										OnlineUserManager.AddUser(playerId,onlineUser);
									}
									catch(Exception e)
									{
										throw new Exception("无法添加用户到在线列表中，"+e.Message);
									}

									// 内部原因，不得已将以下调用移到注册之后
									// 需要播放计时
									if(returnPlayTime == true)
									{
										this.log.Write("["+playerId+"] 需要播放计时",LOG_LEVEL.INFO);
										// Like the existing note says, these settings are applied
										// only after registration succeeded.
										onlineUser.MustSubmit = true;
									}
									// 需要内部定时检查
									if(returnInnerCheck == true)
									{
										this.log.Write("["+playerId+"] 需要内部定时检查",LOG_LEVEL.INFO);
										// 查找返回参数
										int begin = retn.IndexOf('[');
										int end = retn.IndexOf(']');
										int validPlayTime;
										if(begin != -1 && end != -1 && end > begin)
										{
											try
											{
												validPlayTime = Int32.Parse(retn.Substring(++begin , end - begin));
											}
											catch(Exception)
											{
												// A non-numeric value counts as 0, and 0 or less
												// starts no inner check, though playback is still
												// allowed.
												validPlayTime = 0;
											}
											// 启动内部检查线程
											if(validPlayTime > 0)
											{
												onlineUser.ValidPlayTime = validPlayTime;
												onlineUser.StartInnerCheck();
											}
										}
									}
									// 需要外部定时检查
									if(returnOuterCheck == true)
									{
										// Unlike the inner check, no parameter is read from the
										// reply here.
										this.log.Write("["+playerId+"] 需要外部定时检查",LOG_LEVEL.INFO);
										// 启动外部检查
										onlineUser.StartOuterCheck();
									}
								}
							}
							this.log.Write("["+playerId+"] 允许点播",LOG_LEVEL.INFO);							
							result = WMS_AUTHENTICATION_RESULT.WMS_AUTHENTICATION_SUCCESS;
						}
						else							// 拒绝点播
						{							
							// Any reply not starting with "allow" leaves result denied, with no
							// exception.
							this.log.Write("["+playerId+"] 拒绝点播",LOG_LEVEL.WARNING);							
						}
					}
					else
					{
						// A publish point must enable one of the two modes, or every request is
						// denied.
						throw new Exception("匿名验证和Web验证都未启用");
					}
				}				
			}
			catch(Exception e)
			{
				// log is null when the plugin never finished enabling, so the server event log is
				// used.
				if(this.log != null)
				{
					this.log.Write("["+playerId+"] 发生错误，拒绝点播："+e.Message,LOG_LEVEL.ERROR);
				}
				else
				{
					this.eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_ERROR, unchecked((int)0xC00D157D), "插件错误："+e.Message);
				}
			}
			finally
			{				
				// Runs exactly once per call, on success and on every exception, so the server
				// always gets an answer.
				pCallback.OnAuthenticateComplete(result, null, context);
			}
		}

		// 获取指向此插件的引用
		public IWMSAuthenticationPlugin GetAuthenticationPlugin()
		{
			return this;
		}

		// Windows 用户账密码无用
		public string GetImpersonationAccountName()
		{
			// Gives the account of the server process itself, not the user who was checked.
			return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
		}

		public int GetImpersonationToken()
		{
			// The process token is returned as a plain integer.
			return System.Security.Principal.WindowsIdentity.GetCurrent().Token.ToInt32();
		}

		// 无用
		public string GetLogicalUserID()
		{
			// The logical user ID is that same process account name, not the submitted user name.
			return this.GetImpersonationAccountName();
		}
		#endregion
		/*******************************************************************************************************/
		#region 声明注册插件的静态方法
		// 注册函数附加于注册表中
		[ComRegisterFunction]
		public static void RegisterFunction(Type t)
		{
			// Starting from the root keys lets finally call Close even when CreateSubKey throws.
			Microsoft.Win32.RegistryKey rwms = Microsoft.Win32.Registry.LocalMachine;
			Microsoft.Win32.RegistryKey rClsid = Microsoft.Win32.Registry.ClassesRoot;
			try
			{
				// 子键注册到注册表中 WMS 扩展插件路径
				// 先创建自己的子键
				rwms = rwms.CreateSubKey("SOFTWARE\\Microsoft\\Windows Media\\Server\\RegisteredPlugins\\Authentication\\{"+GUID+"}");
				// The default value under the GUID key is the name the server shows for the
				// plugin.
				rwms.SetValue(null, "WMS 功能扩展插件－用户验证插件");
					
			
				// 插件信息注册在 ClassesRoot 上
				rClsid = rClsid.CreateSubKey("CLSID\\{"+GUID+"}\\Properties");
				// Descriptive properties are kept under CLSID\{GUID}\Properties.
				rClsid.SetValue("Name",		"WMS 功能扩展插件－用户验证插件");
				rClsid.SetValue("Author",	"插件作者 plugin.author@mail.example");
				rClsid.SetValue("CopyRight",	"Copyright 2003-2006 . All rights reserved");
				rClsid.SetValue("Description","本插件实现基于明文的用户验证，通过引发 Windows Media Player 弹出用户验证框来收集用户名和密码，并将用户名和密码提交给 Web 程序进行验证。");
			}
			catch(Exception e)
			{
				// Failures are shown in a message box and not rethrown.
				System.Windows.Forms.MessageBox.Show(e.Message, "插件注册失败", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
			finally
			{
				rwms.Close();
				rClsid.Close();
			}
		}

		// 附加函数从注册表中删除
		[ComUnregisterFunction]
		public static void UnRegisterFunction(Type t)
		{
			Microsoft.Win32.RegistryKey rwms = Microsoft.Win32.Registry.LocalMachine;
			Microsoft.Win32.RegistryKey rClsid = Microsoft.Win32.Registry.ClassesRoot;
			
			// DeleteSubKey throws if the key is missing, which skips the later deletions; the
			// final overload with false does not throw for a missing tree.
			try
			{
				// 删除插件子键
				rwms.DeleteSubKey("SOFTWARE\\Microsoft\\Windows Media\\Server\\RegisteredPlugins\\Authentication\\{"+GUID+"}");

				// 删除插件所有注册信息
				rClsid.DeleteSubKeyTree("CLSID\\{"+GUID+"}");

				// 删除早期的插件信息
				rClsid.DeleteSubKeyTree("Com.OBLENIX.BasicAuthen", false);
			}
			catch(Exception e)
			{
				// As in registration, errors are only shown, not rethrown.
				System.Windows.Forms.MessageBox.Show(e.Message, "插件注销失败", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
			finally
			{
				rwms.Close();
				rClsid.Close();
			}
		}
		#endregion
	}
}
