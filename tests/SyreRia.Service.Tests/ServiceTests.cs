/*
 * End-to-end tests of the service host: it cleans up at start, answers /UserStatus, hands its port
 * out over a named pipe, moves to the next port when one is taken, reads many adapters' driver
 * versions, and stops and starts under mono-service. Each test builds its own ServiceRun. The
 * tests depend on ports 10020 and up, so they never run in parallel.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SyreRia.Service.Tests
{
	public class ServiceTests
	{
		private static string ReadPortFromPipe()
		{
			// The service writes its webservice port as one line to this pipe. A connect that
			// waits more than 5 seconds throws.
			using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "SyreRia.Service.DispatchWebservicePort", PipeDirection.In, PipeOptions.None))
			{
				pipe.Connect(5000);
				return new StreamReader(pipe).ReadLine();
			}
		}

		[Fact]
		public void HostLoadsItsModuleAnswersUserStatusAndStopsOnExit()
		{
			using (ServiceRun run = new ServiceRun())
			{
				// A stale version folder, an old setup log and a reboot marker are planted before
				// start. The checks further down show that the service removes all three.
				Directory.CreateDirectory(Path.Combine(run.Install, "1.0.0.0"));
				File.WriteAllText(Path.Combine(run.Install, "SyreRia.Setup-1.0.0.0.log"), "old setup log");
				File.WriteAllText(Path.Combine(run.Install, ".reboot_required"), "");
				run.Start().WaitFor("Successfully started webservice on port 10020");

				string status = ServiceRun.UserStatus("alice");
				Assert.Contains("VPNDriversVersions:", status);
				Assert.Contains("Update: False", status);
				Assert.Contains("Version: 2.0.0.1", status);
				// True comes from the marker planted before start, although the marker is gone by
				// the time of the checks below.
				Assert.EndsWith("Reboot: True\r\n", status);
				Assert.Equal("Error: Missing 'server_dns' parameter\r\n", ServiceRun.Post("/UserStatus", "key: k\ncomputer_account: bob\ncomputer_culture: fr-FR\nwebservice_port: 10051\nuser_login: bob\n"));
				// This body lacks server_dns as well, yet the port error is the one returned, so
				// the port value is checked first.
				Assert.Equal("Error: Invalid value for 'webservice_port' parameter\r\n", ServiceRun.Post("/UserStatus", "key: k\ncomputer_account: bob\ncomputer_culture: fr-FR\nwebservice_port: x\n"));
				Assert.Equal("10020", ReadPortFromPipe());

				Assert.False(Directory.Exists(Path.Combine(run.Install, "1.0.0.0")));
				Assert.False(File.Exists(Path.Combine(run.Install, "SyreRia.Setup-1.0.0.0.log")));
				Assert.False(File.Exists(Path.Combine(run.Install, ".reboot_required")));
				Assert.Equal(0, run.Exit());
				Assert.Contains("Stopping application", run.Output);
			}
		}

		[Fact]
		public void TakesTheNextFreePortAndHandsItOut()
		{
			// With 10020 held, the service must take 10021 and hand out 10021 through the pipe.
			TcpListener taken = new TcpListener(IPAddress.Loopback, 10020);
			taken.Start();
			try
			{
				using (ServiceRun run = new ServiceRun())
				{
					run.Start().WaitFor("Successfully started webservice on port 10021");
					Assert.Equal("10021", ReadPortFromPipe());
					Assert.EndsWith("Reboot: False\r\n", ServiceRun.UserStatus("alice", port: 10021));
					run.Exit();
				}
			}
			finally
			{
				taken.Stop();
			}
		}

		[Fact]
		public void ReadsTheDriverVersionsOfAThousandAdapters()
		{
			// tapinstall then writes more than a pipe holds
			string batch = Path.GetTempFileName();
			// A thousand tun devices, many1 to many1000, are added in one ip batch.
			File.WriteAllLines(batch, Enumerable.Range(1, 1000).Select(i => "tuntap add dev many" + i + " mode tun"));
			ServiceRun.Run("/sbin/ip", "-batch " + batch);
			try
			{
				using (ServiceRun run = new ServiceRun())
				{
					run.Start().WaitFor("Successfully started webservice");
					// The list shows one version per adapter, joined by ", ".
					Assert.Contains("VPNDriversVersions: 9.0.0.21, 9.0.0.21,", ServiceRun.UserStatus("alice"));
					run.Exit();
				}
			}
			finally
			{
				// The same devices are deleted in finally, so they never outlive the test.
				File.WriteAllLines(batch, Enumerable.Range(1, 1000).Select(i => "tuntap del dev many" + i + " mode tun"));
				ServiceRun.Run("/sbin/ip", "-batch " + batch);
				File.Delete(batch);
			}
		}

		[Fact]
		public void RunsStopsAndStartsAgainUnderMonoService()
		{
			// as the README starts and stops it: run-service.sh --service leaves mono-service in the background in run/
			string lock_file = Path.Combine(ServiceRun.Top, "run", "SyreRia.Service.lock");
			string stopping = Regex.Escape("[SyreRia.Service] Stopping application...");
			// The number of stop lines already in the shared log, so each pass can expect exactly
			// one more.
			int stops = File.Exists(ServiceRun.LogFile) ? Regex.Matches(ServiceRun.ReadShared(ServiceRun.LogFile), stopping).Count : 0;
			for (int start = 1; start <= 2; start++)
			{
				ServiceRun.Run("/bin/sh", Path.Combine(ServiceRun.Top, "run-service.sh") + " --service");
				string status = null;
				// Until the service listens, the post fails with WebException, so it is retried
				// every 500 ms for up to 30 seconds.
				for (DateTime end = DateTime.Now.AddSeconds(30); status == null && DateTime.Now < end; Thread.Sleep(500))
					try { status = ServiceRun.UserStatus("alice"); } catch (WebException) { }
				// Under mono-service, the lock file holds the process id.
				string pid = File.ReadAllText(lock_file).Trim();
				// The kill comes before the status assertion, so the service is stopped even when
				// that assertion fails.
				ServiceRun.Run("/bin/kill", pid);
				Assert.Contains("Reboot: False", status);
				// The loop waits until /proc no longer lists the pid, and fails after 30 seconds.
				for (DateTime end = DateTime.Now.AddSeconds(30); Directory.Exists("/proc/" + pid); Thread.Sleep(200))
					Assert.True(DateTime.Now < end, "service did not stop");
				Assert.Equal(stops + start, Regex.Matches(ServiceRun.ReadShared(ServiceRun.LogFile), stopping).Count);
			}
		}
	}
}
