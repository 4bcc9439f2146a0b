/*
 * Tests for the shared library, each exercising one area against real files, processes or DNS on
 * this machine: INI settings, install folders and version strings, loading a module by reflection,
 * password encryption, escaping, zip extraction and the SRV lookup for the VPN server. Parallel
 * runs are disabled for the assembly because the tests share the application data folders, the
 * working directory and port 53.
 */
using System;
using System.Diagnostics;
using System.IO;
using DRARITEC;
using SyreRia.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyreRia.Common.Tests
{
	/// <summary>
	/// A module as the service host loads it: a static method returning the host's exit codes
	/// </summary>
	public static class FakeModule
	{
		/// <summary>
		/// Returns its argument so that a test can choose the exit code the host sees. Per the test
		/// below, 0 passes, 1 raises SyreRiaLogInitializationException and 2 raises
		/// SyreRiaException with code 5.
		/// </summary>
		public static int Run(int code) { return code; }
	}

	public class CommonTests
	{
		[Fact]
		public void ConfigsAreReadFromTheirIniFiles()
		{
			Directory.CreateDirectory(InstallUtils.AppDataPath);
			File.WriteAllText(Path.Combine(InstallUtils.AppDataPath, "SyreRia.UI.ini"), "[Common]\nUseHttps = False\n");
			CommonConfig.Load();
			Assert.Equal("http://", CommonConfig.WebProtocol);

			Directory.CreateDirectory(InstallUtils.AppDataCommonPath);
			ServiceConfig.AdditionalUpdateServer = "updates.example";
			ServiceConfig.Save();
			// Clearing the value in memory before Load proves that the value asserted next came
			// back from the file and not from the field.
			ServiceConfig.AdditionalUpdateServer = string.Empty;
			ServiceConfig.Load();
			Assert.Equal("updates.example", ServiceConfig.AdditionalUpdateServer);
			Assert.Contains("AdditionalUpdateServer = updates.example", File.ReadAllText(Path.Combine(InstallUtils.AppDataCommonPath, "SyreRia.Service.ini")));
			// Saving an empty server again leaves the shared service INI as the other tests expect
			// it.
			ServiceConfig.AdditionalUpdateServer = string.Empty;
			ServiceConfig.Save();
		}

		[Fact]
		public void InstallationPathIsTheHighestVersionFolder()
		{
			string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			string previous = Environment.CurrentDirectory;
			try
			{
				foreach (string version in new[] { "1.9.0.0", "2.0.0.1", "Service" })
					Directory.CreateDirectory(Path.Combine(root, "Torritec", "SyreRia", version));
				// The installation is looked up under the working directory here, as the service
				// tests also start the service with its working directory set to the temporary
				// root.
				Environment.CurrentDirectory = root;
				Assert.EndsWith(Path.Combine("Torritec", "SyreRia", "2.0.0.1"), InstallUtils.GetInstallationPath(true));
			}
			finally
			{
				Environment.CurrentDirectory = previous;
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void VersionStringsCompareAndParse()
		{
			Assert.Equal(1, InstallUtils.CompareVersion("2.0.0.1", "2.0.1.0"));
			Assert.Equal(0, InstallUtils.CompareVersion("2.0.0.1", "2.0.0.1"));
			Assert.Equal(-1, InstallUtils.CompareVersion("2.1.0.0", "2.0.9.9"));
			// "2.0" has two parts where four are required.
			Assert.Throws<ExceptionFmt>(() => InstallUtils.ParseVersionString("2.0", 4));
			// Only the "(build 7)" part is cut, so the space before it stays.
			Assert.Equal("2.0.1 ", InstallUtils.RemoveBuildFromVersionString("2.0.1 (build 7)"));
			string own = typeof(InstallUtils).Assembly.Location;
			FileVersionInfo info = FileVersionInfo.GetVersionInfo(own);
			Assert.Equal(string.Format("{0}.{1}.{2} (build {3})", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart), InstallUtils.GetDisplayVersionString());
			Assert.Equal(1, InstallUtils.CompareAssemblyVersion(own, "99.0.0.0"));
			// A missing assembly compares as older than even 0.0.0.0.
			Assert.Equal(1, InstallUtils.CompareAssemblyVersion(own + ".missing", "0.0.0.0"));
		}

		[Fact]
		public void ExecuteAssemblyMethodReportsEachFailureWithItsCode()
		{
			string own = typeof(FakeModule).Assembly.Location;
			InstallUtils.ExecuteAssemblyMethod(own, typeof(FakeModule).FullName, "Run", new object[] { 0 });
			Assert.Equal(0, Assert.Throws<SyreRiaException>(() => InstallUtils.ExecuteAssemblyMethod(own + ".missing", "X", "Run", null)).Code);
			Assert.Equal(3, Assert.Throws<SyreRiaException>(() => InstallUtils.ExecuteAssemblyMethod(own, "No.Such.Type", "Run", null)).Code);
			Assert.Equal(4, Assert.Throws<SyreRiaException>(() => InstallUtils.ExecuteAssemblyMethod(own, typeof(FakeModule).FullName, "Missing", null)).Code);
			Assert.Throws<SyreRiaLogInitializationException>(() => InstallUtils.ExecuteAssemblyMethod(own, typeof(FakeModule).FullName, "Run", new object[] { 1 }));
			Assert.Equal(5, Assert.Throws<SyreRiaException>(() => InstallUtils.ExecuteAssemblyMethod(own, typeof(FakeModule).FullName, "Run", new object[] { 2 })).Code);
		}

		[Fact]
		public void PasswordEncryptionRoundTrips()
		{
			// The text mixes a space, '$', '+', '/' and a non-ASCII letter, so the round trip
			// covers more than plain letters.
			string encrypted = CryptoUtils.EncryptString("pa$$ word+/é");
			Assert.NotEqual("pa$$ word+/é", encrypted);
			Assert.Equal("pa$$ word+/é", CryptoUtils.DecryptString(encrypted));
		}

		[Fact]
		public void SerializersEscapeAndSplit()
		{
			string escaped = Serializers.Escape(@"a;b,c\d");
			// Each of ';', ',' and '\' gets a backslash in front.
			Assert.Equal(@"a\;b\,c\\d", escaped);
			Assert.Equal(@"a;b,c\d", Serializers.Unescape(escaped));
			// Split leaves escape sequences inside a piece untouched, and a trailing separator
			// yields an empty last piece.
			Assert.Equal(new[] { "x", @"y\;z", "" }, Serializers.Split(@"x;y\;z;", ";", '\\'));
		}

		[Fact]
		public void ZipEntriesAreExtractedInsideTheTargetFolderOnly()
		{
			string dir = Path.Combine(Path.GetTempPath(), "zip-" + Guid.NewGuid().ToString("N")), zip = dir + ".zip";
			// A null NameTransform writes the entry names exactly as given, so the "../" entry
			// reaches the archive unchanged.
			using (var z = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(zip)) { NameTransform = null })
				foreach (string name in new[] { "a/b.txt", "../" + Path.GetFileName(dir) + "-out.txt" })
				{
					z.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(name));
					z.WriteByte(65);
				}
			SyreRia.Common.Utils.ExtractZipFile(zip, dir);
			Assert.Equal("A", File.ReadAllText(Path.Combine(dir, "a", "b.txt")));
			// The "../" entry would land beside the target folder, and it must not be written
			// there.
			Assert.False(File.Exists(dir + "-out.txt"));
		}

		[Fact]
		public void OpenVPNEndpointComesFromTheSrvRecord()
		{
			using (Process dnsmasq = Process.Start(new ProcessStartInfo("dnsmasq", "--keep-in-foreground --conf-file=/dev/null --no-resolv --no-hosts --user=root --listen-address=127.0.0.1 --bind-interfaces --port=53 --srv-host=_openvpn._udp.site1.boxes.example,vpn.site1.boxes.example,1194") { UseShellExecute = false }))
			{
				try
				{
					// Half a second lets dnsmasq bind its port before the lookup.
					System.Threading.Thread.Sleep(500);
					var endpoint = NetworkUtils.GetOpenVPNEndpoint("site1");
					Assert.Equal("vpn.site1.boxes.example", endpoint.Host);
					Assert.Equal(1194, endpoint.Port);
					// site2 has no record, so the lookup yields null rather than throwing.
					Assert.Null(NetworkUtils.GetOpenVPNEndpoint("site2"));
				}
				finally
				{
					// Killing dnsmasq in finally frees port 53 for the VPN tests even when an
					// assertion fails.
					dnsmasq.Kill();
				}
			}
		}
	}
}
