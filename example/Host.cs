// Example host: does the server's part and no more. It installs the plug-ins as regasm and an
// installer would, loads the named ones from the registry, and turns each command read from
// standard input into the calls the server makes (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.WindowsMediaServices.Interop;

namespace Com.OBLENIX.Example
{
	/// <summary>
	/// Runs the plug-ins in one process and acts as the media server would. `enabled` keeps them in
	/// load order, which is the order Connect and Notify ask them in. `pointPaths` maps publishing
	/// point names to folders, and `requests` holds each connected player's contexts until the
	/// player is denied or stops.
	/// </summary>
	public class Host
	{
		/// <summary>
		/// Load accepts a plug-in only if its GUID is the name of a subkey under one of this key's
		/// category subkeys.
		/// </summary>
		private const string PLUGINS_KEY = @"SOFTWARE\Microsoft\Windows Media\Server\RegisteredPlugins";
		/// <summary>
		/// pluginTypes scans this assembly, the one holding BasicAuthen, for plug-in classes.
		/// </summary>
		private static readonly Assembly plugins = typeof(Com.OBLENIX.BasicAuthen).Assembly;

		/// <summary>
		/// The key is the name given on the command line, and it is the name printed in "denied by"
		/// and "handled by" answers.
		/// </summary>
		private readonly List<KeyValuePair<string, IWMSBasicPlugin>> enabled = new List<KeyValuePair<string, IWMSBasicPlugin>>();
		private readonly List<Timer> heartbeats = new List<Timer>();
		/// <summary>
		/// Names are matched case-insensitively, so "point VOD D:\media" also serves URLs whose
		/// first path segment is "vod".
		/// </summary>
		private readonly Dictionary<string, string> pointPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// An entry is added by Connect and removed on denial or on a stop event. A second connect
		/// with the same id replaces the entry.
		/// </summary>
		private readonly Dictionary<int, Request> requests = new Dictionary<int, Request>();

		/// <summary>The contexts of one player's request.</summary>
		public class Request
		{
			public readonly WMSContext User = new WMSContext();
			public readonly WMSContext Presentation = new WMSContext();
			public readonly WMSCommandContext Command = new WMSCommandContext();
		}

		/// <summary>The server's side of the callbacks: keeps the last answer.</summary>
		private class Callback : IWMSEventAuthorizationCallback, IWMSAuthenticationCallback
		{
			/// <summary>
			/// Set to -1 before each plug-in call. A plug-in that has not called back by the time
			/// its call returns leaves -1, which the authorization check treats as a refusal.
			/// </summary>
			public int Result;

			/// <summary>
			/// Connect treats an hr of 0 as allowed and anything else as refused.
			/// </summary>
			public void OnAuthorizeEvent(int hr, object context) { Result = hr; }
			public void OnAuthenticateComplete(WMS_AUTHENTICATION_RESULT result, object responseBlob, object context) { Result = (int)result; }
		}

