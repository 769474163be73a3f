using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using Com.OBLENIX.Config;
using Microsoft.Win32;
using Microsoft.WindowsMediaServices.Interop;
using Xunit;
using static Com.OBLENIX.Tests.TestEnvironment;

namespace Com.OBLENIX.Tests
{
	/// <summary>The rules under the jobs: config, edition check, log, encryption, parameters, contexts, web calls.</summary>
	public class LibraryTests
	{
		private static readonly Encoding gb2312 = Encoding.GetEncoding("gb2312");

		static LibraryTests()
		{
			// Installs the plug-ins and starts the web program stand-in before any test here runs.
			Assert.NotNull(TestEnvironment.Dir);
		}

		[Fact]
		public void ConfigManagerFindsAPointByNameIgnoringCaseAndTheTrialSearchStopsAtTwo()
		{
			ConfigManager manager = new ConfigManager();
			OBLENIXConfig config = manager.LoadFromFile(ConfigFile);
			Assert.Equal(3, config.WMSPlugin.PublishPoint.Length);
			// "LIVE" finds the point named "Live", so names match without regard to case.
			Assert.Equal("Live", manager.QueryPublishPointConfig("LIVE", PublishPointConfigType.BASIC_AUTHEN_TRAIL_EDITION).Name);
			Assert.Equal("third", manager.QueryPublishPointConfig("third", PublishPointConfigType.BASIC_AUTHEN).Name);
			// The third point exists, as the line above shows, but the trial-edition search does
			// not reach it.
			Assert.Throws<Exception>(() => manager.QueryPublishPointConfig("third", PublishPointConfigType.BASIC_AUTHEN_TRAIL_EDITION));
			Assert.Throws<ArgumentException>(() => manager.LoadFromFile(Path.Combine(Dir, "missing.xml")));
		}

		[Fact]
		public void ConfigManagerLoadsTheFileTheRegistryNames()
		{
			Assert.Equal(ConfigFile, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OBLENIX\").GetValue("ConfigFile"));
			// A fresh manager loads nothing itself, so this call has to read the file that the
			// registry names; 0 converts to the enum type.
			Assert.Equal("vod", new ConfigManager().QueryPublishPointConfig("vod", 0).Name);
			Assert.Equal(100, new ConfigManager().LoadByRegister().WMSPlugin.Global.Log.RollSize);
		}

		[Fact]
		public void ASavedConfigKeepsItsSpecifiedValues()
		{
			ConfigManager manager = new ConfigManager();
			OBLENIXConfig config = manager.LoadFromFile(ConfigFile);
			config.WMSPlugin.PublishPoint[0].IPLimit.IPItem[1].MaxConn = 7;
			string copy = Path.Combine(Dir, "saved.xml");
			manager.SaveToFile(copy, config);
			PublishPoint[] points = manager.LoadFromFile(copy).WMSPlugin.PublishPoint;
			Assert.Equal(7, points[0].IPLimit.IPItem[1].MaxConn);
			// After the reload, MaxConnSpecified shows the 7 was written. DefaultMaxConnSpecified
			// below stays false, so an unset value is not written out.
			Assert.True(points[0].IPLimit.IPItem[1].MaxConnSpecified);
			Assert.True(points[0].BasicAuthen.WebAuthen);
			Assert.False(points[1].IPLimit.DefaultMaxConnSpecified);
			Assert.Equal("{OriginalParam}", points[1].AuthorAgent.WebApp.PostData);
		}

		[Fact]
		public void WithoutAValidCodeEverythingIsTheTrialEdition()
		{
			RegisterManager manager = new RegisterManager();
			// No code is registered yet, so this first check gives the trial edition.
			manager.VerifyRegister();
			Assert.True(manager.TrailEdition);
			manager.Register("127.0.0.1", Convert.ToBase64String(new byte[128]));
			try
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OBLENIX\");
				Assert.Equal("127.0.0.1", key.GetValue("RegisterName"));
				// Register stored the name, yet verifying again still gives the trial edition.
				manager.VerifyRegister();
				Assert.True(manager.TrailEdition);
				Assert.False(manager.TradeEdition || manager.AdvancedEdition || manager.LicenseEdition);
				Assert.True(manager.VerifyTrailEdition());
			}
			finally
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OBLENIX\", true);
				key.DeleteValue("RegisterName");
				key.DeleteValue("RegisterCode");
			}
		}

		private static string[] logFiles(string dir)
		{
			// The files are sorted by name; the test relies on names sorting in the order the
			// logger created them, so files[0] is the first file.
			return Directory.GetFiles(dir).OrderBy(f => f).ToArray();
		}

