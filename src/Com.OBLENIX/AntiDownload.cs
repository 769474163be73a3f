using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

using Microsoft.Win32;
using Microsoft.WindowsMediaServices.Interop;

namespace Com.OBLENIX
{
	/// <summary>
	/// 防下载插件
	/// </summary>
	[GuidAttribute("A4E4F4EE-3C2B-41eb-BB88-7E87845714DA")]
	public class AntiDownload : IWMSBasicPlugin,IWMSEventAuthorizationPlugin
	{
        //plugin what guid
        public static readonly string GUID = "A4E4F4EE-3C2B-41eb-BB88-7E87845714DA";

        /// <summary>
        /// This starts as trial and unlicensed, so an instance that was never enabled applies the
        /// player limit.
        /// </summary>
        private bool isTrail = true;
        private bool isLicense = false;

        private string registerName;

        /// <summary>
        /// 构造函数
        /// </summary>
        public AntiDownload()
		{
        }

        /// <summary>
        /// The OnHeartbeat method is initiated at regular intervals that are set 
        /// by the plug-in in the EnablePlugin method. If the plug-in's heartbeat 
        /// period is set to 0, this method is never called.
        /// </summary>
        public void OnHeartbeat()
        {
        }

        /// <summary>
        /// The DisablePlugin method is called when the plug-in is disabled through the administrative 
        /// interface or APIs. This method allows for an enabled plug-in to be disabled without server 
        /// restart.
        /// </summary>
        public void DisablePlugin()
        {
        }

        /// <summary>
        /// The GetCustomAdminInterface method is called when the Windows Media Administrator requires 
        /// information about the custom administrative interface provided with the plug-in.
        /// </summary>
        /// <returns>
        /// Currently not used.
        /// </returns>
        public object  GetCustomAdminInterface()
        {
            // No custom administrative interface is offered.
            return null;
        }

        /// <summary>
        /// The EnablePlugin method is called to start the plug-in during server startup or enabling 
        /// the plug-in through the administrative user interface or APIs
        /// </summary>
        /// <param name="plFlags">
        /// A pointer to a long that receives the notification flags for the plug-in. 
        /// How these flags are set by the plug-in is unique to each interface. The flags may 
        /// affect whether:
        /// 1. The plug-in starts at server startup
        /// 2. The OnHeartbeat method is called in the listed interfaces
        /// </param>
        /// <param name="plHeartbeatPeriod">
        /// A pointer to a long that receives the interval, in seconds, at which the OnHeartbeat method 
        /// is called. Not all interfaces use this value to control the heartbeat period. If this value 
        /// is set to 0, the OnHeartbeat method is not called. This value does not affect whether a 
        /// plug-in has the OnHeartbeat method called at server startup.
        /// </param>
        public void EnablePlugin(
            ref int plFlags,
            ref int plHeartbeatPeriod)
		{
            // The edition flags and registered name are read once here, each time the plug-in is
            // enabled. AuthorizeEvent uses these cached values rather than checking again per
            // event.
            RegisterManager rm = new RegisterManager();
            rm.VerifyRegister();
            isTrail = rm.TrailEdition;
            isLicense = rm.LicenseEdition;
            registerName = rm.RegisterName;
            // A period of 0 turns off OnHeartbeat, which has an empty body.
            plHeartbeatPeriod = 0;
        }

        /// <summary>
        /// The ShutdownPlugin method is called when the server is closed
        /// </summary>
        public void ShutdownPlugin()
        {
        }

        /// <summary>
        /// The InitializePlugin method is called when a new instance of the plug-in is created.
        /// </summary>
        /// <param name="pServerContext">
        /// A pointer to the IWMSContext interface representing the server context for the plug-in.
        /// </param>
        /// <param name="pNamedValues">
        /// A pointer to the IWMSNamedValues interface representing the collection of custom properties for 
        /// the plug-in. This value is set in the administrative interface or APIs.</param>
        /// <param name="pClassFactory">
        /// The IWMSClassObject object for the plug-in.
        /// </param>
        public void InitializePlugin(
            IWMSContext pServerContext,
            WMSNamedValues pNamedValues,
            IWMSClassObject pClassFactory)
        {
        }

