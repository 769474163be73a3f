/*
 * Runs each plug-in through a Host with text commands ("connect", "play", "pause", "stop", "wait")
 * and checks three things: the answer strings, the lines the web program prints to the shared
 * console output, and the WMSServer player count. Each test gets a fresh host from StartHost,
 * which clears the server and loads only the named plug-ins, and closes the host at the end. Tests
 * run one at a time and rely on the users file and config that TestEnvironment installs once.
 */
using System;
using System.IO;
using System.Linq;
using Com.OBLENIX.Example;
using Microsoft.Win32;
using Microsoft.WindowsMediaServices.Interop;
using Xunit;
using static Com.OBLENIX.Tests.TestEnvironment;

namespace Com.OBLENIX.Tests
{
	/// <summary>Each plug-in job, run as the example host runs it.</summary>
	public class PluginTests
	{
		/// <summary>
		/// A video-on-demand URL under the vod point that StartHost creates; most connects use it.
		/// </summary>
		private const string VOD = "rtsp://127.0.0.1/vod/movie.wmv";

		[Fact]
		public void AntiDownloadAllowsOnlyAPlayerWithBothHeadersAndNoRevokedGuid()
		{
			Host host = StartHost("AntiDownload");
			// Connect appends PLAYER, so player 1 sends every expected header. Player 2 lacks
			// Accept-Language, and player 3 has a GUID appended to its User-Agent; both are
			// denied.
			Assert.Equal("1 allowed", Connect(host, 1, "127.0.0.1", VOD, ""));
			Assert.Equal("2 denied by AntiDownload", host.Execute("connect 2 127.0.0.2 " + VOD + " Accept-Charset=UTF-8 User-Agent=NSPlayer/9.0"));
			Assert.Equal("3 denied by AntiDownload", host.Execute("connect 3 127.0.0.3 " + VOD
				+ " Accept-Charset=UTF-8 Accept-Language=zh-CN User-Agent=NSPlayer/9.0_{3300AD50-2C39-46C0-AE0A-8038C077EF16}"));
			host.Close();
		}

		[Fact]
		public void TheTrialEditionRefusesPlayersPastFifty()
		{
			Host host = StartHost("AntiDownload");
			// Ids 100 to 148 add 49 players directly to the server. Player 1 is therefore the 50th
			// and is allowed, while player 2 would be the 51st and is refused.
			for (int id = 100; id < 149; id++)
			{
				WMSServer.AddPlayer(id, "127.0.0.1", "vod");
			}
			Assert.Equal("1 allowed", Connect(host, 1, "127.0.0.1", VOD, ""));
			Assert.Equal("2 denied by AntiDownload", Connect(host, 2, "127.0.0.1", VOD, ""));
			host.Close();
		}

		[Fact]
		public void AuthenAssistantApprovesDirectoryRequests()
		{
			Host host = StartHost("AuthenAssistant");
			Assert.Equal("1 allowed", host.Execute("connect 1 127.0.0.1 " + VOD));
			host.Close();
		}

		[Fact]
		public void AuthorAgentAsksTheWebProgramAndChecksTheCookie()
		{
			Host host = StartHost("AuthorAgent");
			string live = "rtsp://127.0.0.1/live/news.wmv?Username=dave&Password=";
			// Player 2 has a wrong password and player 3 a cookie without token, so both are
			// denied. Player 4 is on vod rather than live and gets in without credentials. Eve is
			// denied because her users-file line says deny.
			Assert.Equal("1 allowed", Connect(host, 1, "127.0.0.1", live + "pw4", "Cookie=token=ab"));
			Assert.Equal("2 denied by AuthorAgent", Connect(host, 2, "127.0.0.1", live + "bad", "Cookie=token=ab"));
			Assert.Equal("3 denied by AuthorAgent", Connect(host, 3, "127.0.0.1", live + "pw4", "Cookie=other=ab"));
			Assert.Equal("4 allowed", Connect(host, 4, "127.0.0.1", VOD, ""));
			Assert.Equal("5 denied by AuthorAgent", Connect(host, 5, "127.0.0.1", "rtsp://127.0.0.1/live/news.wmv?Username=eve&Password=pw5", "Cookie=token=ab"));
			host.Close();
		}

		[Fact]
		public void BasicAuthenChecksTheUserThroughTheWebProgramOrLetsAnonymousIn()
		{
			Host host = StartHost("BasicAuthen", "TimeCounter");
			// The extra words carry user:password. On vod a wrong password or no credentials is
			// denied, while an anonymous player on live is allowed.
			Assert.Equal("1 allowed", Connect(host, 1, "127.0.0.1", VOD, "dave:pw4"));
			Assert.Equal("2 denied by BasicAuthen", Connect(host, 2, "127.0.0.1", VOD, "dave:wrong"));
			Assert.Equal("3 denied by BasicAuthen", Connect(host, 3, "127.0.0.1", VOD, ""));
			Assert.Equal("4 allowed", Connect(host, 4, "127.0.0.1", "rtsp://127.0.0.1/live/news.wmv", ""));
			Assert.Equal("5 denied by BasicAuthen", Connect(host, 5, "127.0.0.1", VOD, "eve:pw5"));
			host.Close();
		}

