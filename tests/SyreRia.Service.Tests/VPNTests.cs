/*
 * A class fixture brings up a tun device named tap0901, dnsmasq with site1's SRV and host records,
 * and an openvpn server, and the tests drive /StartVPN and /StopVPN. They follow the states the
 * service posts to a UiListener. VPNWithoutAdapterTests has no fixture, and since tests in this
 * assembly do not run in parallel, no tap0901 exists while it runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Web;
using SyreRia.Common;
using Xunit;

namespace SyreRia.Service.Tests
{
	/// <summary>
	/// A TAP-like adapter, the SRV record of site1 (dnsmasq) and the stand-in VPN server (openvpn), all on this machine
	/// </summary>
	public sealed class VPNBox : IDisposable
	{
		private readonly Process dnsmasq, server;

		public VPNBox()
		{
			// This device is the adapter the service connects through.
			ServiceRun.Run("/sbin/ip", "tuntap add dev tap0901 mode tun");
			ServiceRun.Run("/sbin/ip", "addr add 198.18.1.1/32 dev tap0901");
			dnsmasq = Process.Start(new ProcessStartInfo("dnsmasq", "--keep-in-foreground --conf-file=/dev/null --no-resolv --no-hosts --user=root --listen-address=127.0.0.1 --bind-interfaces --port=53 --srv-host=_openvpn._udp.site1.boxes.example,vpn.site1.boxes.example,1194 --host-record=vpn.site1.boxes.example,127.0.0.1") { UseShellExecute = false });
			server = Process.Start(new ProcessStartInfo("openvpn", "--config server.conf") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.Combine(ServiceRun.Top, "stubs", "VPNServer") });
			// Blocks until the server prints its first line, so the tests start only after openvpn
			// is running.
			server.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			server.Kill();
			dnsmasq.Kill();
			// Waits for openvpn to exit before the adapter is deleted.
			server.WaitForExit();
			ServiceRun.Run("/sbin/ip", "tuntap del dev tap0901 mode tun");
		}
	}

	public class VPNTests : IClassFixture<VPNBox>
	{
		public static string StartVPN(string dns, string login, string password)
		{
			// The body is "dns&login&encrypted password". Each part is URL-encoded, so a '&' or
			// '+' inside a part cannot split or change the body.
			return ServiceRun.Post("/StartVPN", string.Format("{0}&{1}&{2}", HttpUtility.UrlEncode(dns), HttpUtility.UrlEncode(login), HttpUtility.UrlEncode(CryptoUtils.EncryptString(password))));
		}

		internal static string State(VPNStatus status, VPNError error)
		{
			// Formats a state the way the listener records it. Connected with no error becomes
			// "4;0", as the test below asserts.
			return string.Format("{0};{1}", (int)status, (int)error);
		}

		[Fact]
		public void StartVPNConnectsAndStopVPNDisconnects()
		{
			using (UiListener ui = new UiListener())
			using (ServiceRun run = new ServiceRun())
			{
				run.Start().WaitFor("Successfully started webservice");
				ServiceRun.UserStatus("alice");
				StartVPN("site1", "alice", "S3cret+pw/1");
				ui.WaitForStates(State(VPNStatus.Initializing, VPNError.None), State(VPNStatus.Connecting, VPNError.None), State(VPNStatus.Connected, VPNError.None));
				Assert.Contains("/SyreRia.UI/NotifyEvent id=" + (int)NotifyEvent.VPNStatusChanged + " key=key-alice 4;0", ui.Events);
				// a second start while connected stops the running client before the new one comes up
				StartVPN("site1", "alice", "S3cret+pw/1");
				ui.WaitForStates(State(VPNStatus.Connected, VPNError.None), State(VPNStatus.Disconnected, VPNError.None), State(VPNStatus.Initializing, VPNError.None), State(VPNStatus.Connected, VPNError.None));
				ServiceRun.Post("/StopVPN", string.Empty);
				// The earlier Connected state is already in the history, so only the new
				// Disconnected state is still awaited.
				ui.WaitForStates(State(VPNStatus.Connected, VPNError.None), State(VPNStatus.Disconnected, VPNError.None));
				run.Exit();
			}
		}

		[Fact]
		public void ServiceReportsEachVPNError()
		{
			using (UiListener ui = new UiListener())
			using (UiListener ui2 = new UiListener(10051))
			using (ServiceRun run = new ServiceRun())
			{
				run.Start().WaitFor("Successfully started webservice");
				ServiceRun.UserStatus("alice");
				// A wrong password fails authentication while the state is still Connecting.
				StartVPN("site1", "alice", "wrong password");
				ui.WaitForStates(State(VPNStatus.Initializing, VPNError.None), State(VPNStatus.Connecting, VPNError.AuthFailure));
				ServiceRun.Post("/StopVPN", string.Empty);

				// site2 has no SRV record, so the server address cannot be resolved.
				StartVPN("site2", "alice", "S3cret+pw/1");
				ui.WaitForStates(State(VPNStatus.Initializing, VPNError.None), State(VPNStatus.Disconnected, VPNError.VPNServerIPResolutionFailure));

				ServiceRun.UserStatus("bob", 10051);
				StartVPN("site1", "bob", "bob-password");
				// Bob's failed connection is reported to both UIs, each on its own port.
				ui2.WaitForStates(State(VPNStatus.Disconnected, VPNError.ConnectionFailure));
				ui.WaitForStates(State(VPNStatus.Disconnected, VPNError.ConnectionFailure));
				run.Exit();
			}
		}
	}

	/// <summary>
	/// No fixture here, so no tap0901 exists and the start fails at the adapter check.
	/// </summary>
	public class VPNWithoutAdapterTests
	{
		[Fact]
		public void NoTapAdapterIsReported()
		{
			using (UiListener ui = new UiListener())
			using (ServiceRun run = new ServiceRun())
			{
				run.Start().WaitFor("Successfully started webservice");
				ServiceRun.UserStatus("alice");
				VPNTests.StartVPN("site1", "alice", "S3cret+pw/1");
				ui.WaitForStates(VPNTests.State(VPNStatus.Initializing, VPNError.None), VPNTests.State(VPNStatus.Disconnected, VPNError.MissingTAPDevice));
				run.Exit();
			}
		}
	}
}