        /// <summary>
        /// The GetAutherizedEvents method is called provide a collection of event notifications that the 
        /// IWMSEventAuthorizationPlugin::AuthorizeEvent method authorizes.
        /// </summary>
        /// <returns>
        /// An WMS_EVENT_TYPE array member that names an event for which the AuthorizeEvent method is called.
        /// </returns>
        public object GetAuthorizedEvents()
        {
            WMS_EVENT_TYPE[] eventHandlers;
            // The plug-in asks for authorization of this single event type, so AuthorizeEvent is
            // called only for it.
            eventHandlers = new WMS_EVENT_TYPE[1] {(WMS_EVENT_TYPE)7};
            return (eventHandlers);
        }

        /// <summary>
        /// The AuthorizeEvent method is called for events that are authorized.
        /// </summary>
        /// <param name="pEvent">
        /// An WMS_EVENT structure that contains event information, including the event type and 
        /// all data specific to the event.
        /// </param>
        /// <param name="pUserCtx">
        /// Pointer to an IWMSContext interface that represents connection context that is 
        /// connected to the the user that is causing the event to be fired or be stopped from 
        /// firing. If no user context exists (for example, in the case of the EVENT_ENCODER_START 
        /// event), the server provides NULL.
        /// </param>
        /// <param name="pPresentationCtx">
        /// Pointer to an IWMSContext interface that represents the Windows Media presentation 
        /// context of the event that is causing the event for firing to be authorized. If no 
        /// presentation context exists (for example, in the case of the EVENT_ENCODER_START 
        /// event), the server provides NULL, except in the case of 
        /// WMS_EVENT_TYPE_RENDERINPUTCONFIG,	when Presentation context is always available.
        /// </param>
        /// <param name="pCommandCtx">
        /// Pointer to an IWMSCommandContext interface that is used by the Windows Media server 
        /// object model for object management. This argument is provided to handle authorization 
        /// decisions that are based on client-to-server command flow, and during session-based 
        /// event notification initiated by IWMSServer::CreateSessionEvent. The pCommandCtx 
        /// parameter is provided when the connected user context is connected to the server.
        /// </param>
        /// <param name="pCallback">
        /// Pointer to an IWMSEventAuthorizationCallback interface that the plug-in implements for 
        /// authorization callback notification to the server. The AuthorizeEvent method returns 
        /// WMS_S_NEED_MORE_INFO to provide the server with notice that pCallback::OnAuthorizeEvent 
        /// will be called asynchronously after authorization notification.
        /// </param>
        /// <param name="Context">
        /// Pointer to a VARIANT value that is used internally by the server. The NULL value 
        /// returned in the asynchronous OnAuthorizeEvent callback, which uses the Context parameter 
        /// as the first parameter.
        /// </param>
        public void AuthorizeEvent(
            ref WMS_EVENT pEvent, 
            IWMSContext pUserCtx, 
            IWMSContext pPresentationCtx,
            IWMSCommandContext pCommandCtx, 
            IWMSEventAuthorizationCallback pCallback, 
            object Context)
		{
           // The result starts as the refusal code and becomes 0 only when every check passes, so
           // any exception or failed check leaves the event refused.
           int result = -2147024891;
            try
            {
                // A trial copy refuses the event once more than fifty players are connected. At
                // exactly fifty it still proceeds to the other checks.
                if (isTrail)
                {
                    // A new server object is created on each call to read the current player
                    // count.
                    WMSServer wmsServer = new WMSServerClass();
                    if (wmsServer.Players.Count > 50) 
                        throw new Exception();
                }
                WMSContextTool wmsContextTool = new WMSContextTool(pUserCtx,pPresentationCtx,pCommandCtx);
                // A licensed copy accepts the event only when the server IP equals the registered
                // name exactly, by an ordinal, case-sensitive comparison.
                if (isLicense)
                {
                    string ip = wmsContextTool.GetServerIP();
                    if (!ip.Equals(registerName))
                        throw new Exception();
                }              
                // The checker decides whether the connecting player is accepted. Only a true
                // result turns the outcome into success.
                AntiDownloadChecker checker = new AntiDownloadChecker(wmsContextTool);
                if (checker.Check())
                    result = 0;
            }
            catch(Exception)
            {
            }
            finally
            {
                // The callback runs in finally so the server always gets an answer, even when a
                // check throws. Without it the event would never complete.
                pCallback.OnAuthorizeEvent(result,Context);
            }
        }

