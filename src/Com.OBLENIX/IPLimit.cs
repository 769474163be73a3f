/*
 * Implements a Windows Media Services event authorization plugin that admits or refuses clients of
 * a publishing point by their IP address. The server calls InitializePlugin to hand over its event
 * log, then EnablePlugin, which verifies the registration and loads the configuration, creating
 * the file logger on first load. OnHeartbeat repeats both steps at the configured interval. For
 * each describe request, AuthorizeEvent reads the session ID, client IP, publishing point and
 * media URL from the contexts, applies the trial and license checks, and lets IPControl judge the
 * IP against that point's IPLimit section, always answering through the callback. The static COM
 * register functions add and remove the registry keys under which the server finds the plugin.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.WindowsMediaServices.Interop;
using Microsoft.Win32;
using Com.OBLENIX.Config;

namespace Com.OBLENIX
{
    [GuidAttribute("AEF83E2E-0B5F-447E-9038-DEEB81B54CEB")]
	public class IPLimit: IWMSBasicPlugin, IWMSEventAuthorizationPlugin 
    {
        /// <summary>
        /// Must match the GuidAttribute above; both register functions build their registry paths
        /// from it.
        /// </summary>
        public static readonly string GUID = "AEF83E2E-0B5F-447E-9038-DEEB81B54CEB";
        private Logger log;
        private OBLENIXConfig config;
        private ConfigManager configManager;
        /// <summary>
        /// Set in InitializePlugin; it is the only error sink before log is created, and the
        /// fallback whenever log is null.
        /// </summary>
        private IWMSEventLog eventLog;
        /// <summary>
        /// Kept from InitializePlugin and passed to every LogEvent call and to the Logger.
        /// </summary>
        private WMSNamedValues namedValues;

        // 注册信息
        private bool isTrail = false;
        /// <summary>
        /// Set by updateRegister; when true, AuthorizeEvent requires the server IP to equal
        /// registerName.
        /// </summary>
        private bool isLicense = false;
        private string registerName = null;

        public IPLimit()
        {
            // Created once per instance, so it outlives disable and enable cycles, unlike config
            // and log.
            configManager = new ConfigManager();
        }

        public void InitializePlugin(IWMSContext serverContext, WMSNamedValues namedValues, IWMSClassObject classFactory)
        {
            this.namedValues = namedValues;

			System.Guid guid = typeof(IWMSEventLog).GUID;
			object tmpEventLog = null;
			serverContext.GetAndQueryIUnknownValue("WMS_SERVER_EVENT_LOG", 17, ref guid, ref tmpEventLog, 0);
			// The object returned by the server context is cast to IWMSEventLog and kept for the
			// plugin's lifetime.
			eventLog = (IWMSEventLog)tmpEventLog;

            eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_INFORMATION, 0, "IP限制插件成功初始化！");
        }

        public void ShutdownPlugin()
        {
        }
        #region WMS插件规范
        public void EnablePlugin(ref int lFlags, ref int lHeartbeatPeriod)
        {
            try
            {
                // Order matters: isTrail must be set by updateRegister, and updateConfig creates
                // log, so the trial warnings below can only be written after both calls.
                updateRegister();
                updateConfig();
                if (isTrail)
                {
                    log.Write("---------------------------------------------", LOG_LEVEL.WARNING);
                    log.Write("试用版本，如果您支持本软件，请注册！", LOG_LEVEL.WARNING);
                    log.Write("注册方法请查看帮助或登录：http://www.media-plugin.example", LOG_LEVEL.WARNING);
                    log.Write("---------------------------------------------", LOG_LEVEL.WARNING);
                }
                int updateInterval = config.WMSPlugin.Global.UpdateInterval;
                if (updateInterval > 0)
                {
                    log.Write("配置自动更新间隔：" + updateInterval + "秒", LOG_LEVEL.INFO);
                }
                else
                {
                    log.Write("配置自动更新已禁用", LOG_LEVEL.INFO);
                }
                // The period is in milliseconds: an interval of 30 seconds gives 30000, and
                // OnHeartbeat then reloads registration and config that often. A value of 0 or
                // less is only logged as disabled; the product is passed on unchanged.
                lHeartbeatPeriod = updateInterval * 1000;
                eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_INFORMATION, 0, "IP限制插件成功启用！");
            }
            catch (System.Exception err)
            {
                // If enabling fails before log exists, the server event log is the only place the
                // error is reported. Rethrowing tells the server that the plugin is not enabled.
                eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_ERROR, -1072884355, "插件启用错误：" + err.Message);
                throw;
            }
        }

        public void DisablePlugin()
        {
            // log is still null when enabling failed before creating it.
            if (log != null)
            {
                log.Write("插件被禁用", LOG_LEVEL.INFO);
                log.Close();
            }
            // Clearing log makes the next EnablePlugin build a new Logger, which is the only point
            // where a changed log path, level or roll size takes effect.
            config = null;
            log = null;
        }

        public Object GetCustomAdminInterface()
        {
            return null;
        }

        public void OnHeartbeat()
        {
            // Runs at the period set in EnablePlugin. Errors go to the server event log as
            // warnings and are not rethrown, so the heartbeat returns normally.
            try
            {
                log.Write("刷新配置文件", LOG_LEVEL.INFO);
                updateRegister();
                updateConfig();
            }
            catch (System.Exception err)
            {
                eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_WARNING, -1072884355, "插件错误：" + err.Message);
            }

        }
        #endregion

        #region 帮助方法
        private void updateConfig()
        {
            // Reloads the whole configuration on every call. config is replaced before the check
            // below, so a failed check still leaves the new object in config.
            config = configManager.LoadByRegister();
            if (config.WMSPlugin == null || config.WMSPlugin.Global == null || config.WMSPlugin.Global.Log == null)
            {
                throw new System.Exception("配置文件错误，全局配置不完整");
            }
            // The logger is built only while log is null, so later reloads change config but not
            // the log settings.
            if (log == null)
            {
                log = new Logger(
                    config.WMSPlugin.Global.Log.Path,
                    config.WMSPlugin.Global.Log.Enable,
                    "IPLimit.", null);
                log.RollSize = config.WMSPlugin.Global.Log.RollSize;
                // Level is cast straight to LOG_LEVEL, so the config stores the enum's numeric
                // value.
                log.LogLevel = (LOG_LEVEL)config.WMSPlugin.Global.Log.Level;
                log.WMSEventLog = eventLog;
                log.WMSNamedValues = namedValues;

                log.Write("插件已初始化并启用", LOG_LEVEL.INFO);
                log.Write("自动新日志触发值：" + log.RollSize + " Byte", LOG_LEVEL.INFO);
                log.Write("日志级别：" + log.LogLevel, LOG_LEVEL.INFO);
            }
        }
        private void updateRegister()
        {
            // A fresh RegisterManager is verified on each call, and its results are copied into
            // the three registration fields that AuthorizeEvent reads.
            RegisterManager reg = new RegisterManager();
            reg.VerifyRegister();
            isTrail = reg.TrailEdition;
            isLicense = reg.LicenseEdition;
            registerName = reg.RegisterName;
        }
        #endregion

        #region IWMSEventAuthorizationPlugin 成员
        public Object GetAuthorizedEvents()
        {
            // Only describe events are requested, so the decision is made when a client asks for
            // the media description.
            WMS_EVENT_TYPE[] retval = { WMS_EVENT_TYPE.WMS_EVENT_DESCRIBE };
            return retval;
        }

        public void AuthorizeEvent(
            ref WMS_EVENT pEvent,
            IWMSContext pUserCtx,
            IWMSContext pPresentationCtx,
            IWMSCommandContext pCommandCtx,
            IWMSEventAuthorizationCallback pCallback,
            Object Context)
        {
            int playerId = 0;
            // Starts as the deny code. Only a permitted IP sets 0 below, so any thrown exception
            // refuses the client.
            int eventResult = -2147024891; // 默认拒绝
            try
            {
                // 如果是试用版且超出用户数则拒绝请求
                IWMSServer server = new WMSServerClass();
                // Trial builds refuse every request once the server has more than 50 players; for
                // example, 51 connected players means denial whatever the IP.
                if (isTrail && server.Players.Count > 50)
                {
                    throw new System.Exception("超出试用版 50 用户限制！");
                }

                string clientIP = null;
                string publishPoint = null;
                // Each lookup below is wrapped so the rethrown message names the value that could
                // not be read. The inner message is kept for all of them except the media URL.
                WMSContextTool context = new WMSContextTool(pUserCtx, pPresentationCtx, pCommandCtx);

                // 获取播放器ID（会话ID）
                try
                {
                    playerId = context.GetPlayerId();
                    log.Write("会话ID：" + playerId, LOG_LEVEL.INFO);
                }
                catch (System.Exception err)
                {
                    throw new System.Exception("无法获取会话ID，" + err.Message);
                }

                // 获取客户端IP
                try
                {
                    clientIP = context.GetClientIP();
                    log.Write("[" + playerId + "] 客户端IP：" + clientIP, LOG_LEVEL.INFO);
                }
                catch (System.Exception err)
                {
                    throw new System.Exception("无法获取客户端IP，" + err.Message);
                }

                // 获取发布点
                try
                {
                    publishPoint = context.GetPublishPoint();
                    log.Write("[" + playerId + "] 发布点：" + publishPoint, LOG_LEVEL.INFO);
                }
                catch(System.Exception err)
                {
                    throw new System.Exception("无法获取发布点名称，" + err.Message);
                }

                // 获取媒体路径
                string mediaUrl;
                try
                {
                    // The media URL is only logged; it plays no part in the decision.
                    mediaUrl = context.GetMediaUrl();
                    log.Write("[" + playerId + "] 点播URL：" + mediaUrl, LOG_LEVEL.INFO);
                }
                catch (System.Exception)
                {
                    throw new System.Exception("无法获取点播URL");
                }

                // 如果是许可版则验证IP
                if (isLicense)
                {
                    // For license builds the server IP must match registerName exactly as a
                    // string, or the request is denied.
                    string serverIP = context.GetServerIP();
                    if (!serverIP.Equals(registerName))
                    {
                        throw new System.Exception("服务器IP不符合许可版注册");
                    }
                }

                // 如果是试用版则试用配置，否则使用默认配置

                // 获取发布点配置
                PublishPoint publishPointConfig = null;
                // Trial and full builds query with different mode arguments. A null result would
                // throw when IPLimit is read and so end in denial.
                if (isTrail)
                {
                    publishPointConfig = configManager.QueryPublishPointConfig(publishPoint, 2);
                }
                else
                {
                    publishPointConfig = configManager.QueryPublishPointConfig(publishPoint, 0);
                }

                // Only this publishing point's IPLimit section.
                Config.IPLimit ipLimitConfig = publishPointConfig.IPLimit;
                if (ipLimitConfig == null)
                {
                    throw new System.Exception("发布点配置错误，未包含<IPLimit>项");
                }

                // 初始化 IPControl 并进行 IP 控制
                IPControl ipControl = new IPControl(ipLimitConfig);
                // IPControl is built from this point's rules for this one request. Permit decides,
                // and Info explains the decision in the log line.
                if (ipControl.Permit(clientIP))
                { // 允许 用户访问
                    log.Write("[" + playerId + "] 允许连接，" + ipControl.Info, LOG_LEVEL.INFO);
                    eventResult = 0;
                }
                else
                { // 拒绝 用户访问
                    log.Write("[" + playerId + "] 拒绝连接，" + ipControl.Info, LOG_LEVEL.WARNING);
                    eventResult = -2147024891;
                }
            }
            catch (System.Exception err)
            {
                // Errors are logged only, to the server event log while log is null. eventResult
                // still holds the deny code, so a failure refuses the client.
                if (log != null)
                {
                    log.Write("发生错误：" + err.Message, LOG_LEVEL.ERROR);
                }
                else
                {
                    eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_ERROR, -1072884355, "插件错误：" + err.Message);
                }
            }
            finally
            {
                // Runs on every path, so the server gets exactly one answer per event: deny unless
                // the IP was permitted.
                pCallback.OnAuthorizeEvent(eventResult, Context);
            }
        }
        #endregion
		#region 公共函数
		/// <summary>
		/// Called during COM registration of the assembly. It lists the class among the server's
		/// event notification and authorization plugins and writes display properties under its
		/// CLSID.
		/// </summary>
		[ComRegisterFunction()]
		public static void RegisterFunction(Type t)
		{
			RegistryKey WMSKey = Registry.LocalMachine;
			RegistryKey CLSIDKey = Registry.ClassesRoot;

			try
			{
				WMSKey = WMSKey.CreateSubKey(@"SOFTWARE\Microsoft\Windows Media\Server\RegisteredPlugins\Event Notification and Authorization\{" + GUID + "}");
				WMSKey.SetValue(null, "WMS 功能扩展插件－IP限制插件");

				CLSIDKey = CLSIDKey.CreateSubKey(@"CLSID\{" + GUID + "}" + @"\Properties");
				CLSIDKey.SetValue("Name", "WMS 功能扩展插件－IP限制插件");
				CLSIDKey.SetValue("Author", "Plugin Author author@media-plugin.example");
				CLSIDKey.SetValue("CopyRight", "Copyright 2003-2006 . All rights reserved");
				CLSIDKey.SetValue("Description", "本插件限制特定IP地址或IP地址范围的访问，以及在指定IP地址或IP地址范围内单IP的最大并发连接数。");
				CLSIDKey.SetValue("Subcategory", "Authorize");

			}
			catch (System.Exception e)
			{
				// Registration errors are shown in a message box and not rethrown, so the method
				// returns normally.
				System.Windows.Forms.MessageBox.Show(e.Message, "插件注册失败", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
			finally
			{
				// Both variables were reassigned to the created subkeys, so these calls close
				// them; if creation failed, the variables still refer to the root keys.
				WMSKey.Close();
				CLSIDKey.Close();
			}
		}

		/// <summary>
		/// Reverses RegisterFunction by deleting the plugin's server key and its whole CLSID tree.
		/// </summary>
		[ComUnregisterFunction()]
		public static void UnRegisterFunction(Type t)
		{
			RegistryKey WMSKey = Registry.LocalMachine;
			RegistryKey CLSIDKey = Registry.ClassesRoot;
			try
			{
				WMSKey.DeleteSubKey(@"SOFTWARE\Microsoft\Windows Media\Server\RegisteredPlugins\Event Notification and Authorization\{" + GUID + "}");

				CLSIDKey.DeleteSubKeyTree(@"CLSID\{" + GUID + "}");

                // Removes the ProgID key in addition to the CLSID tree, if it is there. The other
                // deletes fail if their key is already missing, and the message box then reports
                // the failure.
                CLSIDKey.DeleteSubKeyTree(@"Com.OBLENIX.IPLimit", false);
			}
			catch (System.Exception e)
			{
                System.Windows.Forms.MessageBox.Show(e.Message, "插件注销失败", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
			}
			finally
			{
				WMSKey.Close();
				CLSIDKey.Close();
			}
		}
		#endregion
	}
}