		[Fact]
		public void LoggerWritesFromItsLevelUpAndStartsANewFilePastTheRollSize()
		{
			string dir = Directory.CreateDirectory(Path.Combine(Dir, "logger")).FullName;
			Logger log = new Logger(dir, true, "Test.", ".log");
			// Sizes under 100 are refused.
			Assert.Throws<ArgumentException>(() => log.RollSize = 99);
			log.RollSize = 100;
			log.LogLevel = LOG_LEVEL.WARNING;
			log.Write("hidden", LOG_LEVEL.INFO);
			log.Write("shown", LOG_LEVEL.WARNING);
			// Only one file exists, though a second write was at a lower level than the log level.
			Assert.Single(logFiles(dir));
			// 110 lines of 1,000 single-byte characters come to over 110,000 bytes. The test
			// expects exactly one roll, so a roll size of 100 cannot mean 100 bytes.
			for (int i = 0; i < 110; i++)
			{
				log.Write(new string('x', 1000), LOG_LEVEL.ERROR);
			}
			log.Close();
			string[] files = logFiles(dir);
			Assert.Equal(2, files.Length);
			string first = File.ReadAllText(files[0], gb2312);
			Assert.DoesNotContain("hidden", first);
			// The warning line carries the WARNING level's label as the logger writes it, in
			// brackets before the message.
			Assert.Contains("[警告] shown", first);
			Assert.Contains("[错误] xxx", File.ReadAllText(files[1], gb2312));
		}

		/// <summary>
		/// Bytes 1 to 16 make a 16-byte value, that is 16 × 8 = 128 bits, which matches the 128
		/// given to CryptoUtility below and not the 256.
		/// </summary>
		private static readonly string KEY = Convert.ToBase64String(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray());

		[Fact]
		public void CryptoUtilityRoundTripsGb2312TextAndRefusesAKeyOfAnotherSize()
		{
			CryptoUtility crypto = new CryptoUtility(KEY, KEY, 128);
			string secret = crypto.Encrypt("用户 alice");
			Assert.NotEqual("用户 alice", secret);
			Assert.Equal("用户 alice", crypto.Decrypt(secret));
			Assert.Throws<ArgumentException>(() => new CryptoUtility(KEY, KEY, 256));
		}

		[Fact]
		public void UrlParamParserFillsVariablesAndEncodesEachValue()
		{
			UrlParamParser parser = new UrlParamParser(null);
			parser.OtherParam["Username"] = "a&b";
			parser.OtherParam["Password"] = "中";
			// Each value is URL-encoded, and every pair is followed by '&'. For example, "a&b"
			// becomes a%26b, and "中" becomes its two gb2312 bytes, %d6%d0.
			Assert.Equal("u=a%26b&p=%d6%d0&", parser.Parse("u={Username}&p={Password}"));
			Assert.Empty(parser.PromptInfo);
			// An unknown variable becomes empty and adds one prompt. An unclosed brace is left as
			// text, with '{' encoded as %7b.
			Assert.Equal("x=&t=%7bPassword&", parser.Parse("x={Nothing}&t={Password"));
			Assert.Single(parser.PromptInfo);
			parser.ClearPrompt();

			CryptoUtility crypto = new CryptoUtility(KEY, KEY, 128);
			parser.CryptoUtility = crypto;
			string encrypted = parser.Parse("u={Username}");
			Assert.StartsWith("u=", encrypted);
			// With a CryptoUtility set, a value is encrypted and then URL-encoded; the test undoes
			// this by decoding, stripping "u=" and the trailing '&', and decrypting.
			Assert.Equal("a&b", crypto.Decrypt(HttpUtility.UrlDecode(encrypted.Substring(2).TrimEnd('&'))));

			UrlParamParser original = new UrlParamParser(tool("rtsp://127.0.0.1/vod/a.wmv?x=1&y=2", null));
			original.CryptoUtility = crypto;
			original.OtherParam["Username"] = "a&b";
			// {OriginalParam} copies the request's query as it stands, neither encrypted nor
			// encoded, while {Username} is still encrypted.
			Assert.Equal("x=1&y=2&u=" + HttpUtility.UrlEncode(crypto.Encrypt("a&b")) + "&", original.Parse("{OriginalParam}&u={Username}"));
		}

		[Fact]
		public void OnlineUserRefusesToStartACheckThatCannotRun()
		{
			OnlineUser user = new OnlineUser(5, new UrlParamParser(null));
			user.checkerLog = new Logger(LogDir, true, "Test.", ".check");
			user.TimerConfig = new Config.Timer();
			// The timer config alone is not enough: without a checker config the inner check
			// refuses to start.
			Assert.Throws<Exception>(() => user.StartInnerCheck());
			user.CheckerConfig = new Checker();
			user.CheckerConfig.WebApp = new Config.WebApp();
			user.CheckerConfig.WebApp.Url = "ftp://127.0.0.1/check";
			// An ftp address cannot be checked, so the outer check throws as well.
			Assert.Throws<Exception>(() => user.StartOuterCheck());
			user.checkerLog.Close();
		}

