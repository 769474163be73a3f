// Stand-in for the Windows Media Services interop assembly, which cannot be had here: the plug-in
// interfaces, callbacks, contexts, enums and server objects that the plug-ins call, and no more.
// The server itself (Server.cs) is a plain stand-in so that the plug-ins' own code runs.
using System;
using System.Collections;

namespace Microsoft.WindowsMediaServices.Interop
{
	public enum WMS_EVENT_TYPE
	{
		WMS_EVENT_PLAY = 1,
		WMS_EVENT_PAUSE = 2,
		WMS_EVENT_STOP = 3,
		WMS_EVENT_REPORT = 4,
		WMS_EVENT_ON_DIRECTORY_REQUEST = 5,
		WMS_EVENT_DESCRIBE = 6,
		// The request stage that AntiDownload and AuthorAgent ask for as (WMS_EVENT_TYPE)7.
		WMS_EVENT_OPEN = 7
	}

	public enum WMS_EVENT_LOG_LEVEL
	{
		WMS_EVENT_LOG_LEVEL_ERROR = 1,
		WMS_EVENT_LOG_LEVEL_WARNING = 2,
		WMS_EVENT_LOG_LEVEL_INFORMATION = 4
	}

	public enum WMS_AUTHENTICATION_RESULT
	{
		WMS_AUTHENTICATION_SUCCESS = 0,
		WMS_AUTHENTICATION_DENIED = 1
	}

	public enum WMS_SERVER_STATUS
	{
		WMS_SERVER_RUNNING = 1,
		WMS_SERVER_ERROR = 2,
		WMS_SERVER_ERROR_CRITICAL = 4
	}

	public enum WMS_PUBLISHING_POINT_STATUS
	{
		WMS_PUBLISHING_POINT_RUNNING = 1,
		WMS_PUBLISHING_POINT_ERROR = 2,
		WMS_PUBLISHING_POINT_ERROR_CRITICAL = 4
	}

	public enum WMS_PUBLISHING_POINT_TYPE
	{
		WMS_PUBLISHING_POINT_TYPE_ON_DEMAND = 1,
		WMS_PUBLISHING_POINT_TYPE_BROADCAST = 2,
		WMS_PUBLISHING_POINT_TYPE_CACHE_PROXY_ON_DEMAND = 3,
		WMS_PUBLISHING_POINT_TYPE_CACHE_PROXY_BROADCAST = 4
	}

	public struct WMS_EVENT
	{
		public WMS_EVENT_TYPE Type;
	}

	/// <summary>Custom properties handed to InitializePlugin; the plug-ins only pass it on.</summary>
	public class WMSNamedValues
	{
	}

	public interface IWMSClassObject
	{
	}

	public interface IWMSContext
	{
		void GetStringValue(string name, int hint, out string value, int options);
		void GetValue(string name, int hint, out object value, int options);
		void GetLongValue(string name, int hint, out int value, int options);
		void GetAndQueryIUnknownValue(string name, int hint, ref Guid iid, ref object value, int options);
	}

	public interface IWMSCommandContext
	{
		void GetCommandRequest(out IWMSContext request);
		void GetCommandResponse(out IWMSContext response);
	}

	public interface IWMSHeaderLine
	{
		void GetValue(out string value);
	}

	public interface IWMSEventLog
	{
		void LogEvent(WMSNamedValues namedValues, WMS_EVENT_LOG_LEVEL level, int errorCode, string message);
	}

	public interface IWMSEventAuthorizationCallback
	{
		void OnAuthorizeEvent(int hr, object context);
	}

	public interface IWMSAuthenticationCallback
	{
		void OnAuthenticateComplete(WMS_AUTHENTICATION_RESULT result, object responseBlob, object context);
	}

	public interface IWMSBasicPlugin
	{
		void InitializePlugin(IWMSContext serverContext, WMSNamedValues namedValues, IWMSClassObject classFactory);
		void ShutdownPlugin();
		void EnablePlugin(ref int flags, ref int heartbeatPeriod);
		void DisablePlugin();
		object GetCustomAdminInterface();
		void OnHeartbeat();
	}

	public interface IWMSEventAuthorizationPlugin
	{
		object GetAuthorizedEvents();
		void AuthorizeEvent(ref WMS_EVENT pEvent, IWMSContext pUserCtx, IWMSContext pPresentationCtx, IWMSCommandContext pCommandCtx, IWMSEventAuthorizationCallback pCallback, object context);
	}

	public interface IWMSEventNotificationPlugin
	{
		object GetHandledEvents();
		void OnEvent(ref WMS_EVENT pEvent, IWMSContext pUserCtx, IWMSContext pPresentationCtx, IWMSCommandContext pCommandCtx);
	}

	public interface IWMSAuthenticationPlugin
	{
		IWMSAuthenticationContext CreateAuthenticationContext();
		int GetFlags();
		string GetPackageName();
		string GetProtocolName();
	}

	public interface IWMSAuthenticationContext
	{
		void Authenticate(object responseBlob, IWMSContext pUserCtx, IWMSContext pPresentationCtx, IWMSCommandContext pCommandCtx, IWMSAuthenticationCallback pCallback, object context);
		IWMSAuthenticationPlugin GetAuthenticationPlugin();
		string GetImpersonationAccountName();
		int GetImpersonationToken();
		string GetLogicalUserID();
	}

	public interface IWMSPlayer
	{
		int ID { get; }
		string NetworkAddress { get; }
	}

	public interface IWMSPlayers : IEnumerable
	{
		int Count { get; }
		IWMSPlayer this[object index] { get; }
		void Refresh();
		void Remove(object index);
	}

	public interface IWMSCurrentCounters
	{
		int ConnectedPlayers { get; }
		int PlayerAllocatedBandwidth { get; }
	}

	public interface IWMSPublishingPoint
	{
		string Name { get; }
		string Path { get; }
		WMS_PUBLISHING_POINT_TYPE Type { get; }
		WMS_PUBLISHING_POINT_STATUS Status { get; }
		IWMSCurrentCounters CurrentCounters { get; }
	}

	public interface IWMSPublishingPoints
	{
		int Count { get; }
		IWMSPublishingPoint this[object index] { get; }
	}

	public interface IWMSAvailableIPAddresses
	{
		int Count { get; }
		string this[object index] { get; }
	}

	public interface IWMSServer
	{
		IWMSPlayers Players { get; }
		IWMSPublishingPoints PublishingPoints { get; }
		IWMSCurrentCounters CurrentCounters { get; }
		string Name { get; }
		DateTime StartTime { get; }
		WMS_SERVER_STATUS Status { get; }
		string Version { get; }
		int CPUUtilization { get; }
		IWMSAvailableIPAddresses AvailableIPAddresses { get; }
	}
}