		[Fact]
		public void APluginIsNotEnabledWhileItsConfigIsIncompleteAndTheRunningReportGoesOn()
		{
			Host host = StartHost("StatusReport");
			string broken = Path.Combine(Dir, "broken.xml");
			// The config has an empty WMSPlugin element, and after installing it Load returns null
			// for every plug-in name. The finally block reinstalls the test config so later tests
			// do not inherit the broken one.
			File.WriteAllText(broken, "<OBLENIXConfig xmlns=\"http://www.oblenix.com.cn/Config.xsd\"><WMSPlugin /></OBLENIXConfig>");
			Host.Install(broken);
			try
			{
				foreach (string name in new string[] { "AuthorAgent", "BasicAuthen", "IPLimit", "TimeCounter", "StatusReport" })
				{
					Assert.Null(host.Load(name));
				}
				// The split yields one more piece than there are "POST /report " lines. A rise
				// within 5 seconds shows the StatusReport loaded before the broken install still
				// posts.
				Func<int> reports = () => Output.Split(new string[] { "POST /report " }, StringSplitOptions.None).Length;
				int before = reports();
				Assert.True(WaitFor(() => reports() > before, 5));
			}
			finally
			{
				Host.Install(ConfigFile);
				host.Close();
			}
		}

		[Fact]
		public void IPLimitDeniesARangeAndConnectionsPastMaxConn()
		{
			Host host = StartHost("IPLimit");
			Assert.Equal("1 denied by IPLimit", Connect(host, 1, "127.0.9.1", VOD, ""));
			Assert.Equal("2 allowed", Connect(host, 2, "127.0.5.1", VOD, ""));
			Assert.Equal("3 denied by IPLimit", Connect(host, 3, "127.0.5.1", VOD, ""));
			Assert.Equal("4 allowed", Connect(host, 4, "127.0.0.4", VOD, ""));
			host.Close();
		}

		[Fact]
		public void TimeCounterSubmitsThePlayTimeOnStop()
		{
			Host host = StartHost("BasicAuthen", "TimeCounter");
			// Alice's line has counttime. She plays 1.2 s, pauses 1 s, then plays 1 s more, and
			// the report gives PlayTime=2, so the paused second is left out. After stop the server
			// holds no players.
			Assert.Equal("7 allowed", Connect(host, 7, "127.0.0.1", VOD, "alice:secret"));
			host.Execute("play 7");
			host.Execute("wait 1.2");
			Assert.Equal("7 pause handled by TimeCounter", host.Execute("pause 7"));
			host.Execute("wait 1");
			host.Execute("play 7");
			host.Execute("wait 1");
			Assert.Equal("7 stop handled by TimeCounter", host.Execute("stop 7"));
			Assert.True(WaitFor(() => Output.Contains("/timer Username=alice&PlayTime=2&"), 5), Output);
			Assert.Equal(0, new WMSServer().Players.Count);
			host.Close();
		}

		[Fact]
		public void TheInnerCheckCutsAPlayerWhoseTimeIsUsedUp()
		{
			Host host = StartHost("BasicAuthen", "TimeCounter");
			// Bob's line has innercheck[1], and the test waits up to 6 seconds for the host to
			// print his disconnect.
			Assert.Equal("8 allowed", Connect(host, 8, "127.0.0.1", VOD, "bob:builder"));
			Assert.True(WaitFor(() => Output.Contains("8 disconnected"), 6));
			Assert.Equal(0, new WMSServer().Players.Count);
			host.Close();
		}

		[Fact]
		public void TheOuterCheckCutsAPlayerOnceTheWebProgramStopsAnsweringSuccess()
		{
			Host host = StartHost("BasicAuthen", "TimeCounter");
			// Carol's line has outercheck. Her player stays while the web program answers success,
			// and deleting her line from the users file makes a later check fail and cuts her off.
			Assert.Equal("9 allowed", Connect(host, 9, "127.0.0.1", VOD, "carol:pw"));
			Assert.True(WaitFor(() => Output.Contains("/check Username=carol&Password=pw& -> success"), 5));
			Assert.Equal(1, new WMSServer().Players.Count);
			System.IO.File.WriteAllLines(UsersFile, System.IO.File.ReadAllLines(UsersFile).Where(l => !l.StartsWith("carol")).ToArray());
			Assert.True(WaitFor(() => Output.Contains("9 disconnected"), 5));
			host.Close();
		}

		[Fact]
		public void StatusReportPostsTheServerStatus()
		{
			Host host = StartHost("StatusReport");
			WMSServer.AddPlayer(1, "127.0.0.1", "vod");
			WMSServer.AddPlayer(2, "127.0.0.2", "live");
			// With one vod and one live player, the report carries SClient=2 and PClient=1.
			Assert.True(WaitFor(() => Output.Contains("/report SName=" + Environment.MachineName + "&SClient=2&PClient=1&"), 5), Output);
			host.Close();
		}

		[Fact]
		public void RegistrationWritesAndRemovesThePluginKeys()
		{
			// Uninstall removes this Windows Media key and the ProgID key. Installing the test
			// config again restores them, which tests run after this one need.
			string key = @"SOFTWARE\Microsoft\Windows Media\Server\RegisteredPlugins\Authentication\{" + BasicAuthen.GUID + "}";
			Assert.NotNull(Registry.LocalMachine.OpenSubKey(key));
			Assert.Equal("Authorize", Registry.ClassesRoot.OpenSubKey(@"CLSID\{" + IPLimit.GUID + @"}\Properties").GetValue("Subcategory"));
			Example.Host.Uninstall();
			Assert.Null(Registry.LocalMachine.OpenSubKey(key));
			Assert.Null(Registry.ClassesRoot.OpenSubKey("Com.OBLENIX.IPLimit"));
			Example.Host.Install(ConfigFile);
			Assert.NotNull(Registry.LocalMachine.OpenSubKey(key));
		}
	}
}
