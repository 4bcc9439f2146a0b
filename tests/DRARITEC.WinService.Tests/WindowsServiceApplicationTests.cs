/*
 * Launches TestProgram from this test assembly as a separate mono process, in console mode or
 * under mono-service. It checks exit codes, output and the marker file the child writes. It also
 * checks the service tools on a machine with no service manager.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DRARITEC.WinService;
using Xunit;

namespace DRARITEC.WinService.Tests
{
	public class WindowsServiceApplicationTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "winsvc-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The test assembly holds TestProgram's Main, so its file path is the program to run.
		/// </summary>
		static readonly string exe = new Uri(typeof(TestProgram).Assembly.CodeBase).LocalPath;

		public WindowsServiceApplicationTests() { Directory.CreateDirectory(dir); }
		public void Dispose() { Directory.Delete(dir, true); }

		string Marks { get { var f = Path.Combine(dir, "marks"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }

		Process Launch(string program, string args)
		{
			var info = new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
			info.EnvironmentVariables["WINSERVICE_TEST_MARKER"] = Path.Combine(dir, "marks");
			var p = Process.Start(info);
			// Closing stdin at once means the child never waits on console input.
			p.StandardInput.Close();
			return p;
		}

		Tuple<int, string> Run(string args)
		{
			using (var p = Launch("mono", "\"" + exe + "\" " + args))
			{
				var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
				Assert.True(p.WaitForExit(30000));
				return Tuple.Create(p.ExitCode, output);
			}
		}

		[Fact]
		public void ConsoleModeRunsTheApplicationBodyAndEndsTheProcess()
		{
			var ok = Run("--CONSOLE");
			Assert.True(0 == ok.Item1, ok.Item2);
			// Checked after the first run only, because later runs append to the same marker file.
			Assert.Equal("application\n", Marks);

			var thrown = Run("--CONSOLE --THROW");
			Assert.Equal(0, thrown.Item1);
			Assert.Contains("Fatal error in console mode: body failed", thrown.Item2);

			var unhandled = Run("--CONSOLE --THREAD");
			// An exception on another thread ends the process with exit code 255.
			Assert.Equal(255, unhandled.Item1);
			Assert.Contains("FATAL Error: unhandled exception", unhandled.Item2);

			var install = Run("--INSTALL");
			Assert.Equal(0, install.Item1);
			Assert.Contains("Installing service...", install.Item2);
			// Install fails without a service manager and never reports success.
			Assert.Contains("Fatal error:", install.Item2);
			Assert.DoesNotContain("Service is installed.", install.Item2);
		}

		static bool CatchesSigterm(int pid)
		{
			// Reads the process status from /proc. The SigCgt value is parsed as a hex mask of
			// caught signals, and its 0x4000 bit is tested.
			foreach (var line in File.ReadAllLines("/proc/" + pid + "/status"))
				if (line.StartsWith("SigCgt:"))
					return (Convert.ToUInt64(line.Substring(7).Trim(), 16) & 0x4000) != 0;
			return false;
		}

		[Fact]
		public void ServiceModeUnderMonoServiceStartsAndStops()
		{
			// --no-daemon keeps mono-service in the foreground, and the lock file lives in the
			// temp folder.
			using (var p = Launch("mono-service", "--no-daemon -l:" + Path.Combine(dir, "lock") + " \"" + exe + "\""))
				try
				{
					// mono-service takes SIGTERM as the stop request once it catches it (after OnStart)
					for (int i = 0; i < 300 && (Marks == "" || !CatchesSigterm(p.Id)); i++)
						Thread.Sleep(100);
					// The loop waits up to 30 s (300 × 100 ms). After it, exactly one start mark
					// must exist and the process must still be running.
					Assert.Equal("start\n", Marks);
					Assert.False(p.HasExited);
				}
				finally
				{
					using (var kill = Process.Start("kill", "-TERM " + p.Id))
						kill.WaitForExit();
					Assert.True(p.WaitForExit(30000));
					// SIGTERM runs the stop handler before the process exits.
					Assert.Equal("start\nstop\n", Marks);
				}
		}

		[Fact]
		public void ServiceToolsFailWithoutAServiceManager()
		{
			Assert.False(draritecWinServiceTools.IsServiceExist("winsvc-missing"));
			// Stopping a service that does not exist counts as success, while starting it throws.
			Assert.True(draritecWinServiceTools.StopService("winsvc-missing", 1));
			var e = Assert.Throws<ExceptionFmt>(() => draritecWinServiceTools.StartService("winsvc-missing", 1));
			Assert.StartsWith("Unable to start service winsvc-missing:", e.Message);
			Assert.Throws<Exception>(() => draritecWinServiceTools.InstallServiceEx("/x", "winsvc-missing", "x", null, false, draritecWinServiceTools.StartType.Manual));
		}
	}
}
