/*
 * Runs the service's update job against the box and update server from stubs/BoxServer on this
 * machine. StartBox sets the version and path the server offers. Each test waits for given
 * requests or log lines, checks the Update flag in /UserStatus, and checks whether a setup
 * appeared in the run's own tmp folder. The box is stopped in finally whatever the outcome.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SyreRia.Service.Tests
{
	/// <summary>
	/// The service's update job against the box and update server stand-in (stubs/BoxServer) on this machine
	/// </summary>
	public class UpdateTests
	{
		private static BoxServer.Server StartBox(string version, string path = "Windows")
		{
			// the service asks the box in plain HTTP, as the setting the code reads says
			string app_data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torritec", "SyreRia");
			// The UI's INI file in the user's ApplicationData carries UseHttps = False.
			Directory.CreateDirectory(app_data);
			File.WriteAllText(Path.Combine(app_data, "SyreRia.UI.ini"), "[Common]\nUseHttps = False\n");
			// box.ini from the test's data folder holds the rest of the server's settings, and
			// only the update version and path are overridden.
			BoxServer.Server box = new BoxServer.Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "box.ini"));
			box.Data.Update.Version = version;
			box.Data.Update.Path = path;
			box.Start();
			return box;
		}

		private static string Setup(ServiceRun run, string name)
		{
			// A setup path in a run's own tmp folder only means something for runs started with
			// own_temp: true.
			return Path.Combine(run.Folder, "tmp", name);
		}

		[Fact]
		public void NewerVersionIsDownloadedReportedAndInstalled()
		{
			BoxServer.Server box = StartBox("2.0.1.0", "Windows/stable");
			try
			{
				using (ServiceRun run = new ServiceRun())
				{
					run.Start(own_temp: true).WaitFor("Successfully started webservice");
					ServiceRun.UserStatus("alice");
					run.WaitFor("The new version of the SyreRia has been successfully downloaded");
					WaitForRequest(box, "Setup downloads.vendor.example/SyreRia/Windows/stable/SyreRia_Setup.exe");
					string status = ServiceRun.UserStatus("alice");
					Assert.Contains("Update: True", status);
					Assert.Contains("Version: 2.0.0.1", status);

					ServiceRun.Post("/InstallUpdate", string.Empty);
					// Installing makes the service exit.
					Assert.True(run.Process.WaitForExit(30000), run.Output);
					// Polls for the setup's marker file for up to 10 seconds.
					for (int i = 0; i < 100 && !File.Exists(Setup(run, "SyreRia_Setup.ran")); i++)
						System.Threading.Thread.Sleep(100);
					// The marker holds the arguments the setup was started with, here only /S.
					Assert.Equal("/S", File.ReadAllText(Setup(run, "SyreRia_Setup.ran")));
				}
			}
			finally
			{
				box.Stop();
			}
		}

		private static void WaitForRequest(BoxServer.Server box, string request)
		{
			// Polls for up to 30 seconds. Requests is locked because the server adds to it from
			// its own threads.
			for (int i = 0; i < 300; i++, System.Threading.Thread.Sleep(100))
				lock (box.Requests)
					if (box.Requests.Contains(request))
						return;
			throw new TimeoutException("Box was not asked " + request);
		}

		[Theory]
		[InlineData("2.0.0.1", null)]
		[InlineData("3.0.0.0", "skipping it as it is a new release")]
		public void SameVersionOrOtherReleaseIsNotTaken(string version, string logged)
		{
			BoxServer.Server box = StartBox(version);
			try
			{
				using (ServiceRun run = new ServiceRun())
				{
					run.Start(own_temp: true).WaitFor("Successfully started webservice");
					ServiceRun.UserStatus("alice");
					// the box is asked first, then the vendor's server of the release target
					WaitForRequest(box, "Setup site1.mybox.example/SyreRia/Windows/SyreRia_Setup.version");
					WaitForRequest(box, "Setup downloads.vendor.example/SyreRia/Windows/stable/SyreRia_Setup.version");
					if (logged != null)
						run.WaitFor(logged);
					Assert.Contains("Update: False", ServiceRun.UserStatus("alice"));
					Assert.False(File.Exists(Setup(run, "SyreRia_Setup.exe")));
				}
			}
			finally
			{
				box.Stop();
			}
		}

		[Fact]
		public void UnreachableBoxIsRetriedLaterAndNothingIsDownloaded()
		{
			// No box is started here, so the version request fails and the service logs that it
			// will try again later.
			using (ServiceRun run = new ServiceRun())
			{
				run.Start(own_temp: true).WaitFor("Successfully started webservice");
				ServiceRun.UserStatus("alice");
				run.WaitFor("Failed to retrieve KiBox services version string");
				Assert.Contains("Update: False", ServiceRun.UserStatus("alice"));
				Assert.False(File.Exists(Setup(run, "SyreRia_Setup.exe")));
			}
		}

		[Fact]
		public void WithTwoUsersBothUIsAreWarnedBeforeTheInstall()
		{
			BoxServer.Server box = StartBox("2.0.1.0");
			try
			{
				// Two UIs, on ports 10050 and 10051, each registered by its own UserStatus call.
				using (UiListener alice = new UiListener())
				using (UiListener bob = new UiListener(10051))
				using (ServiceRun run = new ServiceRun())
				{
					run.Start(own_temp: true).WaitFor("Successfully started webservice");
					ServiceRun.UserStatus("alice");
					ServiceRun.UserStatus("bob", 10051);
					run.WaitFor("dispatching the UpdatePending event");
					// The event id as an integer, as the listener records it.
					string warning = "/SyreRia.UI/NotifyEvent id=" + (int)SyreRia.Common.NotifyEvent.WarningRebootNeeded;
					// Waits for up to 10 seconds until each UI has received the warning under its
					// own key.
					for (int i = 0; i < 100 && !(alice.Events.Any(e => e.StartsWith(warning + " key=key-alice")) && bob.Events.Any(e => e.StartsWith(warning + " key=key-bob"))); i++)
						System.Threading.Thread.Sleep(100);
					Assert.Contains(alice.Events, e => e.StartsWith(warning + " key=key-alice"));
					Assert.Contains(bob.Events, e => e.StartsWith(warning + " key=key-bob"));
				}
			}
			finally
			{
				box.Stop();
			}
		}
	}
}