		/// <summary>
		/// Exits with code 2 on a usage error. Otherwise it installs, loads every named plug-in,
		/// runs commands until standard input ends, then shuts down and uninstalls. A name that
		/// Load rejects throws out of Main before any command runs.
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: Host.exe CONFIG_FILE PLUGIN [PLUGIN ...] < COMMANDS");
				return 2;
			}
			// Must come before any Load, because Load reads the ProgID keys written here.
			Install(args[0]);
			Host host = new Host();
			foreach (string name in args.Skip(1))
			{
				host.Load(name);
			}
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string answer = host.Execute(line);
				if (answer != null)
				{
					Console.WriteLine(answer);
				}
			}
			// Plug-ins are disabled and shut down before their classes are unregistered.
			host.Close();
			Uninstall();
			return 0;
		}

		private static IEnumerable<Type> pluginTypes()
		{
			// Yields every type in the plug-in assembly that is assignable to IWMSBasicPlugin, in
			// the order reflection returns them.
			return plugins.GetTypes().Where(t => typeof(IWMSBasicPlugin).IsAssignableFrom(t));
		}

		private static void callMarked(Type type, Type attribute)
		{
			// Invokes the first public static method carrying the attribute, passing the Type, as
			// regasm passes it to a registration function. First throws if no method carries the
			// attribute.
			type.GetMethods(BindingFlags.Public | BindingFlags.Static)
				.First(m => m.IsDefined(attribute, false)).Invoke(null, new object[] { type });
		}

		/// <summary>The installer's and regasm's part, then each class's registration function.</summary>
		public static void Install(string configFile)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OBLENIX\"))
			{
				// The full path is stored, so a relative argument names the same file whatever the
				// reader's working directory.
				key.SetValue("ConfigFile", Path.GetFullPath(configFile));
			}
			foreach (Type type in pluginTypes())
			{
				using (RegistryKey progId = Registry.ClassesRoot.CreateSubKey(type.FullName + @"\CLSID"))
				{
					// The "B" format wraps the GUID in braces, and the result is upper-cased. Load
					// parses this value back with new Guid.
					progId.SetValue(null, type.GUID.ToString("B").ToUpper());
				}
				callMarked(type, typeof(ComRegisterFunctionAttribute));
			}
		}

		public static void Uninstall()
		{
			foreach (Type type in pluginTypes())
			{
				callMarked(type, typeof(ComUnregisterFunctionAttribute));
			}
		}

		/// <summary>
		/// Creates a registered plug-in by the GUID its ProgID names, initializes and enables it;
		/// null when it fails to enable.
		/// </summary>
		public IWMSBasicPlugin Load(string name)
		{
			Guid guid;
			// The ProgID is the plug-in namespace followed by the name, the same key that Install
			// writes as the type's FullName.
			using (RegistryKey progId = Registry.ClassesRoot.OpenSubKey("Com.OBLENIX." + name + @"\CLSID"))
			{
				if (progId == null)
				{
					throw new ArgumentException("no plug-in class " + name);
				}
				guid = new Guid((string)progId.GetValue(null));
			}
			using (RegistryKey registered = Registry.LocalMachine.OpenSubKey(PLUGINS_KEY))
			{
				// Every subkey name under each category must parse as a GUID, or new Guid throws
				// FormatException.
				if (registered == null || !registered.GetSubKeyNames().Any(category =>
					registered.OpenSubKey(category).GetSubKeyNames().Any(k => new Guid(k) == guid)))
				{
					throw new ArgumentException(name + " is not a registered plug-in");
				}
			}
			// The class is created directly from its Type, and First throws if no loaded type has
			// the GUID.
			IWMSBasicPlugin plugin = (IWMSBasicPlugin)Activator.CreateInstance(pluginTypes().First(t => t.GUID == guid));
			WMSContext serverContext = new WMSContext();
			serverContext.SetValue("WMS_SERVER_EVENT_LOG", new WMSEventLog());
			plugin.InitializePlugin(serverContext, new WMSNamedValues(), null);
			// Both values are passed by ref. A positive period the plug-in sets becomes the
			// heartbeat interval in milliseconds; 0 or less means no heartbeat.
			int flags = 0, period = 0;
			try
			{
				plugin.EnablePlugin(ref flags, ref period);
			}
			catch (Exception e)
			{
				// As on the server, a plug-in that fails to enable stays disabled and gets no calls.
				Console.WriteLine(name + " not enabled: " + e.Message);
				return null;
			}
			if (period > 0)
			{
				// Timer callbacks run on thread-pool threads, so OnHeartbeat can run at the same
				// time as a command on the main thread.
				heartbeats.Add(new Timer(state => plugin.OnHeartbeat(), null, period, period));
			}
			// Only plug-ins that enabled without throwing are added, so a disabled one never gets
			// calls.
			enabled.Add(new KeyValuePair<string, IWMSBasicPlugin>(name, plugin));
			return plugin;
		}

		/// <summary>Runs one command line and returns what it answers, or null.</summary>
		public string Execute(string line)
		{
			// Words are separated by runs of spaces or tabs. Too few words make an index throw,
			// which the catch below turns into "error: ...".
			string[] words = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0 || words[0].StartsWith("#"))
			{
				return null;
			}
			try
			{
				switch (words[0])
				{
					case "point":
						// Assigning rather than adding lets a later "point" line change a name's
						// folder.
						pointPaths[words[1]] = words[2];
						WMSServer.AddPublishingPoint(words[1], words[2]);
						return "point " + words[1] + " added";
					case "connect":
						// Usage: connect ID IP URL [HEADER=VALUE ...] [CREDENTIALS].
						return Connect(int.Parse(words[1]), words[2], words[3], words.Skip(4).ToArray());
					case "play":
						return Notify(int.Parse(words[1]), WMS_EVENT_TYPE.WMS_EVENT_PLAY);
					case "pause":
						return Notify(int.Parse(words[1]), WMS_EVENT_TYPE.WMS_EVENT_PAUSE);
					case "stop":
						return Notify(int.Parse(words[1]), WMS_EVENT_TYPE.WMS_EVENT_STOP);
					case "wait":
						// Fractions are allowed, so "wait 1.5" sleeps 1500 ms, which gives
						// heartbeat timers time to fire. double.Parse uses the current culture.
						Thread.Sleep((int)(double.Parse(words[1]) * 1000));
						return null;
				}
				return "unknown command " + words[0];
			}
			catch (Exception e)
			{
				return "error: " + e.Message;
			}
		}

		/// <summary>
		/// A player's request: the player joins the server, then every enabled authentication and
		/// authorization plug-in is asked in turn; the first refusal denies and removes it.
		/// </summary>
		public string Connect(int id, string ip, string url, params string[] extra)
		{
			Request request = new Request();
			// Stays empty when no word lacks an '='. If several words lack one, the last wins.
			string credentials = "";
			// Preset to empty so the value exists even when no User-Agent header is given.
			request.User.SetValue("WMS_USER_AGENT", "");
			foreach (string word in extra)
			{
				// Only the first '=' splits the word, so "User-Agent=Player/1.0" gives header
				// "User-Agent" and value "Player/1.0", and a value may itself contain '='.
				int equals = word.IndexOf('=');
				if (equals == -1)
				{
					credentials = word;
				}
				else
				{
					string header = word.Substring(0, equals), value = word.Substring(equals + 1);
					request.Command.Request.SetValue(header, new WMSHeaderLine(value));
					if (header.Equals("User-Agent", StringComparison.OrdinalIgnoreCase))
					{
						request.User.SetValue("WMS_USER_AGENT", value);
					}
				}
			}
			// rtsp://host:port/point/file?query: the path after the host, without the query
			Uri uri = new Uri(url);
			string path = uri.AbsolutePath.TrimStart('/');
			string point = path.Split('/')[0];
			string pointPath;
			// An undefined point leaves pointPath null, so the physical name below starts with a
			// backslash.
			pointPaths.TryGetValue(point, out pointPath);

			request.User.SetValue("WMS_USER_ID", id);
			request.User.SetValue("WMS_USER_IP_ADDRESS_STRING", ip);
			request.User.SetValue("WMS_USER_GUID", Guid.NewGuid().ToString("B").ToUpper());
			request.User.SetValue("WMS_USER_SERVER_IP_ADDRESS", uri.Host);
			request.Presentation.SetValue("WMS_PRESENT_ORIGINAL_REQUEST_NAME", url);
			// With point "vod" mapped to "D:\media", "vod/dir/a.wmv" becomes "D:\media\dir\a.wmv".
			request.Presentation.SetValue("WMS_PRESENT_PHYSICAL_NAME", (pointPath ?? "") + "\\" + path.Substring(point.Length).TrimStart('/').Replace('/', '\\'));
			request.Presentation.SetValue("WMS_PRESENT_VROOT_TYPE", 2);
			request.Presentation.SetValue("WMS_PRESENT_REQUEST_URL_PATH", path);

			// The player and its request are recorded before any plug-in is asked, so deny can
			// remove both.
			WMSServer.AddPlayer(id, ip, point);
			requests[id] = request;
			// One callback is reused for every call and reset before each.
			Callback callback = new Callback();
			foreach (KeyValuePair<string, IWMSBasicPlugin> plugin in enabled)
			{
				IWMSAuthenticationPlugin authentication = plugin.Value as IWMSAuthenticationPlugin;
				if (authentication != null)
				{
					callback.Result = -1;
					// Each plug-in gets a fresh authentication context, and the credentials are
					// encoded as gb2312 bytes.
					authentication.CreateAuthenticationContext().Authenticate(Encoding.GetEncoding("gb2312").GetBytes(credentials),
						request.User, request.Presentation, request.Command, callback, null);
					if (callback.Result != (int)WMS_AUTHENTICATION_RESULT.WMS_AUTHENTICATION_SUCCESS)
					{
						return deny(id, plugin.Key);
					}
				}
			}
			// Authorization runs only after every authentication plug-in has accepted.
			foreach (KeyValuePair<string, IWMSBasicPlugin> plugin in enabled)
			{
				IWMSEventAuthorizationPlugin authorization = plugin.Value as IWMSEventAuthorizationPlugin;
				if (authorization != null)
				{
					// Every event type the plug-in declares is authorized in turn, and any nonzero
					// result denies.
					foreach (WMS_EVENT_TYPE type in (WMS_EVENT_TYPE[])authorization.GetAuthorizedEvents())
					{
						WMS_EVENT e = new WMS_EVENT();
						e.Type = type;
						callback.Result = -1;
						authorization.AuthorizeEvent(ref e, request.User, request.Presentation, request.Command, callback, null);
						if (callback.Result != 0)
						{
							return deny(id, plugin.Key);
						}
					}
				}
			}
			// The request stays in `requests` for later play, pause and stop commands.
			return id + " allowed";
		}

		private string deny(int id, string name)
		{
			WMSServer.RemovePlayer(id);
			requests.Remove(id);
			return id + " denied by " + name;
		}

		/// <summary>Hands a play, pause or stop event to each notification plug-in that handles it.</summary>
		public string Notify(int id, WMS_EVENT_TYPE type)
		{
			Request request;
			// Players that were denied or have stopped are no longer in `requests`, so they get
			// this answer.
			if (!requests.TryGetValue(id, out request))
			{
				return id + " is not connected";
			}
			List<string> handled = new List<string>();
			foreach (KeyValuePair<string, IWMSBasicPlugin> plugin in enabled)
			{
				IWMSEventNotificationPlugin notification = plugin.Value as IWMSEventNotificationPlugin;
				if (notification != null && ((WMS_EVENT_TYPE[])notification.GetHandledEvents()).Contains(type))
				{
					WMS_EVENT e = new WMS_EVENT();
					e.Type = type;
					notification.OnEvent(ref e, request.User, request.Presentation, request.Command);
					handled.Add(plugin.Key);
				}
			}
			// The player is removed only after the plug-ins have seen the stop event with its
			// contexts.
			if (type == WMS_EVENT_TYPE.WMS_EVENT_STOP)
			{
				WMSServer.RemovePlayer(id);
				requests.Remove(id);
			}
			// For example, WMS_EVENT_PLAY becomes "play".
			string name = type.ToString().Substring("WMS_EVENT_".Length).ToLower();
			return id + " " + name + (handled.Count > 0 ? " handled by " + string.Join(" ", handled) : " handled by none");
		}

		/// <summary>Disables and shuts down every plug-in, as at the server's end.</summary>
		public void Close()
		{
			// The timers are disposed first so that no new heartbeat is scheduled once plug-ins
			// start shutting down.
			foreach (Timer timer in heartbeats)
			{
				timer.Dispose();
			}
			heartbeats.Clear();
			foreach (KeyValuePair<string, IWMSBasicPlugin> plugin in enabled)
			{
				// Each plug-in is disabled and then shut down, in load order.
				plugin.Value.DisablePlugin();
				plugin.Value.ShutdownPlugin();
			}
			enabled.Clear();
		}
	}
}
