using System;
using System.IO;
using System.Threading;
using Com.OBLENIX.Example;
using Microsoft.WindowsMediaServices.Interop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Com.OBLENIX.Tests
{
	/// <summary>
	/// What every test shares: a folder with the test config and users file, the plug-ins installed
	/// as the host installs them, the web program stand-in on 127.0.0.1:18091, and the console's
	/// output, where the stand-ins print what they receive.
	/// </summary>
	public static class TestEnvironment
	{
		public static readonly string Dir = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
		public static readonly string ConfigFile = Path.Combine(Dir, "Test.xml");
		public static readonly string UsersFile = Path.Combine(Dir, "users.txt");
		public static readonly string LogDir = Path.Combine(Dir, "logs");
		private static readonly StringWriter output = new StringWriter();

		static TestEnvironment()
		{
			Directory.CreateDirectory(LogDir);
			File.WriteAllText(ConfigFile, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Test.xml"))
				.Replace("c:Path=\"logs\"", "c:Path=\"" + LogDir + "\""));
			File.WriteAllLines(UsersFile, new string[] {
				"alice secret allow counttime", "bob builder allow innercheck[1]", "carol pw allow outercheck", "dave pw4 allow",
				"eve pw5 deny: not allowed" });
			Console.SetOut(TextWriter.Synchronized(output));
			Example.Host.Install(ConfigFile);
			new WebApp.WebAppStub(18091, UsersFile).Start();
		}

		public static string Output { get { return output.ToString(); } }

		/// <summary>A host on an empty server with the points vod and live and the named plug-ins enabled.</summary>
		public static Host StartHost(params string[] plugins)
		{
			WMSServer.Clear();
			Host host = new Host();
			host.Execute("point vod /media/vod");
			host.Execute("point live /media/live");
			foreach (string name in plugins)
			{
				host.Load(name);
			}
			return host;
		}

		public const string PLAYER = "Accept-Charset=UTF-8 Accept-Language=zh-CN User-Agent=NSPlayer/9.0";

		/// <summary>A connect line's answer, the headers of a good player following the given words.</summary>
		public static string Connect(Host host, int id, string ip, string url, string more)
		{
			return host.Execute("connect " + id + " " + ip + " " + url + " " + more + " " + PLAYER);
		}

		public static bool WaitFor(Func<bool> condition, int seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.Now > end)
				{
					return false;
				}
				Thread.Sleep(100);
			}
			return true;
		}
	}
}