        /// <summary>
        /// 注册函数
        /// </summary>
        /// <param name="t"></param>
		[ComRegisterFunction]
		public static void RegisterFunction(Type t)
		{
			// Both roots are held up front so finally can close them even if key creation throws
			// partway through.
			RegistryKey pRKL = Registry.LocalMachine;
			RegistryKey pRKCR = Registry.ClassesRoot;

			try
			{
				// The server lists event notification and authorization plug-ins under this key,
				// which is named after the class GUID.
				pRKL = pRKL.CreateSubKey(@"SOFTWARE\Microsoft\Windows Media\Server\RegisteredPlugins\Event Notification and Authorization\{" + GUID + @"}");
				pRKL.SetValue(null, "WMS 功能扩展插件－防下载插件");			
				// The properties go under the CLSID of the same GUID so the server can show the
				// name, description and subcategory.
				pRKCR = pRKCR.CreateSubKey(@"CLSID\{" + GUID + @"}\Properties");
				pRKCR.SetValue("Name", "WMS 功能扩展插件－防下载插件");
				pRKCR.SetValue("Author", "示例作者 author@mail.example");
				pRKCR.SetValue("CopyRight", "Copyright 2003-2006 . All rights reserved");
				pRKCR.SetValue("Description", "本插件可防止非 Windows Media Player 9.0 以上的播放器或流媒体下载软件连接到服务器进行媒体资源的点播或下载！");
				// This marks the plug-in as an authorization plug-in rather than a notification
				// one.
				pRKCR.SetValue("Subcategory", "Authorize");
			}
			catch(Exception e)
			{
				// A registration failure is only shown in a message box and not rethrown, so COM
				// registration still reports success.
				MessageBox.Show(e.Message,"插件注册失败",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
			finally
			{
				// After a successful CreateSubKey these variables hold the subkeys, so finally
				// closes whichever key was last assigned.
				pRKL.Close();
				pRKCR.Close();
			}
		}

        /// <summary>
        /// 注销函数
        /// </summary>
        /// <param name="t"></param>
		[ComUnregisterFunction]
		public static void UnRegisterFunction(Type t)
		{
			// Only the root keys are used here, so finally closes the roots themselves.
			RegistryKey pRKL = Registry.LocalMachine;
			RegistryKey pRKCR = Registry.ClassesRoot;

			try
			{
				// DeleteSubKey throws if the key is missing. The keys after it are then left in
				// place, and the error is only shown.
				pRKL.DeleteSubKey(@"SOFTWARE\Microsoft\Windows Media\Server\RegisteredPlugins\Event Notification and Authorization\{" + GUID + @"}");
				pRKCR.DeleteSubKeyTree (@"CLSID\{" + GUID + @"}");
				// This also removes the ProgID key that COM registration creates from the class
				// name.
				pRKCR.DeleteSubKeyTree ("Com.OBLENIX.AntiDownload");
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message,"插件注销失败",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
			finally
			{
				pRKL.Close();
				pRKCR.Close();
			}
		}

	}

}
