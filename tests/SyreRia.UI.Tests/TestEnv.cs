using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Threading;
using SyreRia.Common;
using SyreRia.UI.Common;
using SyreRia.UI.Plugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyreRiaUI.Tests
{
	/// <summary>
	/// xUnit builds one TestEnv for all classes marked [Collection("UI")] and disposes it after the
	/// last of them, so state such as UserStatusReply and ServiceRequests carries over from test to
	/// test.
	/// </summary>
	[CollectionDefinition("UI")]
	public class UICollection : ICollectionFixture<TestEnv> { }

	/// <summary>
	/// What the UI talks to: the box and site server stand-in (in this process) and, unless a test runs the
	/// real SyreRia service, a small listener in its place (HTTP on 10020, announced on the service's port pipe).
	/// </summary>
	public class TestEnv : IDisposable
	{
		/// <summary>
		/// The password the tests sign in with, and which the box data is expected to accept for
		/// the users they use.
		/// </summary>
		public const string Password = "Blue-Harbour-42";
		public readonly BoxServer.Server Box;
		private HttpListener Service;
		private Thread PipeThread;
		private volatile bool Stopping;
		/// <summary>
		/// Each entry is "METHOD path\nbody". It is filled from listener callback threads, so every
		/// access locks the list.
		/// </summary>
		public readonly List<string> ServiceRequests = new List<string>();
		/// <summary>
		/// The body the fake service returns for /UserStatus; every other path gets "ok". A test
		/// that changes it must restore it, because the environment is shared.
		/// </summary>
		public string UserStatusReply = "Update: False\nReboot: False\n";

		public TestEnv()
		{
			Directory.CreateDirectory(InstallUtils.AppDataPath);
			// The file is written before CommonConfig.Load so that the config being read already
			// says plain HTTP.
			File.WriteAllText(Path.Combine(InstallUtils.AppDataPath, "SyreRia.UI.ini"), "[Common]\nUseHttps = False\n");
			CommonConfig.Load();

			Box = new BoxServer.Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "box.ini"));
			Box.Start();

			FakeService(true);
		}

		public void FakeService(bool on)
		{
			if (on)
			{
				Service = new HttpListener();
				Service.Prefixes.Add("http://127.0.0.1:10020/");
				Service.Start();
				Service.BeginGetContext(OnServiceRequest, Service);
				Stopping = false;
				PipeThread = new Thread(DispatchServicePort) { IsBackground = true };
				PipeThread.Start();
				return;
			}
			Service.Close();
			Stopping = true;
			// Setting Stopping does not wake a thread that is blocked in WaitForConnection.
			// Connecting as a client releases that wait, so the loop sees the flag. When no server
			// instance exists, Connect(200) throws after 200 ms; the exception is swallowed and
			// the check is tried again until the thread has ended.
			while (PipeThread.IsAlive)
			{
				try
				{
					using (var pipe = new NamedPipeClientStream(".", "SyreRia.Service.DispatchWebservicePort", PipeDirection.In))
						pipe.Connect(200);
				}
				catch { }
			}
		}

		private void OnServiceRequest(IAsyncResult ar)
		{
			var listener = (HttpListener)ar.AsyncState;
			HttpListenerContext context;
			// The next receive is armed before this request is handled, so a second request is not
			// held up. Once Close has been called, EndGetContext throws and the chain ends here.
			try { context = listener.EndGetContext(ar); listener.BeginGetContext(OnServiceRequest, listener); } catch { return; }
			string body = new StreamReader(context.Request.InputStream).ReadToEnd();
			lock (ServiceRequests)
				ServiceRequests.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + "\n" + body);
			byte[] reply = System.Text.Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/UserStatus" ? UserStatusReply : "ok");
			context.Response.OutputStream.Write(reply, 0, reply.Length);
			context.Response.Close();
		}

		// the service hands its port to the UIs on this pipe, one line per connection
		private void DispatchServicePort()
		{
			// Stopping is volatile so that this thread sees the flag set by FakeService(false).
			while (!Stopping)
			{
				try
				{
					// A single instance is allowed. Each client gets one "10020" line, and the
					// instance is then disposed and a new one created for the next client.
					using (var pipe = new NamedPipeServerStream("SyreRia.Service.DispatchWebservicePort", PipeDirection.Out, 1, PipeTransmissionMode.Byte))
					{
						pipe.WaitForConnection();
						var writer = new StreamWriter(pipe);
						writer.WriteLine("10020");
						writer.Flush();
					}
				}
				catch
				{
					// Any failure, including the wake-up connection closing early, waits 100 ms
					// before the loop checks Stopping and tries again.
					Thread.Sleep(100);
				}
			}
		}

		public string[] ServiceRequestsTo(string path)
		{
			lock (ServiceRequests)
				return ServiceRequests.Where(p => p.Split(' ', '\n')[1] == path).ToArray();
		}

		/// <summary>
		/// The value of a "name: value" line of the last /UserStatus the UI sent
		/// </summary>
		public string UserStatusField(string name)
		{
			// Throws if no /UserStatus has been recorded or the field is missing. For name "key"
			// and the line "key: abc", Substring(5) gives "abc".
			var lines = ServiceRequestsTo("/UserStatus").Last().Split('\n');
			return lines.First(p => p.StartsWith(name + ": ")).Substring(name.Length + 2);
		}

		public static void WriteSettings(string login, string site = "paris")
		{
			var settings = new Settings();
			settings.Site.Name = site;
			settings.User.Login = login;
			settings.User.RememberPassword = true;
			settings.Save();
		}

		/// <summary>
		/// Polls every 50 ms and throws a TimeoutException naming what was awaited once the
		/// deadline passes.
		/// </summary>
		public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
		{
			var end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.Now > end)
					throw new TimeoutException("Waited in vain for " + what);
				Thread.Sleep(50);
			}
		}

		/// <summary>
		/// Gives this network namespace a gateway whose address reaches the box stand-in (192.0.2.2, a test
		/// address of this namespace only), as a box on the local network would be. Refused outside a private
		/// network and mount namespace (tests/run.sh).
		/// </summary>
		public static bool Gateway(bool add)
		{
			// The first test exits with 1, and the method returns false, unless both the network
			// and mount namespaces differ from those of PID 1. The veth pair joins the two test
			// addresses, and the default route goes through the far end. The fresh sysfs mount
			// makes /sys show this namespace's interfaces. Removal unmounts it and deletes
			// syreria0, which takes its peer with it.
			string script = add
				? "[ \"$(readlink /proc/self/ns/net)\" != \"$(readlink /proc/1/ns/net)\" ] && [ \"$(readlink /proc/self/ns/mnt)\" != \"$(readlink /proc/1/ns/mnt)\" ] || exit 1; "
					+ "ip link add syreria0 type veth peer name syreria1 && ip link set syreria0 up && ip link set syreria1 up && "
					+ "ip addr add 192.0.2.1/24 dev syreria0 && ip addr add 192.0.2.2/24 dev syreria1 && ip route add default via 192.0.2.2 dev syreria0 && mount -t sysfs sysfs /sys"
				: "umount /sys; ip link del syreria0";
			// The script is fed on standard input to "sh -s", so it needs no quoting as an
			// argument.
			using (var p = Process.Start(new ProcessStartInfo("sh", "-s") { UseShellExecute = false, RedirectStandardInput = true }))
			{
				p.StandardInput.WriteLine(script);
				p.StandardInput.Close();
				p.WaitForExit();
				return p.ExitCode == 0;
			}
		}

		public void Dispose()
		{
			Box.Stop();
			FakeService(false);
		}
	}

	/// <summary>
	/// The UI's platform part as a recorder: what 007 asks of the tray UI is written to Calls.
	/// </summary>
	public class RecordingFeatures : AppFeatures, IDisposable
	{
		/// <summary>
		/// Filled from UI and listener threads, so Add and CallsTo lock it.
		/// </summary>
		public readonly List<string> Calls = new List<string>();
		public PluginMessage[] Notifications = new PluginMessage[0];
		public bool Running;

		private void Add(string call)
		{
			lock (Calls)
				Calls.Add(call);
		}

		/// <summary>
		/// Matches the name followed by a space. Callbacks without arguments are stored with a
		/// trailing space, such as "NotifyNewVersionInstallation ", so they still match.
		/// </summary>
		public string[] CallsTo(string name)
		{
			lock (Calls)
				return Calls.Where(p => p.StartsWith(name + " ")).ToArray();
		}

		/// <summary>
		/// Writes settings for alice on the default site, starts the UI and fails the test unless
		/// login succeeds. The caller owns the returned instance and disposes it.
		/// </summary>
		public static RecordingFeatures LoggedIn()
		{
			TestEnv.WriteSettings("alice");
			var features = new RecordingFeatures();
			features.Start();
			Assert.True(features.Login(false, TestEnv.Password));
			return features;
		}

		public override void Start() { base.Start(); Running = true; }
		public override void Stop() { base.Stop(); Running = false; }
		/// <summary>
		/// Stops only if still running, so a UI that stopped itself, for example for an update, is
		/// not stopped a second time.
		/// </summary>
		public void Dispose() { if (Running) Stop(); }

		protected override void NotifyUpdate(PluginMessage[] pms) { Notifications = pms; }
		protected override void OpenFile(string path) { Add("OpenFile " + path); }
		protected override void NotifyNewVersionInstallation() { Add("NotifyNewVersionInstallation "); }
		/// <summary>
		/// Returns this object as the dialog handle; CloseDialogUpdatePending does not look at it.
		/// </summary>
		protected override object ShowDialogUpdatePending() { Add("ShowDialogUpdatePending "); return this; }
		protected override void CloseDialogUpdatePending(object dialog) { Add("CloseDialogUpdatePending "); }
		protected override void ShowPopup(PluginMessage[] pms)
		{
			base.ShowPopup(pms);
			// The recorded popups are joined with "|", each one as its serialized id, a space and
			// its resolution URL, read after the base class has handled the popup.
			Add("ShowPopup " + string.Join("|", pms.Select(p => p.SerializeId() + " " + p.ResolutionUrl)));
		}
		protected override void HidePopup(string plugin_name, string plugin_message_id) { Add("HidePopup " + plugin_name + "." + plugin_message_id); }
		protected override void ServicesUpdated(Plugin[] ps) { Add("ServicesUpdated " + string.Join("|", ps.Select(p => p.Name + ":" + string.Join(",", p.Items.Select(i => i.Label))))); }
		protected override void ServicesNotificationsUpdated(PluginMessage[] pms) { Add("ServicesNotificationsUpdated " + string.Join("|", pms.Select(p => p.Message))); }
		public override void SetTooltip(string text) { }
		public override void ShowDialog(string title, string content, string icon_url) { Add("ShowDialog " + title + ": " + content + " " + icon_url); }
		public override bool ShowChangePasswordDialog(string message, Settings settings) { Add("ShowChangePasswordDialog " + message); return false; }
		public override void ShowBrowser(string url, bool external, string title, int width, int height) { Add("ShowBrowser " + url); }
		public override void PrepareNetworkShares(List<NetworkShareDescription> network_shares, NetworkShareDescription user_network_share)
		{
			// the tray UI gives each share a free drive letter, the user's folder the one of the settings
			char letter = 'L';
			// Only shares without a local path take a letter, in list order. With two such shares,
			// the first gets "L:" and the second "M:". Shares that already have a path keep it and
			// use up no letter.
			foreach (var share in network_shares.Where(p => p.LocalPath == null))
				share.LocalPath = (letter++) + ":";
			user_network_share.LocalPath = Settings.User.DriveLetter;
			Add("PrepareNetworkShares " + string.Join("|", network_shares.Select(p => p.Dns + "=" + p.Access + "@" + p.Server + "\\" + p.Path)) + "|user=" + user_network_share.Access + "@" + user_network_share.Path);
		}
		public override void ConnectNetworkShare(NetworkShareDescription network_share)
		{
			// Copying LocalPath into Share marks the share as connected; DisconnectNetworkShare
			// clears it again.
			network_share.Share = network_share.LocalPath;
			Add("ConnectNetworkShare " + network_share.Name + " " + network_share.LocalPath);
		}
		public override void DisconnectNetworkShare(NetworkShareDescription network_share)
		{
			network_share.Share = null;
			Add("DisconnectNetworkShare " + network_share.Name);
		}
		protected override void HandleUserStatusResult(string[] result_lines) { Add("HandleUserStatusResult " + string.Join("|", result_lines)); }
		/// <summary>
		/// Returning false declines a new prompt, so a refused login ends after recording the
		/// message.
		/// </summary>
		protected override bool AskLogin(Settings settings, string error_message) { Add("AskLogin " + error_message); return false; }
	}
}
