#region 引用
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using WMS = Microsoft.WindowsMediaServices.Interop;
#endregion


namespace Com.OBLENIX
{
	/// <summary>
	/// The class id must equal the GUID field, because registration builds both registry paths from
	/// that string.
	/// </summary>
	[Guid("AB8CA4AB-B580-4d33-9929-1D45AF446111")]
	public class AuthenAssistant : WMS.IWMSBasicPlugin,WMS.IWMSEventAuthorizationPlugin
	{

		/// <summary>
		/// This is the braceless form of the class id. The registration code wraps it in braces
		/// when it forms key names.
		/// </summary>
		public static  readonly string GUID = "AB8CA4AB-B580-4d33-9929-1D45AF446111";
		
		#region IWMSBasicPlugin 成员 
		public AuthenAssistant()
		{
		}

		public void OnHeartbeat()
		{
		}
		
		public void DisablePlugin()
		{
		}
        
		public object GetCustomAdminInterface()
		{
			return null;
		}
		
		public void EnablePlugin(ref int plFlags, ref int plHeartbeatPeriod)
		{
			// A heartbeat period of zero is passed back to the server. plFlags is left as the
			// server supplied it.
			plHeartbeatPeriod=0;
		}

		public void ShutdownPlugin()
		{
		}

		public void InitializePlugin(WMS.IWMSContext pServerContext, WMS.WMSNamedValues pNamedValues, WMS.IWMSClassObject pClassFactory)
		{
		}

	
		#endregion

		#region IWMSEventAuthorizationPlugin 成员

		/// <summary>
		/// The array holds one event type, so the server asks this plugin to authorize only
		/// directory requests.
		/// </summary>
		public object GetAuthorizedEvents()
		{
			WMS.WMS_EVENT_TYPE[] types=new WMS.WMS_EVENT_TYPE[1];
			types[0]=WMS.WMS_EVENT_TYPE.WMS_EVENT_ON_DIRECTORY_REQUEST;
			return types;
		}

		public void AuthorizeEvent(ref WMS.WMS_EVENT pEvent, WMS.IWMSContext pUserCtx, WMS.IWMSContext pPresentationCtx, WMS.IWMSCommandContext pCommandCtx, WMS.IWMSEventAuthorizationCallback pCallback, object Context)
		{
			// Result 0 is reported with the caller's Context for every event received, so each
			// directory request is allowed.
			pCallback.OnAuthorizeEvent(0,Context);
		}

		#endregion

		#region 在这里添加以注册和注销该外挂插件

		
		/// <summary>
		/// This runs during COM registration. It adds the plugin under the server's
		/// event-authorization list in HKLM, then writes descriptive properties under the class's
		/// CLSID key.
		/// </summary>
		[ComRegisterFunction()]
		public static void RegisterFunction(Type t)
		{
			//注册插件
			Microsoft.Win32.RegistryKey registry=Microsoft.Win32.Registry.LocalMachine;
			Microsoft.Win32.RegistryKey RegistryClassRoot=Microsoft.Win32.Registry.ClassesRoot;
			try
			{
				// The variable is reassigned to the new subkey. The finally block therefore closes
				// that subkey rather than the hive root.
				registry = registry.CreateSubKey("SOFTWARE\\Microsoft\\Windows Media\\Server\\RegisteredPlugins\\Event Notification and Authorization\\{"+GUID+"}");
				registry.SetValue(null,"WMS 功能扩展插件－验证辅助插件");
				RegistryClassRoot = RegistryClassRoot.CreateSubKey("CLSID\\{"+GUID+"}\\Properties");
				RegistryClassRoot.SetValue("Name","WMS 功能扩展插件－验证辅助插件");
				RegistryClassRoot.SetValue("Author","示例作者 author@mail.example");
				RegistryClassRoot.SetValue("CopyRight","Copyright 2003-2006 . All rights reserved");
				RegistryClassRoot.SetValue("Description","本插件辅助“用户验证插件”实现对用户的身份验证，如果已启用了“用户验证插件”，则必须启用该插件！");
				RegistryClassRoot.SetValue("Subcategory","Authorize");

			}
			catch (Exception e1)
			{
				// Errors are shown in a dialog and not rethrown, so registration itself does not
				// fail.
				MessageBox.Show(e1.Message,"插件注册失败",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
			finally
			{
				registry.Close();
				RegistryClassRoot.Close();
			}
		}


		[ComUnregisterFunction()]
		public static void UnRegisterFunction(Type t)
		{
			Microsoft.Win32.RegistryKey registry=Microsoft.Win32.Registry.LocalMachine;
			Microsoft.Win32.RegistryKey RegistryClassRoot=Microsoft.Win32.Registry.ClassesRoot;
			try
			{
				// If this deletion throws, for example because the key is absent, the CLSID and
				// ProgID deletions after it are skipped.
				registry.DeleteSubKey("SOFTWARE\\Microsoft\\Windows Media\\Server\\RegisteredPlugins\\Event Notification and Authorization\\{"+GUID+"}");
				RegistryClassRoot.DeleteSubKeyTree("CLSID\\{"+GUID+"}");
				RegistryClassRoot.DeleteSubKeyTree("Com.OBLENIX.AuthenAssistant");

			}
			catch (Exception e1)
			{
				MessageBox.Show(e1.Message,"插件注销失败",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
			finally
			{
				// These variables still hold the root keys, since they are never reassigned here.
				registry.Close();
				RegistryClassRoot.Close();
			}

		}

		#endregion

	}
}
