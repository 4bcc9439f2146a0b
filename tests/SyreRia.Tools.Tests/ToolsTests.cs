using System;
using System.Diagnostics;
using System.IO;
using SyreRia.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyreRia.Tools.Tests
{
	// Runs the tools as a user does (mono X.exe /Switch), each in its own PID namespace so that their
	// kill-by-name paths see only the processes the test starts, with ApplicationData in a temp folder.
	public class ToolsTests : IDisposable
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		static readonly string Home = Path.Combine(Path.GetTempPath(), "syreria-tools-" + Guid.NewGuid().ToString("N"));
		static readonly string LogDir = Path.Combine(Home, "Torritec", "SyreRia");

		static string Run(string script)
		{
			Directory.CreateDirectory(LogDir);
			var psi = new ProcessStartInfo("unshare", "--pid --fork --mount-proc sh -c 'exec 2>&1; " + script + "'")
			{ UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Bin };
			psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Home;
			using (var p = Process.Start(psi))
			{
				var output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}

		public void Dispose()
		{
			if (Directory.Exists(Home))
				Directory.Delete(Home, true);
		}

		[Fact]
		public void RecoverPassword_PrintsThePasswordCryptoUtilsEncrypted()
		{
			var encrypted = CryptoUtils.EncryptString("S3cret-pw!");
			Assert.Contains("Password is: S3cret-pw!", Run("mono SyreRia.InstallUtils.exe /RecoverPassword " + encrypted));
		}

		[Fact]
		public void UsageAndUnknownSwitch_AreLoggedToConsoleAndFile()
		{
			Assert.Contains("/CheckStopUI", Run("mono SyreRia.UI.Utils.exe"));
			Assert.Contains("Unsupported command line argument: /Bogus", Run("mono SyreRia.UI.Utils.exe /Bogus"));
			Assert.Contains("Unsupported command line argument: /Bogus", File.ReadAllText(Path.Combine(LogDir, "SyreRia.UI.Utils.log")));
			Assert.Contains("/UninstallTAPI", Run("mono SyreRia.InstallUtils.exe"));
			// /RecoverPassword without its value is not taken as the command
			Assert.Contains("Unsupported command line argument: /RecoverPassword", Run("mono SyreRia.InstallUtils.exe /RecoverPassword"));
			Assert.Contains("/RecoverPassword", File.ReadAllText(Path.Combine(LogDir, "SyreRia.Install.Utils.log")));
		}

		[Fact]
		public void CheckStopUI_KillsAUiThatDoesNotEnd()
		{
			var ok = Run("mono SyreRia.UI.Utils.exe /CheckStopUI");
			Assert.Contains("Detected 0 remaining instance(s) of SyreRia.UI (bin) during pass #1", ok);
			Assert.DoesNotContain("Killing", ok);

			// A copied sleep named like the UI process stands for a UI that never ends
			var ui = Path.Combine(Home, "SyreRia.UI.Windows");
			File.Copy("/bin/sleep", ui, true);
			var output = Run(ui + " 300 & p=$!; mono SyreRia.UI.Utils.exe /CheckStopUI; kill $p 2>/dev/null; wait $p; echo exit=$?");
			Assert.Contains("Detected 1 remaining instance(s) of SyreRia.UI (bin) during pass #12", output);
			Assert.Contains("Killing them...", output);
			Assert.Contains("exit=137", output);
		}
	}
}
