// Stand-in for the Windows Media Services server, which is not rebuilt here: one server state
// shared by every WMSServer object in the process (players, publishing points and counters), and
// the context objects that the host fills for each request. The host adds players and points.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Microsoft.WindowsMediaServices.Interop
{
	public class WMSServer : IWMSServer
	{
		private static readonly DateTime startTime = DateTime.Now;
		private static readonly List<WMSPlayer> players = new List<WMSPlayer>();
		private static readonly List<WMSPublishingPoint> points = new List<WMSPublishingPoint>();

		public IWMSPlayers Players { get { return new WMSPlayers(null); } }
		public IWMSPublishingPoints PublishingPoints { get { return new WMSPublishingPoints(); } }
		public IWMSCurrentCounters CurrentCounters { get { return new WMSPlayers(null); } }
		public string Name { get { return Environment.MachineName; } }
		public DateTime StartTime { get { return startTime; } }
		/// <summary>
		/// This stub always reports running, while the real server's status follows its actual
		/// state.
		/// </summary>
		public WMS_SERVER_STATUS Status { get { return WMS_SERVER_STATUS.WMS_SERVER_RUNNING; } }
		/// <summary>
		/// This stub gives its own assembly's version, while the real server gives the server's
		/// version.
		/// </summary>
		public string Version { get { return typeof(WMSServer).Assembly.GetName().Version.ToString(); } }

		/// <summary>This process's processor time since the server started, in percent of all cores.</summary>
		public int CPUUtilization
		{
			get
			{
				double wall = (DateTime.Now - startTime).TotalMilliseconds * Environment.ProcessorCount;
				return wall <= 0 ? 0 : (int)Math.Min(100, Process.GetCurrentProcess().TotalProcessorTime.TotalMilliseconds * 100 / wall);
			}
		}

		public IWMSAvailableIPAddresses AvailableIPAddresses
		{
			get
			{
				WMSAvailableIPAddresses ips = new WMSAvailableIPAddresses();
				foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
				{
					if (address.AddressFamily == AddressFamily.InterNetwork)
					{
						ips.Add(address.ToString());
					}
				}
				return ips;
			}
		}

		public static void AddPublishingPoint(string name, string path)
		{
			lock (points)
			{
				points.Add(new WMSPublishingPoint(name, path));
			}
		}

		public static void AddPlayer(int id, string networkAddress, string publishingPoint)
		{
			lock (players)
			{
				players.Add(new WMSPlayer(id, networkAddress, publishingPoint));
			}
		}

		/// <summary>Removes a player that left by itself; false when it is not connected.</summary>
		public static bool RemovePlayer(int id)
		{
			lock (players)
			{
				return players.RemoveAll(p => p.ID == id) > 0;
			}
		}

		public static void Clear()
		{
			lock (players) { players.Clear(); }
			lock (points) { points.Clear(); }
		}

		private class WMSPlayer : IWMSPlayer
		{
			public int ID { get; private set; }
			public string NetworkAddress { get; private set; }
			public string PublishingPoint;

			public WMSPlayer(int id, string networkAddress, string publishingPoint)
			{
				ID = id;
				NetworkAddress = networkAddress;
				PublishingPoint = publishingPoint;
			}
		}

		/// <summary>A live view of the connected players, all of them or one publishing point's.</summary>
		private class WMSPlayers : IWMSPlayers, IWMSCurrentCounters
		{
			private readonly string point;

			public WMSPlayers(string point) { this.point = point; }

			private List<WMSPlayer> list()
			{
				lock (players)
				{
					return players.FindAll(p => point == null || point.Equals(p.PublishingPoint, StringComparison.OrdinalIgnoreCase));
				}
			}

			public int Count { get { return list().Count; } }
			public IWMSPlayer this[object index] { get { return list()[Convert.ToInt32(index)]; } }
			public IEnumerator GetEnumerator() { return list().GetEnumerator(); }
			/// <summary>
			/// This stub does nothing here because the list is reread on every access; the real
			/// server's Refresh fetches an updated list of players.
			/// </summary>
			public void Refresh() { }

			public void Remove(object index)
			{
				WMSPlayer player = (WMSPlayer)this[index];
				RemovePlayer(player.ID);
				// This stub only drops the entry and prints the id, while the real server
				// disconnects the client.
				Console.WriteLine(player.ID + " disconnected");
			}

			public int ConnectedPlayers { get { return Count; } }
			// The stand-in streams nothing, so no bandwidth is allocated to its players.
			public int PlayerAllocatedBandwidth { get { return 0; } }
		}

		private class WMSPublishingPoint : IWMSPublishingPoint
		{
			public string Name { get; private set; }
			public string Path { get; private set; }
			/// <summary>
			/// Every point is on-demand in this stub, while the real server reports each point's
			/// own type.
			/// </summary>
			public WMS_PUBLISHING_POINT_TYPE Type { get { return WMS_PUBLISHING_POINT_TYPE.WMS_PUBLISHING_POINT_TYPE_ON_DEMAND; } }
			public WMS_PUBLISHING_POINT_STATUS Status { get { return WMS_PUBLISHING_POINT_STATUS.WMS_PUBLISHING_POINT_RUNNING; } }
			public IWMSCurrentCounters CurrentCounters { get { return new WMSPlayers(Name); } }

			public WMSPublishingPoint(string name, string path)
			{
				Name = name;
				Path = path;
			}
		}

		private class WMSPublishingPoints : IWMSPublishingPoints
		{
			public int Count { get { lock (points) { return points.Count; } } }
			public IWMSPublishingPoint this[object index] { get { lock (points) { return points[Convert.ToInt32(index)]; } } }
		}

		private class WMSAvailableIPAddresses : List<string>, IWMSAvailableIPAddresses
		{
			public string this[object index] { get { return base[Convert.ToInt32(index)]; } }
		}
	}

	public class WMSServerClass : WMSServer
	{
	}

	/// <summary>A name-to-value context; as on the server, reading a name it does not hold fails.</summary>
	public class WMSContext : IWMSContext
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public void SetValue(string name, object value)
		{
			values[name] = value;
		}

		private object get(string name)
		{
			object value;
			if (!values.TryGetValue(name, out value))
			{
				throw new COMException("The context holds no value " + name, unchecked((int)0x80070490));
			}
			return value;
		}

		public void GetStringValue(string name, int hint, out string value, int options) { value = (string)get(name); }
		public void GetValue(string name, int hint, out object value, int options) { value = get(name); }
		public void GetLongValue(string name, int hint, out int value, int options) { value = Convert.ToInt32(get(name)); }
		public void GetAndQueryIUnknownValue(string name, int hint, ref Guid iid, ref object value, int options) { value = get(name); }
	}

	public class WMSCommandContext : IWMSCommandContext
	{
		public readonly WMSContext Request = new WMSContext();
		public readonly WMSContext Response = new WMSContext();

		public void GetCommandRequest(out IWMSContext request) { request = Request; }
		public void GetCommandResponse(out IWMSContext response) { response = Response; }
	}

	public class WMSHeaderLine : IWMSHeaderLine
	{
		private readonly string value;

		public WMSHeaderLine(string value) { this.value = value; }

		public void GetValue(out string value) { value = this.value; }
	}

	/// <summary>The server's event log: prints each event with its level.</summary>
	public class WMSEventLog : IWMSEventLog
	{
		public void LogEvent(WMSNamedValues namedValues, WMS_EVENT_LOG_LEVEL level, int errorCode, string message)
		{
			Console.WriteLine("[" + level.ToString().Replace("WMS_EVENT_LOG_LEVEL_", "") + "] " + message);
		}
	}
}
