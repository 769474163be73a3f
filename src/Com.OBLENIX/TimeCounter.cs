/*
 * Times media playback for each connected user as a Windows Media Services event-notification
 * plugin. The two static functions add or remove the registry entries the server and COM use to
 * find the plugin. The server calls InitializePlugin first, which fetches the event log.
 * EnablePlugin then loads configuration, builds the Logger and prepares OnlineUserManager, and
 * OnEvent handles play, pause and stop events against that user list. DisablePlugin tears the list
 * and Logger down, leaving log null, and each error path uses the server event log whenever log is
 * null.
 */
namespace Com.OBLENIX {
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using Microsoft.WindowsMediaServices.Interop;
    using Com.OBLENIX.Config;

    [Guid("AFA59B1A-8959-4348-9BF3-9F282CDD35D0")]
    public class TimeCounter : IWMSBasicPlugin, IWMSEventNotificationPlugin {
        /// <summary>
        /// Must match the Guid attribute above, because both registration functions build their
        /// CLSID and plugin registry paths from this string.
        /// </summary>
        public static readonly string GUID = "AFA59B1A-8959-4348-9BF3-9F282CDD35D0";

        /// <summary>
        /// Null until EnablePlugin succeeds and again after DisablePlugin; DisablePlugin and
        /// OnEvent check for null before using it.
        /// </summary>
        private Logger log;
        private IWMSEventLog eventLog;
        private WMSNamedValues namedValues;

