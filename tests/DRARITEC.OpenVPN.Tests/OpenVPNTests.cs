/*
 * Runs real openvpn processes on loopback to check the DRARITEC.OpenVPN wrapper's states,
 * addresses, traffic counters, authentication errors and its killing of leftover processes. The
 * class fixture makes a throwaway CA and server certificate with openssl in a temp folder, picks a
 * free UDP port, starts one TestServer and waits for it to reach Connected, and every test shares
 * that server. Each test makes its own TestClient, and Run stops it and deletes the temp file
 * named after its process name even when the test fails. Test parallelization is turned off, so
 * the tests use the one server in turn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DRARITEC.OpenVPN;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRARITEC.OpenVPN.Tests
{
	// Each openvpn process gets a name of its own: OpenVPN.Start kills leftovers by that name.
	class TestServer : DRARITEC.OpenVPN.Server
	{
		/// <summary>
		/// The first eight hex digits of a new GUID, giving a name such as ovt-s-3f2a9c1d.
		/// </summary>
		readonly string name = "ovt-s-" + Guid.NewGuid().ToString("N").Substring(0, 8);
		public TestServer(int port, string dir)
			: base(port, "198.18.0.0", "255.255.255.0", false, "none", Path.Combine(dir, "server.key"), Path.Combine(dir, "server.crt"), Path.Combine(dir, "ca.crt"))
		{
			SetOption("verb", 3);
		}
		protected override string GetProcessName() { return name; }
		/// <summary>
		/// Only alice with password good passes; the thrown message is what the denied-password
		/// test looks for in the client's errors.
		/// </summary>
		public override void ValidateAuthentication(ClientConnection client_connection, string username, string password)
		{
			if (username != "alice" || password != "good")
				throw new Exception("Bad user or password");
		}
	}

	class TestClient : ClientUserPassword
	{
		readonly string name = "ovt-c-" + Guid.NewGuid().ToString("N").Substring(0, 8);
		public readonly List<State> States = new List<State>();
		public TestClient(int port, string ca_file, string password) : base("127.0.0.1", port, ca_file, "alice", password)
		{
			SetOption("verb", 3);
			// State changes are raised while the tests read the list, so both sides lock States.
			StateChanged += (s, e) => { lock (States) States.Add(e.NewState); };
		}
		protected override string GetProcessName() { return name; }
		/// <summary>
		/// Polls every 100 ms until the condition holds or the time runs out, so 30 seconds gives
		/// about 300 checks; it returns false rather than throwing, so the caller's assert can
		/// print the states.
		/// </summary>
		public bool WaitFor(Func<List<State>, bool> condition, int seconds)
		{
			for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
				lock (States) if (condition(States)) return true;
			return false;
		}
	}

	public class OpenVpnFixture : IDisposable
	{
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "ovt-" + Guid.NewGuid().ToString("N"));
		public readonly int Port;
		internal readonly TestServer Server;
		internal readonly List<ClientConnection> Connected = new List<ClientConnection>();
		internal readonly List<State> ClientStates = new List<State>();
		public int TrafficEvents;

		static void OpenSsl(string dir, string args)
		{
			// Stderr is read to the end before WaitForExit, so a full pipe cannot stall openssl;
			// any nonzero exit fails the fixture.
			using (var p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }))
			{
				p.StandardError.ReadToEnd();
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);
			}
		}

		public OpenVpnFixture()
		{
			Directory.CreateDirectory(Dir);
			// A P-256 key, with -nodes leaving it unencrypted so openvpn can read it without a
			// passphrase.
			const string ec = "-newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes";
			OpenSsl(Dir, "req -x509 " + ec + " -keyout ca.key -out ca.crt -subj /CN=test-ca -days 2");
			OpenSsl(Dir, "req " + ec + " -keyout server.key -out server.csr -subj /CN=server");
			// Marks the server certificate as not a CA and limits it to server authentication.
			File.WriteAllText(Path.Combine(Dir, "ext"), "basicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n");
			OpenSsl(Dir, "x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -days 2 -extfile ext");

			// Binding to port 0 lets the OS choose a free UDP port; the probe is closed before the
			// server binds, so the port is only likely to be free.
			using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
				Port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
			Server = new TestServer(Port, Dir);
			// Every connection state is logged, but each connection joins Connected once, so its
			// TrafficUpdated handler is attached once and each update adds one to TrafficEvents.
			Server.ClientStateChanged += (s, e) =>
			{
				lock (ClientStates)
					ClientStates.Add(e.Connection.State);
				lock (Connected)
					if (e.Connection.State == State.Connected && !Connected.Contains(e.Connection))
					{
						Connected.Add(e.Connection);
						e.Connection.TrafficUpdated += (s2, e2) => Interlocked.Increment(ref TrafficEvents);
					}
			};
			var up = new ManualResetEvent(false);
			Server.StateChanged += (s, e) => { if (e.NewState == State.Connected) up.Set(); };
			Server.Start();
			// Waits up to 30 seconds for the server to report Connected.
			Assert.True(up.WaitOne(30000), "openvpn server did not come up");
		}

		public void Dispose()
		{
			Server.Stop();
			File.Delete(Path.Combine(Path.GetTempPath(), Server.ProcessName));
			Directory.Delete(Dir, true);
		}
	}

	public class OpenVPNTests : IClassFixture<OpenVpnFixture>
	{
		readonly OpenVpnFixture fx;
		public OpenVPNTests(OpenVpnFixture fx) { this.fx = fx; }

		/// <summary>
		/// The finally block stops the client and removes its file even when an assert throws, so
		/// the next test does not find this client on the shared server.
		/// </summary>
		static void Run(TestClient client, Action<TestClient> body)
		{
			try { body(client); }
			finally
			{
				client.Stop();
				File.Delete(Path.Combine(Path.GetTempPath(), client.ProcessName));
			}
		}

		[Fact]
		public void ClientWithUserPasswordConnectsAndReportsStateAndTraffic()
		{
			Run(new TestClient(fx.Port, Path.Combine(fx.Dir, "ca.crt"), "good"), client =>
			{
				client.Start();
				Assert.True(client.WaitFor(s => s.Contains(State.Connected), 30), string.Join(",", client.States));
				// openvpn reports GET_CONFIG only when it has to wait for the pushed options: allowed after Authenticating, not required.
				Assert.Equal(new[] { State.Connecting, State.Wait, State.Authenticating, State.AssigningAddress, State.Connected },
					client.States.Take(6).Where((s, i) => i != 3 || s != State.GettingConfiguration).Take(5).ToArray());
				Assert.Equal(IPAddress.Parse("198.18.0.2"), client.VPNAddress);
				Assert.Equal(IPAddress.Loopback, client.RemoteAddress);

				// Single fails if any earlier client is still connected.
				var connection = fx.Server.Clients.Single();
				Assert.Equal("alice", connection.Username);
				Assert.Equal(IPAddress.Parse("198.18.0.2"), connection.VPNAddress);
				Assert.Equal(IPAddress.Loopback, connection.Address);

				// Up to 100 waits of 100 ms, about 10 seconds, until the client has received bytes
				// and the server has raised a traffic event.
				for (int i = 0; i < 100 && (client.InBytes == 0 || fx.TrafficEvents == 0); i++)
					Thread.Sleep(100);
				Assert.True(client.InBytes > 0 && client.OutBytes > 0);
				Assert.True(fx.TrafficEvents > 0);
				// the connection, once Connected, stays so when the server reports its address
				lock (fx.ClientStates)
					Assert.Equal(new[] { State.Connected }, fx.ClientStates.SkipWhile(s => s != State.Connected).Distinct().ToArray());

				client.Stop();
				Assert.True(client.WaitFor(s => s.Last() == State.Disconnected, 10));
			});
		}

		[Fact]
		public void DeniedPasswordRaisesErrorAndLostManagementRestartsOpenvpn()
		{
			Run(new TestClient(fx.Port, Path.Combine(fx.Dir, "ca.crt"), "bad"), client =>
			{
				var errors = new List<string>();
				client.Error += (s, e) => { lock (errors) errors.Add(e.Exception.Message); };
				client.Start();
				// openvpn exits on the auth failure; the class starts it again and it asks for hold release anew
				bool restarted = client.WaitFor(s => s.IndexOf(State.Disconnected) >= 0 && s.LastIndexOf(State.Connecting) > s.IndexOf(State.Disconnected), 40);
				// openvpn keeps being restarted: the lists are read under their locks
				lock (client.States)
				{
					Assert.True(restarted, string.Join(",", client.States));
					// With the bad password, no restart may ever reach Connected.
					Assert.DoesNotContain(State.Connected, client.States);
				}
				lock (errors)
					Assert.Contains(errors, m => m.StartsWith("Authentication failed: ") && m.Contains("Bad user or password"));
			});
		}

		[Fact]
		public void StartRefusesMissingCertificate()
		{
			// The CA file does not exist, and Assert.Throws requires exactly System.Exception with
			// this message.
			Run(new TestClient(fx.Port, Path.Combine(fx.Dir, "none.crt"), "good"), client =>
				Assert.Equal("Certificate " + Path.Combine(fx.Dir, "none.crt") + " not found", Assert.Throws<Exception>(() => client.Start()).Message));
		}

		[Fact]
		public void KillRemainingInstancesEndsItsLeftoverWhileOtherProcessesComeAndGo()
		{
			var name = "ovt-k-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			var copy = Path.Combine(Path.GetTempPath(), name);
			// A copy of sleep under the unique name, so the leftover process carries that name.
			File.Copy("/bin/sleep", copy);
			var stop = false;
			// Keeps starting short-lived processes so that processes appear and exit while
			// KillRemainingInstances looks through them.
			var churn = new Thread(() => { while (!stop) using (var p = Process.Start("/bin/true")) p.WaitForExit(); });
			using (var leftover = Process.Start(copy, "60"))
				try
				{
					churn.Start();
					// Twenty calls while the churn runs; the leftover must then exit within 5
					// seconds.
					for (int i = 0; i < 20; i++)
						OpenVPN.KillRemainingInstances(name);
					Assert.True(leftover.WaitForExit(5000));
				}
				finally
				{
					// The churn loop reads this flag, and Join waits for its last process to end
					// before the copy is deleted.
					stop = true;
					churn.Join();
					if (!leftover.HasExited) leftover.Kill();
					File.Delete(copy);
				}
		}
	}
}
