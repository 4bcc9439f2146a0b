/*
 * Runs the tray UI's logic through RecordingFeatures against the shared TestEnv, checking what the
 * UI sends to the fake service and the box server and which callbacks it makes. The tests cover
 * login and password storage, the user status exchange, the UI's own HTTP listener, VPN start and
 * stop by location, network drives, and the site and plugin lists. Several tests use the
 * webservice port and key that the UI last posted in /UserStatus to call back into its listener.
 * Because the environment is shared and tests do not run in parallel, every test that changes the
 * fake service, its reply or the network restores it in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SyreRia.Common;
using SyreRia.UI.Common;
using SyreRia.UI.Common.Resources;
using SyreRia.UI.Plugin;
using Xunit;
using CryptoUtils = SyreRia.Common.CryptoUtils;

namespace SyreRiaUI.Tests
{
	// J10 to J15: the tray UI's own logic, driven through AppFeatures as the tray UI drives it
	[Collection("UI")]
	public class UITests
	{
		private readonly TestEnv Env;

		public UITests(TestEnv env)
		{
			Env = env;
		}

		private string Post(string path, int id, string data, string key = null, string extra = "")
		{
			// Calls the UI's listener on the port it last reported. For example,
			// Post("/HidePopup", 0, "Mail.8") requests "/HidePopup?id=0&key=<key>" with body
			// "Mail.8". It needs at least one recorded /UserStatus, and extra is appended to the
			// query as given.
			return NetworkUtils.ExecuteLocalClientWebRequest(int.Parse(Env.UserStatusField("webservice_port")), string.Format("{0}?id={1}&key={2}{3}", path, id, key ?? Env.UserStatusField("key"), extra), data);
		}

		[Fact]
		public void LoginSavesTheSettingsWithThePasswordEncrypted()
		{
			using (var features = new RecordingFeatures())
			{
				User user = null;
				// The handler is attached before Start so that the login event cannot be missed.
				features.UserLogin += (settings, u) => user = u;
				features.Start();
				TestEnv.WriteSettings("alice");

				Assert.True(features.Login(false, TestEnv.Password));

				Assert.Equal("Alice Martin", user.FirstName + " " + user.LastName);
				// The stored value must differ from the clear text yet decrypt back to it, which
				// shows the settings file holds it encrypted.
				string stored = Regex.Match(File.ReadAllText(Path.Combine(InstallUtils.AppDataPath, "SyreRia.UI.xml")), "<Password>(.*)</Password>").Groups[1].Value;
				Assert.NotEqual(TestEnv.Password, stored);
				Assert.Equal(TestEnv.Password, CryptoUtils.DecryptString(stored));
				Assert.Empty(features.CallsTo("AskLogin"));
			}
		}

		[Fact]
		public void RefusedSignInsAskAgainAndAWeakPasswordAsksForAChange()
		{
			using (var features = new RecordingFeatures())
			{
				TestEnv.WriteSettings("bob");
				// "bob" is refused as too simple. Because the recorder's change dialog returns
				// false, this login records no AskLogin, so the four messages checked below come
				// from the four later logins, in order.
				Assert.False(features.Login(false, "bob"));
				Assert.Equal(new[] { "ShowChangePasswordDialog " + ApplicationStrings.MsgPasswordTooSimple }, features.CallsTo("ShowChangePasswordDialog"));

				Assert.False(features.Login(false, "Wrong-Password-1"));
				TestEnv.WriteSettings("admin");
				Assert.False(features.Login(false, "Admin-Tower-99"));
				TestEnv.WriteSettings("nobody");
				Assert.False(features.Login(false, "Any-Password-1"));
				// A site name the box does not know is reported as a network error rather than as
				// a bad login.
				TestEnv.WriteSettings("alice", "nowhere");
				Assert.False(features.Login(false, TestEnv.Password));

				Assert.Equal(new[] { ApplicationStrings.MsgAuthenticateInvalidUserOrPassword, ApplicationStrings.MsgAuthenticateNoAdministratorUser,
					ApplicationStrings.MsgAuthenticateInvalidUser, ApplicationStrings.MsgAuthenticateNetworkError }.Select(p => "AskLogin " + p), features.CallsTo("AskLogin"));
			}
		}

		[Fact]
		public void ChangePasswordKeepsTheNewOneEncryptedAndRefusesASimpleOne()
		{
			TestEnv.WriteSettings("alice");
			var settings = Settings.Load();
			settings.User.DecryptedPassword = TestEnv.Password;

			Assert.Equal(ChangeUserPasswordResult.ErrorPasswordTooSimple, settings.ChangeUserPassword("abc"));
			Assert.Equal(ChangeUserPasswordResult.Success, settings.ChangeUserPassword("Green-Garden-58"));
			try
			{
				Assert.Equal("Green-Garden-58", CryptoUtils.DecryptString(Settings.Load().User.Password));
				// This copy is loaded after the change but told the old password, so the change
				// request it makes must fail.
				var stale = Settings.Load();
				stale.User.DecryptedPassword = TestEnv.Password;
				Assert.Equal(ChangeUserPasswordResult.Error, stale.ChangeUserPassword("Other-Garden-77"));
			}
			finally
			{
				// The password is restored through the first settings object, which holds the new
				// one, so later tests can still sign in with Password.
				Assert.Equal(ChangeUserPasswordResult.Success, settings.ChangeUserPassword(TestEnv.Password));
			}
		}

		[Fact]
		public void ServiceLinkPostsTheUserStatusToTheService()
		{
			string top = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the output folder until the solution file marks the repository root,
			// where run-service.sh lives.
			while (!File.Exists(Path.Combine(top, "SyreRia.slnx")))
				top = Path.GetDirectoryName(top);
			string folder = Path.Combine(Path.GetTempPath(), "syreria-ui-" + Guid.NewGuid().ToString("N"));
			var output = new System.Text.StringBuilder();
			Process service = null;
			// Frees port 10020 and the port pipe so the real service can claim them; the finally
			// block brings the fake service back.
			Env.FakeService(false);
			try
			{
				// the service laid out as an installation and started as a user starts it (run-service.sh)
				using (var layout = Process.Start(new ProcessStartInfo("/bin/sh", Path.Combine(top, "run-service.sh") + " --layout-only " + folder) { UseShellExecute = false }))
					layout.WaitForExit();
				service = Process.Start(new ProcessStartInfo("mono", Path.Combine(folder, "Torritec", "SyreRia", "Service", "SyreRia.Service.exe") + " --CONSOLE")
					{ WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
				service.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
				service.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
				service.BeginOutputReadLine();
				service.BeginErrorReadLine();
				// The service prints its port once it is listening, so the UI is started only
				// after that.
				TestEnv.WaitFor(() => { lock (output) return output.ToString().Contains("10020"); }, "the service's port", 60);

				using (var features = RecordingFeatures.LoggedIn())
				{
					TestEnv.WaitFor(() => features.CallsTo("HandleUserStatusResult").Length > 0, "the service's user status", 60);
					string[] lines = features.CallsTo("HandleUserStatusResult")[0].Substring("HandleUserStatusResult ".Length).Split('|');
					Assert.Contains("Reboot: False", lines);
					Assert.Contains(lines, p => p.StartsWith("VPNDriversVersions:"));
					Assert.Empty(features.CallsTo("ShowDialog"));
				}
			}
			finally
			{
				if (service != null)
				{
					// "exit" on the console ends the service in an orderly way; it is killed only
					// if it has not exited after 30 s.
					service.StandardInput.WriteLine("exit");
					if (!service.WaitForExit(30000))
						service.Kill();
				}
				if (Directory.Exists(folder))
					Directory.Delete(folder, true);
				Env.FakeService(true);
			}
		}

		[Fact]
		public void UpdateAndRebootFromTheServiceAreActedOn()
		{
			// With Update true, the UI asks the service to install the update and then stops
			// itself, which is what the wait below detects.
			Env.UserStatusReply = "Update: True\nReboot: True\nVPNDriversVersions: 9.24.2.601\n";
			try
			{
				using (var features = RecordingFeatures.LoggedIn())
				{
					TestEnv.WaitFor(() => !features.Running, "the UI to stop for the update");

					foreach (string field in new[] { "computer_account: " + Environment.UserName, "server_dns: paris", "user_login: alice", "webservice_port: 100" })
						Assert.Contains("\n" + field, Env.ServiceRequestsTo("/UserStatus").Last());
					Assert.NotEqual(Guid.Empty, Guid.Parse(Env.UserStatusField("key")));
					Assert.NotEmpty(Env.ServiceRequestsTo("/InstallUpdate"));
					Assert.Contains("ShowDialog " + ApplicationStrings.Warning + ": " + ApplicationStrings.MsgComputerRestartNeeded + " syreria://warning", features.Calls);
					Assert.Contains("HandleUserStatusResult Update: True|Reboot: True|VPNDriversVersions: 9.24.2.601|", features.Calls);
				}
			}
			finally
			{
				// Restored so that later logins do not trigger an update.
				Env.UserStatusReply = "Update: False\nReboot: False\n";
			}
		}

		[Fact]
		public void ListenerHandsEachEventOnAndRefusesAWrongKey()
		{
			int statuses = Env.ServiceRequestsTo("/UserStatus").Length;
			using (var features = RecordingFeatures.LoggedIn())
			{
				// Waits for a /UserStatus from this login, so that Post uses this UI's port and
				// key rather than those of an earlier test.
				TestEnv.WaitFor(() => Env.ServiceRequestsTo("/UserStatus").Length > statuses, "the user status");
				string popup = PluginMessage.Serialize(new[] { new PluginMessage { PluginName = "Mail", PluginMessageId = "7", Type = MessageType.Popup, Message = "New mail", ResolutionUrl = "http://paris.sites.example/Mail?u={user_login}" } });

				// A random key is refused; the calls after this one use the key the UI reported.
				Assert.StartsWith("Invalid value for 'key'", Post("/NotifyEvent", (int)NotifyEvent.ShowPopup, popup, Guid.NewGuid().ToString()));
				Assert.Equal("ok", Post("/NotifyEvent", (int)NotifyEvent.ShowPopup, popup));
				Assert.Equal("ok", Post("/NotifyEvent", (int)NotifyEvent.HidePopup, "Mail.7"));
				// The /ShowPopup path and the ShowPopup event reach the same callback, which is
				// why two identical ShowPopup lines are expected below.
				Assert.Equal("ok", Post("/ShowPopup", 0, popup));
				Assert.Equal("ok", Post("/HidePopup", 0, "Mail.8"));
				Assert.Equal("ok", Post("/NotifyEvent", (int)NotifyEvent.ServicesUpdated, Plugin.Serialize(new[] { new Plugin { Name = "Phone", Items = new PluginItem[0] } })));
				Assert.Equal("ok", Post("/NotifyEvent", (int)NotifyEvent.NotificationUpdated, PluginMessage.Serialize(new[] { new PluginMessage { PluginName = "Phone", PluginMessageId = "1", Message = "2 calls" } })));
				Assert.Equal("ok", Post("/NotifyEvent", (int)NotifyEvent.BRAVEVANCommonPingMessage, ""));
				Assert.Equal("ok", Post("/NotifyEvent", (int)NotifyEvent.VPNStatusChanged, "2;5"));
				// The user's site is paris, so a notification naming site lyon is refused.
				Assert.StartsWith("Skipping notification from wrong server", Post("/NotifyEvent", (int)NotifyEvent.HidePopup, "Mail.9", null, "&site_dns=lyon"));

				Assert.Equal(new[] { "ShowPopup Mail.7 http://paris.sites.example/Mail?u=alice", "ShowPopup Mail.7 http://paris.sites.example/Mail?u=alice" }, features.CallsTo("ShowPopup"));
				Assert.Equal(new[] { "HidePopup Mail.7", "HidePopup Mail.8" }, features.CallsTo("HidePopup"));
				Assert.Contains("ServicesUpdated Phone:", features.Calls);
				Assert.Contains("ServicesNotificationsUpdated 2 calls", features.Calls);
				// These values come from the "2;5" body posted above.
				Assert.Equal(VPNStatus.Initializing, features.NetworkConnection.VPNStatus);
				Assert.Equal(VPNError.AuthFailure, features.NetworkConnection.VPNError);

				features.HandleUrl("syreria://failed_to_connected_to_network_drive_due_to_credentials_conflict", 0, 0);
				features.HandleUrl("http://paris.sites.example/help", 300, 200);
				Assert.Contains("ShowDialog " + ApplicationStrings.MsgErrorConnectingToNetworkDrive + ": " + ApplicationStrings.MsgErrorConnectingToNetworkDrivePleaseReboot + " syreria://error", features.Calls);
				Assert.Contains("ShowBrowser http://paris.sites.example/help", features.Calls);

				// without a user only the VPN status and the reboot warning get through; the warning updates after 30 s
				features.Logout();
				Assert.StartsWith("Skipping notification: no user logged in", Post("/NotifyEvent", (int)NotifyEvent.ShowPopup, popup));
				Assert.Equal("ok", Post("/NotifyEvent", (int)NotifyEvent.WarningRebootNeeded, ""));
				TestEnv.WaitFor(() => !features.Running, "the update after the reboot warning", 45);
				Assert.Equal(new[] { "ShowDialogUpdatePending ", "CloseDialogUpdatePending " }, features.Calls.Where(p => p.Contains("DialogUpdatePending")));
			}
		}

		[Fact]
		public void BeforeLoginTheListenerRefusesTheEmptyKey()
		{
			using (var features = new RecordingFeatures())
			{
				features.Start();
				// Before any login there is no reported port, so the call goes to 10050 directly.
				// An empty Guid as the key is still refused.
				Assert.StartsWith("Invalid value for 'key'", NetworkUtils.ExecuteLocalClientWebRequest(10050, string.Format("/NotifyEvent?id={0}&key={1}", (int)NotifyEvent.WarningRebootNeeded, Guid.Empty), ""));
			}
		}

		[Fact]
		public void OffSiteTheVpnStartsAndOnACorporateSiteItStops()
		{
			int starts = Env.ServiceRequestsTo("/StartVPN").Length;
			using (var features = RecordingFeatures.LoggedIn())
			{
				TestEnv.WaitFor(() => Env.ServiceRequestsTo("/StartVPN").Length > starts, "the VPN start");
				// Without a gateway reaching the box, the UI does not see a corporate site and
				// starts the VPN.
				Assert.Equal(Location.NonTalsavikSite, features.NetworkConnection.CurrentLocation);
				// Field 1 is the first body line. It is expected to read "site&login&" followed by
				// the URL-encoded password as stored in the settings, not the clear text.
				Assert.Equal("paris&alice&" + System.Web.HttpUtility.UrlEncode(features.Settings.User.Password), Env.ServiceRequestsTo("/StartVPN").Last().Split('\n')[1]);
				Assert.True(features.NetworkConnection.InternetDetected);

				features.NetworkConnection.VPNStateChanged(VPNStatus.Connected, VPNError.None);
				int stops = Env.ServiceRequestsTo("/StopVPN").Length;
				// The gateway makes the box reachable as a local router would, so refreshing the
				// location should find the main site and stop the VPN.
				Assert.True(TestEnv.Gateway(true), "a gateway needs the private namespaces of tests/run.sh");
				try
				{
					features.NetworkConnection.RefreshLocation();
					TestEnv.WaitFor(() => features.NetworkConnection.CurrentLocation == Location.TalsavikMainSite, "the main site");
					TestEnv.WaitFor(() => Env.ServiceRequestsTo("/StopVPN").Length > stops, "the VPN stop");
				}
				finally
				{
					// Removed even if a wait times out, so later tests see the namespace without
					// the gateway.
					TestEnv.Gateway(false);
				}
			}
		}

		[Fact]
		public void NetworkDrivesFollowTheUserAccessAndConnectThroughTheVpn()
		{
			RecordingFeatures features;
			// features is declared outside the using block so its disconnects can be checked after
			// Dispose.
			using (features = RecordingFeatures.LoggedIn())
			{
				TestEnv.WaitFor(() => features.Notifications.Any(p => p.PluginName == "NetworkFileSystem"), "the drive notifications");
				// Take(1) checks only the first preparation. paris has access and lyon has none,
				// so only lyon yields a "not available" notification.
				Assert.Equal(new[] { "PrepareNetworkShares paris=Access@127.0.0.1\\Talsavik|lyon=NoAccess@127.0.0.2\\Talsavik|user=Access@Talsavik\\Users\\alice" }, features.CallsTo("PrepareNetworkShares").Take(1));
				Assert.Empty(features.CallsTo("ConnectNetworkShare"));
				Assert.Contains(string.Format(ApplicationStrings.MsgNFSNetworkDriveNotAvailable, "lyon"), features.Notifications.Select(p => p.Message));

				features.NetworkConnection.VPNStateChanged(VPNStatus.Connected, VPNError.None);
				// Drives connect only once the VPN reports Connected. The first share without a
				// letter gets L:, and the user's folder gets the settings' letter, K:.
				TestEnv.WaitFor(() => features.CallsTo("ConnectNetworkShare").Length == 2, "the drives to connect");
				Assert.Equal(new[] { "ConnectNetworkShare Paris L:", "ConnectNetworkShare alice K:" }, features.CallsTo("ConnectNetworkShare"));
				// Only the site share is listed here, not the user's own folder.
				Assert.Equal(new[] { "paris" }, features.NetworkFileSystem.ConnectedNetworkShares);
				TestEnv.WaitFor(() => features.Notifications.Any(p => p.Message == string.Format(ApplicationStrings.MsgNFSConnectedToNetworkDrive, "paris", "L:")), "the connected drive notification");
			}
			Assert.Equal(new[] { "DisconnectNetworkShare Paris", "DisconnectNetworkShare alice" }, features.CallsTo("DisconnectNetworkShare"));
		}

		[Fact]
		public void SitesAndPluginsAreReadAtLoginAndDroppedAtLogout()
		{
			using (var features = new RecordingFeatures())
			{
				Site[] sites = null;
				bool logged_out = false;
				// Handlers are attached before Start, and the status count is taken before Login,
				// so that the wait below sees only this login's results.
				features.SitesUpdated += p => sites = p;
				features.UserLogout += () => logged_out = true;
				features.Start();
				TestEnv.WriteSettings("alice");
				int statuses = Env.ServiceRequestsTo("/UserStatus").Length;
				Assert.True(features.Login(false, TestEnv.Password));

				TestEnv.WaitFor(() => sites != null && features.CallsTo("ServicesUpdated").Length > 0 && Env.ServiceRequestsTo("/UserStatus").Length > statuses, "the sites and services");
				Assert.Equal(new[] { "paris Paris 1 True 127.0.0.1", "lyon Lyon 2 False 127.0.0.2" }, sites.Select(p => string.Join(" ", p.Dns, p.Name, p.Number, p.MainSite, p.LanIpAddress)));
				Assert.Equal("ServicesUpdated Mail:Inbox,Contacts|Phone:Voicemail & calls", features.CallsTo("ServicesUpdated").Last());
				string id = features.User.Id.ToString(), key = Env.UserStatusField("key");
				// The box server adds to Requests from its own threads, so the list is read under
				// its lock.
				lock (Env.Box.Requests)
					Assert.Contains(string.Format("NotifySyreRiaConnection user_id={0} webservice_port={1} key={2}", id, Env.UserStatusField("webservice_port"), key), Env.Box.Requests);

				features.Logout();
				Assert.True(logged_out);
				// At logout the services list is cleared, which is recorded as an empty
				// ServicesUpdated, and the settings are dropped. The box is told of the
				// disconnection with the same user id and key it received at connection.
				Assert.Equal("ServicesUpdated ", features.CallsTo("ServicesUpdated").Last());
				Assert.Null(features.Settings);
				lock (Env.Box.Requests)
					Assert.Contains(string.Format("NotifySyreRiaDisconnection user_id={0} key={1}", id, key), Env.Box.Requests);
			}
		}
	}
}