		private static WMSContextTool tool(string url, WMSCommandContext command)
		{
			WMSContext presentation = new WMSContext();
			presentation.SetValue("WMS_PRESENT_ORIGINAL_REQUEST_NAME", url);
			// Without a command context the tool has no request to read headers from.
			return command == null ? new WMSContextTool(new WMSContext(), presentation)
				: new WMSContextTool(new WMSContext(), presentation, command);
		}

		[Fact]
		public void GetPublishPointTakesTheFirstPathSegmentOfTheUrl()
		{
			Assert.Equal("vod", tool("rtsp://127.0.0.1:554/vod/movie.wmv?x=1", null).GetPublishPoint());
			// A URL with no folder before the file name gives "/" as its publishing point.
			Assert.Equal("/", tool("rtsp://127.0.0.1/movie.wmv", null).GetPublishPoint());
			Assert.Equal("x=1", tool("rtsp://127.0.0.1/vod/movie.wmv?x=1", null).GetOriginalParam());
			// The port is dropped from the domain.
			Assert.Equal("127.0.0.1", tool("mms://127.0.0.1:1755/vod/a.wmv", null).GetUrlDomain());
		}

		[Fact]
		public void GetHeaderLineDecodesGb2312AndGivesNullForAMissingHeader()
		{
			WMSCommandContext command = new WMSCommandContext();
			// The header's value has spaces around it and gb2312 bytes in percent form;
			// GetHeaderLine trims and decodes it to "name=中文".
			command.Request.SetValue("Cookie", new WMSHeaderLine(" name=%D6%D0%CE%C4 "));
			WMSContextTool withRequest = tool("rtsp://127.0.0.1/vod/a.wmv", command);
			Assert.Equal("name=中文", withRequest.GetHeaderLine("Cookie"));
			// WMSContext throws for a name it does not hold, so null here shows that GetHeaderLine
			// turns a missing header into null.
			Assert.Null(withRequest.GetHeaderLine("Accept-Language"));
			Assert.Null(tool("rtsp://127.0.0.1/vod/a.wmv", null).GetHeaderLine("Cookie"));
		}

		private static WebApplication webApp(string method, string path, int timeout = 5)
		{
			Config.WebApp config = new Config.WebApp();
			config.Url = "http://127.0.0.1:18091" + path;
			config.Method = method;
			config.Timeout = timeout;
			WebApplication app = new WebApplication(config);
			app.PostData = "Username=dave&Password=pw4";
			return app;
		}

		[Fact]
		public void WebApplicationSendsThePostDataByGetOrPost()
		{
			Assert.Equal("allow", webApp("get", "/auth").Run());
			Assert.Equal("allow", webApp("POST", "/auth").Run());
			Assert.Equal("allow", webApp("POST", "/auth", 1).Run());
			Assert.Equal("allow", webApp("POST", "/auth", 0).Run());
			// The lower-case "get" was sent as a GET that carried the post data.
			Assert.Contains("GET /auth Username=dave&Password=pw4 -> allow", Output);
			Assert.Throws<Exception>(() => webApp("POST", "/none").Run());
			Assert.Throws<ArgumentException>(() => webApp("POST", "").Url = "ftp://127.0.0.1/");
		}

		[Fact]
		public void CertificateLoaderReadsDerAndBase64FilesOfACertificateInTheMachineStore()
		{
			// Exportable lets the private key be copied into the machine key container below.
			X509Certificate2 pfx = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.pfx"), "test", X509KeyStorageFlags.Exportable);
			string der = Path.Combine(Dir, "test.cer"), base64 = Path.Combine(Dir, "test.b64");
			File.WriteAllBytes(der, pfx.Export(X509ContentType.Cert));
			File.WriteAllText(base64, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(pfx.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
			// The certificate is not in the machine store yet, so even a valid DER file fails to
			// load.
			Assert.Throws<Exception>(() => CertificateLoader.Load(der, "der"));

			X509Store store = new X509Store("My", StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			store.Add(pfx);
			// The private key goes where the store keeps it: the machine key container of the certificate.
			CspParameters container = new CspParameters();
			container.KeyContainerName = pfx.Thumbprint;
			container.Flags = CspProviderFlags.UseMachineKeyStore;
			RSACryptoServiceProvider key = new RSACryptoServiceProvider(container);
			// The key stays in the container after this object is released; the finally block
			// turns this off and calls Clear so the container is removed.
			key.PersistKeyInCsp = true;
			key.ImportParameters(((RSA)pfx.PrivateKey).ExportParameters(true));
			try
			{
				Assert.Equal(pfx.GetCertHashString(), CertificateLoader.Load(der, "der").GetCertHashString());
				Assert.Equal(pfx.GetCertHashString(), CertificateLoader.Load(base64, "BASE64").GetCertHashString());
				// A format name other than the two used above is refused.
				Assert.Throws<Exception>(() => CertificateLoader.Load(der, "pem"));
			}
			finally
			{
				store.Remove(pfx);
				store.Close();
				key.PersistKeyInCsp = false;
				key.Clear();
			}
		}
	}
}