        [ComRegisterFunction]
        public static void RegisterFunction(Type t){
            // Both variables start as root keys and are replaced by the created subkeys, so the
            // finally block closes whichever key each holds when an error occurs.
            RegistryKey rkWMS = Registry.LocalMachine,
                rkClass = Registry.ClassesRoot;
            try {
                // 向系统注册表注册 WMS事件通知和授权插件
                rkWMS = rkWMS.CreateSubKey(@"SOFTWARE\Microsoft\Windows Media\Server\RegisteredPlugins\Event Notification and Authorization\{" + GUID + "}");
                rkWMS.SetValue(null, "WMS 功能扩展插件－播放计时插件");

                // 向系统注册表中的本CLSID下添加“插件属性”子项
                rkClass = rkClass.CreateSubKey(@"CLSID\{" + GUID + @"}\Properties");
                // 设置本插件的属性信息
                rkClass.SetValue("Name", "WMS 功能扩展插件－播放计时插件");
                rkClass.SetValue("Author", "王明 plugin.author@example.com");
                rkClass.SetValue("CopyRight", "Copyright 2003-2006 . All rights reserved");
                rkClass.SetValue("Description", "本插件辅助“用户验证插件”和“授权代理插件”实现播放计时功能。插件通过监听客户端播放器的“播放”、“暂停”和“停止”事件，对播放过程进行精确计时，并可在播放器结束播放时将播放时间提交给Web程序。");
            } catch(Exception ex) {
                MessageBox.Show(ex.Message, "插件注册失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                rkWMS.Close();
                rkClass.Close();
            }
        }

        [ComUnregisterFunction]
        public static void UnRegisterFunction(Type t){
            RegistryKey rkWMS = Registry.LocalMachine,
                rkClass = Registry.ClassesRoot;
            try {
                // 从注册表中删除本插件对 WMS服务器注册表的注册信息
                rkWMS.DeleteSubKey(@"SOFTWARE\Microsoft\Windows Media\Server\RegisteredPlugins\Event Notification and Authorization\{" + GUID + "}");
                // 从注册表中删除本插件对 CLSID的注册
                rkClass.DeleteSubKeyTree(@"CLSID\{" + GUID + "}");
                // 从注册表中删除本插件对 ProgID的注册
                rkClass.DeleteSubKeyTree("Com.OBLENIX.TimeCounter", false);
            } catch(Exception ex) {
                MessageBox.Show(ex.Message, "插件注销失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                rkWMS.Close();
                rkClass.Close();
            }
        }

        #region IWMSBasicPlugin 成员
        public TimeCounter() {}

        /// <summary>
        /// Must run before EnablePlugin, whose error handler writes to the event log stored here.
        /// </summary>
        public void InitializePlugin(IWMSContext serverContext, WMSNamedValues namedValues, IWMSClassObject classFactory) {
            this.namedValues = namedValues;
            // 获取对服务器事件日志的访问
            Guid guid = typeof(IWMSEventLog).GUID;
            object pEventLog = null;
            // Asks the server context for the named event-log value by IWMSEventLog's interface
            // GUID; the object comes back through the ref parameter and is cast below.
            serverContext.GetAndQueryIUnknownValue("WMS_SERVER_EVENT_LOG",
                17,
                ref guid,
                ref pEventLog,
                0);
            this.eventLog = (IWMSEventLog)pEventLog;

            // 向事件日志中写条信息
            this.eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_INFORMATION, 0, "播放计时插件成功初始化！");
        }

        public void ShutdownPlugin() {
            
        }

        public void EnablePlugin(ref int lFlags, ref int lHeartbeatPeriod) {
            try {
                //加载配置文件
                OBLENIXConfig config = new ConfigManager().LoadByRegister();
                // Checked link by link so that a missing section gives a readable configuration
                // error instead of a NullReferenceException on the lines that follow.
                if(null == config.WMSPlugin || null == config.WMSPlugin.Global
                    || null == config.WMSPlugin.Global.Log) {
                    throw new Exception("配置文件错误，全局配置不完整");
                }
                // 创建日志记录器
                this.log = new Logger(
                    config.WMSPlugin.Global.Log.Path
                    , config.WMSPlugin.Global.Log.Enable
                    , "TimeCounter."
                    , null
                );
                this.log.RollSize = config.WMSPlugin.Global.Log.RollSize;
                // The configured level is stored as a number and cast straight to LOG_LEVEL, so
                // config values must match that enum's values.
                this.log.LogLevel = (LOG_LEVEL)config.WMSPlugin.Global.Log.Level;
                this.log.WMSEventLog = this.eventLog;
                this.log.WMSNamedValues = this.namedValues;
                this.log.Write("插件已初始化并启用", LOG_LEVEL.INFO);
                this.log.Write("自动新日志触发值：" + this.log.RollSize + " Byte", LOG_LEVEL.INFO);
                this.log.Write("日志级别：" + this.log.LogLevel, LOG_LEVEL.INFO);

                // 创建在线用户列表
                this.log.Write("初始化在线用户列表", LOG_LEVEL.INFO);
                // Must run before any event is handled, because OnEvent looks up every user in
                // this list.
                OnlineUserManager.Init();

                // Returns a zero heartbeat period to the server through the ref parameter;
                // OnHeartbeat does nothing in any case.
                lHeartbeatPeriod = 0; // 设置心跳时间
                this.eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_INFORMATION, 0, "播放计时插件成功启用！");
            } catch(Exception e) {
                // Errors go to the server event log because the Logger may not have been created
                // when the failure happened. Rethrowing tells the server that the plugin is not
                // enabled.
                this.eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_ERROR, -1072884355, "插件启用错误：" + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Destroys the user list before closing the Logger so the cleanup message can still be
        /// written. Nulling log afterwards sends any later OnEvent errors to the server event log.
        /// </summary>
        public void DisablePlugin() {
            // 启用在创建日志之前失败时，在线用户列表也未初始化
            if(null == this.log) {
                return;
            }
            // 销毁在线用户列表
            this.log.Write("清理在线用户列表", LOG_LEVEL.INFO);
            OnlineUserManager.Destroy();
            // 释放日志
            this.log.Write("插件被禁用", LOG_LEVEL.INFO);
            this.log.Close();
            this.log = null;
        }

        public object GetCustomAdminInterface() {
            return null;
        }
        #endregion

        #region IWMSPlugin 成员

        public void OnHeartbeat() {

        }

        #endregion

        #region IWMSEventNotificationPlugin 成员

        /// <summary>
        /// The server sends only these three event types, and the switch in OnEvent has one case
        /// for each.
        /// </summary>
        public object GetHandledEvents() {
            WMS_EVENT_TYPE[] Result = {
                                          WMS_EVENT_TYPE.WMS_EVENT_PLAY,
                                          WMS_EVENT_TYPE.WMS_EVENT_PAUSE,
                                          WMS_EVENT_TYPE.WMS_EVENT_STOP
                                      };
            return Result;
        }

        /// <summary>
        /// Identifies the session by WMS_USER_ID and ignores users absent from OnlineUserManager.
        /// Every exception is caught here, so no error reaches the server from event handling.
        /// </summary>
        public void OnEvent(ref WMS_EVENT pEvent, IWMSContext pUserCtx, IWMSContext pPresentationCtx, IWMSCommandContext pCommandCtx) {
            Int32 userID = 0;
            try {
                //获取用户ID
                try {
                    // Rewrapped so that the logged message says the ID lookup was the step that
                    // failed.
                    pUserCtx.GetLongValue("WMS_USER_ID", 8, out userID, 0);
                } catch(Exception e) {
                    throw new Exception("无法获取会话ID，" + e.Message);
                }

                //从在线用户列表中查询用户
                OnlineUser user = OnlineUserManager.FindUser(userID);
                //若存在才进行计时
                if(null != user) {
                    // PLAY only calls UpdateStartTime. PAUSE and STOP call CountPlayTime before
                    // PlayTime is logged, so each message shows the value after that call.
                    switch(pEvent.Type) {
                        case WMS_EVENT_TYPE.WMS_EVENT_PLAY:
                            //记起始时间
                            user.UpdateStartTime();
                            this.log.Write("[" + userID + "] 开始播放", LOG_LEVEL.INFO);
                            break;
                        case WMS_EVENT_TYPE.WMS_EVENT_PAUSE:
                            // 累计播放时间
                            user.CountPlayTime();
                            this.log.Write("[" + userID + "] 暂停播放，累计播放：" + user.PlayTime + "秒", LOG_LEVEL.INFO);
                            break;
                        // The user is removed from the list but still held in the local variable,
                        // so its final time can be logged and submitted afterwards.
                        case WMS_EVENT_TYPE.WMS_EVENT_STOP:
                            // 累计播放时间
                            user.CountPlayTime();
                            // 终止内部计时器
                            user.AbortInnerCheck();
                            // 终止外部计时器
                            user.AbortOuterCheck();
                            // 从在线用户列表中删除
                            OnlineUserManager.Remove(userID);
                            this.log.Write("[" + userID + "] 停止播放，总计播放：" + user.PlayTime + "秒", LOG_LEVEL.INFO);
                            // timerLog is assigned before SubmitPlayTime so that the user object
                            // holds this plugin's Logger when submission runs.
                            if(user.MustSubmit) {
                                // 由复制体来完成后续工作
                                user.timerLog = this.log;
                                user.SubmitPlayTime();
                            }
                            break;
                    }
                }
            } catch(Exception e) {
                // log is null when the plugin is not enabled or has been disabled, so the message
                // goes to the server event log instead.
                if(null != this.log) {
                    this.log.Write("发生错误：" + e.Message, LOG_LEVEL.ERROR);
                } else {
                    this.eventLog.LogEvent(namedValues, WMS_EVENT_LOG_LEVEL.WMS_EVENT_LOG_LEVEL_ERROR, -1072884355, "插件错误：" + e.Message);
                }
            }
        }
        #endregion
    }
}
