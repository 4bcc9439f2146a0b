/*
 * Runs the client side of a desktop session: it logs a user in, keeps a background loop that
 * reports to a local service and to the site server, and takes event notifications over a small
 * local HTTP web service. Start picks a free port, builds the network objects and launches the
 * Background thread, and Stop tears them down in reverse. Login and Logout swap the shared
 * Settings, User and CommunicationKey state that both the loop and the HTTP handlers read.
 * Incoming requests are checked against the current key and site, then turned into platform hooks
 * that subclasses implement.
 */
using CefGlue = Xilium.CefGlue.WindowsForms;
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using DRARITEC;
using DRARITEC.WebService;
using SyreRia.Common;
using SyreRia.UI.Common.Resources;
using System.Xml.Serialization;
using SyreRia.UI.Plugin;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.Web;
namespace SyreRia.UI.Common
{
	/// <summary>
	/// Base for the platform front ends. Subclasses supply dialogs, tooltips, browsers and network
	/// share handling through the abstract and virtual members. This class owns the session state,
	/// the timers and the background thread.
	/// </summary>
	public abstract class AppFeatures : IWebHttpGet
	{
		#region Public Types

		public delegate void UserLoginHandler(UserSettings user_settings, User user);
		public delegate void UserLogoutHandler();
		public delegate void SitesUpdatedHandler(Site[] sites);

		#endregion

		#region Private Members

		/// <summary>
		/// Local HTTP listener for notifications. It is created on the minimum port and rebound to
		/// a free one in Start.
		/// </summary>
		private WebService WebService;

		#endregion

		#region Public Members

		/// <summary>
		/// All Next* deadlines start at MinValue so the first Background pass runs every task at
		/// once. The ping deadline starts at MaxValue, which means no ping is awaited. A key exists
		/// even before login, but LoginDone replaces it.
		/// </summary>
		public AppFeatures()
		{			
			Terminate = new ManualResetEvent(false);
			WebPopups = new List<WebBrowserPopup>();

			NextNotifyService = DateTime.MinValue;
			NextSitesUpdate = DateTime.MinValue;
			NextNotifySyreriaConnection = DateTime.MinValue;
			NextTooltipUpdate = DateTime.MinValue;
			NextBRAVEVANCommonPingTimeOut = DateTime.MaxValue;
			NewVersionAvailableTimestamp = DateTime.MinValue;

			CommunicationKey = Guid.NewGuid().ToString();

			WebService = new WebService(Constants.AppWebServicePortMin);
			WebService.OnError += WebService_OnError;

			// The three paths share one WebHttpGet wrapper type built over this instance.
			// HttpGetHandler then tells them apart by path.
			WebService.RegisterService("/SyreRia.UI/ShowPopup", new WebHttpGet(this).WebHttpGetHandler);
			WebService.RegisterService("/SyreRia.UI/HidePopup", new WebHttpGet(this).WebHttpGetHandler);
			WebService.RegisterService("/SyreRia.UI/NotifyEvent", new WebHttpGet(this).WebHttpGetHandler);
		}

		/// <summary>
		/// Only logs the failure. Nothing here writes a reply to the caller.
		/// </summary>
		private void WebService_OnError(Exception ex, HttpResponseStream response, WebClientData client_data)
		{
			Log.Error("WebService request {0} failed. Reason: {1}", response, ex);
		}

		/// <summary>
		/// Routes a request by exact path. NotifyEvent reads its event id from the query. ShowPopup
		/// and HidePopup get an id injected and then go through the same validation. Any other path
		/// throws.
		/// </summary>
		public void HttpGetHandler(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
		{
			if (client_data.Path == "/SyreRia.UI/NotifyEvent")
				HttpGetNotifyEventHandler(parameters, response, client_data);
			else if (client_data.Path == "/SyreRia.UI/ShowPopup" || client_data.Path == "/SyreRia.UI/HidePopup")
			{
				// the path names the event; key, data and site are checked as for NotifyEvent
				parameters.Add("id", ((int)(client_data.Path == "/SyreRia.UI/ShowPopup" ? SyreRia.Common.NotifyEvent.ShowPopup : SyreRia.Common.NotifyEvent.HidePopup)).ToString());
				HttpGetNotifyEventHandler(parameters, response, client_data);
			}
			else
				throw new ExceptionFmt("Unhandled url '{0}'", client_data.Path);
		}

		/// <summary>
		/// Dispatches one checked event with its raw data string. Parse errors are not caught here,
		/// so they leave HttpGetNotifyEventHandler before "ok" is written.
		/// </summary>
		private void NotifyEvent(NotifyEvent ne, string args)
		{
			Log.Debug("[NotifyEvent] {0} - Data={1}", ne, String.IsNullOrEmpty(args) ? "/" : args);

			switch (ne) {
			case SyreRia.Common.NotifyEvent.VPNStatusChanged:
				// Data is "status;error" as two integers. For example "2;0" casts 2 to VPNStatus
				// and 0 to VPNError. Fewer than two fields or non-numeric text throws.
				var vpn_state = args.Split(';');				
				NetworkConnection.VPNStateChanged((VPNStatus)int.Parse(vpn_state[0]), (VPNError)int.Parse(vpn_state[1]));
				break;
			case SyreRia.Common.NotifyEvent.ShowPopup:
				ShowPopup(PluginMessage.Deserialize(args));
				break;
			case SyreRia.Common.NotifyEvent.HidePopup:
				string plugin_name;
				string plugin_message_id;

				if (PluginMessage.DeserializeId(args, out plugin_name, out plugin_message_id))
					HidePopup(plugin_name, plugin_message_id);
				else
					Log.Error("Received invalid HidePopup update notification");
				break;
			case SyreRia.Common.NotifyEvent.ServicesUpdated:
				ServicesUpdated(Plugin.Plugin.Deserialize(args));
				break;
			// A ping answers the deadline armed after a services list arrives. Clearing it here
			// stops the timeout counter from growing.
			case SyreRia.Common.NotifyEvent.BRAVEVANCommonPingMessage:
				Log.Debug("Successfully received ping notification from BRAVEVAN.Common");
				NextBRAVEVANCommonPingTimeOut = DateTime.MaxValue;
				BRAVEVANCommonPingTimeOutCount = 0;
				break;
			case SyreRia.Common.NotifyEvent.WarningRebootNeeded:
				// Runs off the request thread so the HTTP reply is not held for the delay. It
				// waits UpdatePendingDelay seconds with the dialog open, then starts the updater
				// without sending the /InstallUpdate request.
				ThreadPool.QueueUserWorkItem(delegate(object e) {
					var dialog = ShowDialogUpdatePending();
					Thread.Sleep(Constants.UpdatePendingDelay * 1000);
					CloseDialogUpdatePending(dialog);
					StartUpdate(false);
				});
				break;
			case SyreRia.Common.NotifyEvent.NotificationUpdated:
				ServicesNotificationsUpdated(PluginMessage.Deserialize(args));
				break;
			default:
				Log.Error("Received unexpected update notification {0}", ne);
				break;
			}
		}

		/// <summary>
		/// Checks a notification in a fixed order: key present, key equal to CommunicationKey, id
		/// present, id an integer, then data. The data comes from the "data" parameter or else the
		/// request body. Each failure writes a message instead of "ok", logs it and returns. Only a
		/// fully checked request reaches NotifyEvent.
		/// </summary>
		public void HttpGetNotifyEventHandler(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
		{
			if (!parameters.IsPresent("key"))
			{
				string msg = "Missing 'key' parameter";
				response.Write(msg);
				Log.Error("[NotifyEvent] " + msg);
				return;
			}

			// Since LoginDone renews the key, a request carrying a key from an earlier session is
			// refused here.
			if (parameters["key"] != CommunicationKey)
			{
				string msg = string.Format("Invalid value for 'key' parameter: '{0}'", parameters["key"]);
				response.Write(msg);
				Log.Error("[NotifyEvent] " + msg);
				return;
			}

			int id = 0;
			if (!parameters.IsPresent("id"))
			{
				string msg = "Missing 'id' parameter";
				response.Write(msg);
				Log.Error("[NotifyEvent] " + msg);
				return;
			}

			if (!Int32.TryParse(parameters["id"], out id))
			{
				string msg = string.Format("Invalid value for 'id' parameter: '{0}'", parameters["id"]);
				response.Write(msg);
				Log.Error("[NotifyEvent] " + msg);
				return;
			}
			// No range check is made. An id that matches no handled event reaches the default
			// branch and is only logged.
			var ne = (NotifyEvent)id;

			string data = null;
			if (parameters.IsPresent("data"))
				data = parameters["data"];
			else
				data = client_data.Content;

			if (data == null)
			{
				string msg = "Missing 'data' parameter or content";
				response.Write(msg);
				Log.Error("[NotifyEvent] " + msg);
				return;
			}

			// With no site logged in, only VPN state and reboot warnings are allowed through,
			// because they do not depend on a user session.
			if (Settings == null || Settings.Site == null)
			{
				switch (ne)
				{
				case SyreRia.Common.NotifyEvent.VPNStatusChanged:
				case SyreRia.Common.NotifyEvent.WarningRebootNeeded:
					break;
				default:
					string msg = "Skipping notification: no user logged in";
					response.Write(msg);
					Log.Error("[NotifyEvent] " + msg);
					return;
				}
			}
			else if (parameters.IsPresent("site_dns") && Settings.Site.Name != parameters["site_dns"])
			{
				string msg = string.Format("Skipping notification from wrong server '{0}'", parameters["site_dns"]);
				response.Write(msg);
				Log.Error("[NotifyEvent] " + msg);
				return;
			}

			NotifyEvent(ne, data);

			response.Write("ok");
		}

        public NetworkConnection NetworkConnection { get; private set; }
		public NetworkFileSystem NetworkFileSystem { get; private set; }
		/// <summary>
		/// Set by Stop to end the Background loop. It is reset in Start so the object can be
		/// started again.
		/// </summary>
		public ManualResetEvent Terminate;
		/// <summary>
		/// Tracks browser popups opened for plugin messages. It is not locked here, so callers
		/// share it as-is.
		/// </summary>
		public List<WebBrowserPopup> WebPopups;

		public event UserLoginHandler UserLogin;
		public event UserLogoutHandler UserLogout;
		public event SitesUpdatedHandler SitesUpdated;

		/// <summary>
		/// Raises the event only when there are subscribers.
		/// </summary>
		protected void RaiseUserLogin(UserSettings user_settings, User user)
		{
			if (UserLogin != null)
				UserLogin(user_settings, user);
		}

		protected void RaiseUserLogout()
		{
			if (UserLogout != null)
				UserLogout();
		}

		/// <summary>
		/// Marks the account active and makes the next Background pass report to the service
		/// straight away.
		/// </summary>
		public virtual void OnAccountConnected()
		{
			Log.Info("[Session] Account connected");
			Active = true;

			// Scheduled the  service to notify immediately to report user credentials - identity
			NextNotifyService = DateTime.MinValue;
		}

		public virtual void OnAccountDisconnected()
		{
			Log.Info("[Session] Account disconnected");
			Active = false;
		}

		/// <summary>
		/// Called by Background with the outcome of each service report. The base class ignores it.
		/// </summary>
		public virtual void UpdateServiceStatus(bool connected)
		{
			// nothing to do
		}

		#region Platform-specific functions

		protected abstract void NotifyUpdate(PluginMessage[] pms);
		protected abstract void OpenFile(string path);
		protected abstract void NotifyNewVersionInstallation();
		protected abstract object ShowDialogUpdatePending();
		protected abstract void CloseDialogUpdatePending(object dialog);

		/// <summary>
		/// Fills URL placeholders in each message before a subclass shows it. Overrides should call
		/// this first.
		/// </summary>
		protected virtual void ShowPopup(PluginMessage[] pms)
		{
			foreach (var pm in pms)
				pm.ResolutionUrl = ReplaceUrlVariables(pm.ResolutionUrl);
		}

		protected virtual void HidePopup(string plugin_name, string plugin_message_id)
		{}

		protected virtual void ServicesUpdated(Plugin.Plugin[] ps)
		{}

		protected virtual void ServicesNotificationsUpdated(PluginMessage[] pms)
		{}

		public abstract void SetTooltip(string text);
		public abstract void ShowDialog(string title, string content, string icon_url);
		public abstract bool ShowChangePasswordDialog(string message, Settings settings);
		public abstract void ShowBrowser(string url, bool external, string title, int width, int height);

		public abstract void PrepareNetworkShares(List<NetworkShareDescription> network_shares, NetworkShareDescription user_network_share);
		public abstract void ConnectNetworkShare(NetworkShareDescription network_share);
		public abstract void DisconnectNetworkShare(NetworkShareDescription network_share);

		protected abstract void HandleUserStatusResult(string[] result_lines);

		protected abstract bool AskLogin(Settings settings, string error_message);

		#endregion

		public bool Active { get; private set; }

		public Settings Settings { get; private set; }
		public User User { get; private set; }

		/// <summary>
		/// Shared secret sent to the service and the server and expected back in every
		/// notification. It is replaced on each login.
		/// </summary>
		private string CommunicationKey { get; set; }

		public Site[] Sites { get; private set; }

		/// <summary>
		/// The password is read after the dialog accepts and before Logout, because Logout sets
		/// Settings to null. Login then reloads the stored settings and uses that password in place
		/// of the stored one.
		/// </summary>
		public void ChangePassword()
		{
			if (Settings == null)
				return;

			if (ShowChangePasswordDialog(string.Empty, Settings))
			{
				string password = Settings.User.DecryptedPassword;
				Logout();
				Login(false, password);
			}
		}

		public void OpenAppLogFile()
		{
			OpenFile(SyreRia.Common.Utils.GetLogFile(InstallUtils.AppDataPath, "SyreRia.UI"));
		}

		public void OpenServiceLogFile()
		{
			OpenFile(SyreRia.Common.Utils.GetLogFile(InstallUtils.AppDataCommonPath, "SyreRia.Service"));
		}

		public void RunRemoteSupportTool(IDownloadHandler handler)
		{
			DownloadManager.Start(handler);
		}

		/// <summary>
		/// Does nothing before Start has created the connection.
		/// </summary>
		public void ResetNetworkConnection()
		{
			if (NetworkConnection == null)
				return;

			NetworkConnection.Stop();
			NetworkConnection.Start();
		}

		public void ShowDialogAbout()
		{
			var version = InstallUtils.GetVersionInfo();
			ShowDialog(ApplicationStrings.TitleAbout, String.Format(ApplicationStrings.MsgAbout, version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart), PluginMessage.IconUrlInformation);
		}

		public void HandleUrl(string resolution_url, int width, int height)
		{
			try
			{
				if (String.IsNullOrEmpty(resolution_url))
					return;

				if(resolution_url.StartsWith("syreria://"))
				{
					switch (resolution_url.Substring("syreria://".Length))
					{
					case "failed_to_connected_to_network_drive_due_to_credentials_conflict":
						ShowDialog(ApplicationStrings.MsgErrorConnectingToNetworkDrive, ApplicationStrings.MsgErrorConnectingToNetworkDrivePleaseReboot, PluginMessage.IconUrlError);
						break;
					default:
						Log.Warning("[HandleUrl] Unsupported SyreRia url '{0}'", resolution_url);
						break;
					}
				}
				else
					ShowBrowser(resolution_url, false, "SyreRia", width, height);
			}
			catch (Exception ex)
			{
				Log.Error("[HandleUrl] Failed to handle url: {0}", ex);
			}
		}

		/// <summary>
		/// Launches a new instance, then stops this one. Stop is queued on the thread pool because
		/// it joins the background thread, and calling it from that thread would wait on itself.
		/// </summary>
		public void Restart()
		{
			Log.Info("Restarting the SyreRia now");

			try
			{
				Process.Start(new ProcessStartInfo { FileName = DRARITEC.Utils.AppBase });
			}
			catch (Exception ex)
			{
				Log.Error("Failed to restart SyreRia: {0}", ex);
			}

			ThreadPool.QueueUserWorkItem(delegate(object e) {
				Stop();
			});
		}

		/// <summary>
		/// The order matters. A new key is made first so that notifications sent with the old key
		/// fail. Settings are saved and published. All deadlines are reset so the loop reports at
		/// once. Only then are the network parts started and listeners told of the login.
		/// </summary>
		private void LoginDone(Settings settings, User user)
		{
			CommunicationKey = Guid.NewGuid().ToString();
			Log.Info("Communication key renewed");

			settings.Save();

			Settings = settings;
			User = user;

			NextNotifyService = DateTime.MinValue;
			NextSitesUpdate = DateTime.MinValue;
			NextNotifySyreriaConnection = DateTime.MinValue;
			NextTooltipUpdate = DateTime.MinValue;
			NextBRAVEVANCommonPingTimeOut = DateTime.MaxValue;
			BRAVEVANCommonPingTimeOutCount = 0;

			NetworkConnection.Start();
			NetworkFileSystem.Start();

			// Missing first name, last name or email opens the portal profile page on the site
			// server, so the user can complete the account.
			if (String.IsNullOrEmpty(User.FirstName) || String.IsNullOrEmpty(User.LastName) || String.IsNullOrEmpty(User.Email))
			{
				string popup_url = NetworkUtils.GetWebServerUrl(String.Format("https://{0}/Portal/userinfos.html?close_mode=syreria", settings.Site.Server));
				ShowBrowser(popup_url, false, ApplicationStrings.MsgPleaseCompleteUser, 1024, 520);
			}

			RaiseUserLogin(Settings.User, User);
		}

		/// <summary>
		/// Loops until authentication succeeds (true) or the user gives up (false). Stored
		/// credentials are tried silently only when not forced and a password is saved. After the
		/// first pass the force flag is cleared, so what AskLogin collects is tried on the next
		/// pass. The error message from a failed attempt is shown in the next prompt.
		/// </summary>
		public bool Login(bool force_user_interaction, string password)
		{
			var settings = Settings.Load();

			if(!String.IsNullOrEmpty(password))
				settings.User.DecryptedPassword = password;

			string error_message = String.Empty;
			while (true)
			{
				try
				{
                    if (!force_user_interaction && !String.IsNullOrEmpty(settings.User.Password))
                    {
                        var my_user = User.Authenticate(settings, out error_message);
                        if (my_user != null)
                        {
                            LoginDone(settings, my_user);
                            return true;
                        }
                    }

					force_user_interaction = false;

					if (!AskLogin(settings, error_message))
					{
						Log.Warning("User closed login window to exit application");
						return false;
					}
				}
				catch (System.Security.VerificationException)
				{
					if (!ShowChangePasswordDialog(ApplicationStrings.MsgPasswordTooSimple, settings))
					{
						Log.Warning("User did not change his password as requested, exiting application");
						return false;
					}
				}
			}
		}
			
		/// <summary>
		/// Tells the site server that this client is leaving, using the current user id and key. It
		/// does nothing when no site is logged in. Failures are only logged, so logout and shutdown
		/// go ahead anyway.
		/// </summary>
		private void SendDisconnectionNotificationToBRAVEVANCommon()
		{
			string kibox_server = "?";
			try
			{
				if(Settings == null || Settings.Site == null || String.IsNullOrEmpty(Settings.Site.Name))
					return;//no user logged, no disconnection notification to send
				kibox_server = Settings.Site.Server;//backup value to log failures to connect to BRAVEVAN.Common

				using (WebClient client = NetworkUtils.GetWebClient())
				{
					string content = string.Format(
						"user_id: {0}\nkey: {1}\n",
						User.Id, CommunicationKey);
					string url = NetworkUtils.GetWebServerUrl(CommonConfig.WebProtocol + kibox_server + "/BRAVEVANCommon/NotifySyreRiaDisconnection");
					client.UploadString(url, content);
				}
			}
			catch (Exception ex)
			{
				Log.Error("Error executing disconnection request on server '{0}': {1}", kibox_server, ex);
			}
		}

		/// <summary>
		/// Services are cleared first so subclasses drop their state. The disconnection notice has
		/// to be sent before Settings and User are set to null, because it reads both. The tooltip
		/// deadline is reset so the next loop pass shows the logged-out text.
		/// </summary>
		private void LogoutDone()
		{
			ServicesUpdated(new Plugin.Plugin[0]);

			NetworkFileSystem.Stop();
			NetworkConnection.Stop();

			Cef.ResetTalsavikWebSession();
			SendDisconnectionNotificationToBRAVEVANCommon();
			
			Settings = null;
			User = null;
			Sites = null;
		
			//show the logout now, not after Background() completes
			NextTooltipUpdate = DateTime.MinValue;
			RaiseUserLogout();			
		}

		public void Logout()
		{
			LogoutDone();
		}

		#endregion

		#region Threading

		private Thread BackgroundThread;

		/// <summary>
		/// Throws if already running. Ports are tried upward from AppWebServicePortMin up to and
		/// including AppWebServicePortMax. For example, if the minimum port is taken, the next one
		/// up is tried, and the first that starts is kept. A failure on the maximum port aborts
		/// Start before the thread exists.
		/// </summary>
		public virtual void Start()
		{
			if (BackgroundThread != null)
				throw new Exception("AppFeatures already started");

			Terminate.Reset();

			SetTooltip("SyreRia");

			var xs = new XmlSerializer(typeof(DRARITEC.WebService.Envelope));

			NetworkConnection = new NetworkConnection(this);
			NetworkConnection.ConnectionChanged += new NetworkConnection.ConnectionChangedEventHandler(NetworkConnection_ConnectionChanged);

			NetworkFileSystem = new NetworkFileSystem(this);

			for (int port = Constants.AppWebServicePortMin; true; ++port)
			{
				WebService.Port = port;
				try
				{
					WebService.Start();
				}
				catch (Exception exception)
				{
					Log.Error("Failed to start webservice on port {0}: {1}", port, exception);

					if (port == Constants.AppWebServicePortMax)
					{
						Log.Error("Fatal error starting webservice: no available ports found");
						throw new Exception("Fatal error starting webservice: no available ports found");
					}
					continue;
				}
				break;
			}

			Log.Info("Successfully started webservice on port {0}", WebService.Port);

			BackgroundThread = new Thread(Background);
			BackgroundThread.Name = "BackgroundThread";
			BackgroundThread.Start();
		}

		/// <summary>
		/// Refreshes shares on every change. When the site is reachable, on a Talsavik site or
		/// through a connected VPN, the connection notice is pulled forward to at most 15 seconds
		/// away. If it was due in 10 minutes it moves to now plus 15 seconds. If it is due within
		/// the next 15 seconds it stays as it is.
		/// </summary>
		private void NetworkConnection_ConnectionChanged(object sender, NetworkConnection.ConnectionChangedEventArgs e)
		{
			NetworkFileSystem.ForceRefresh();

			Log.Debug("Network connection changed: {0}, {1}, {2}, {3}",
				e.Internet, e.Location, e.VPNStatus, e.VPNError);

		
            //Note the server will handle duplicate notifications, but there can be a big
			//delay between the server connection becoming available and detected by wndows;
			//a subsequent notification might be needed to trigger the services, such as SMS and OTP
			if (e.Location == Location.TalsavikMainSite || e.Location == Location.TalsavikOtherSite ||
				(e.Location == Location.NonTalsavikSite && e.VPNStatus == VPNStatus.Connected))
			{
				//schedules as early as possible
				DateTime now = DateTime.Now;
				if (now > NextNotifySyreriaConnection ||
					NextNotifySyreriaConnection.Subtract(now).TotalMinutes > 0.25)
				{
					NextNotifySyreriaConnection = now.AddMinutes(0.25);
				}
			}
		}

		/// <summary>
		/// Waits for the loop to exit before stopping the web service and the network parts. A
		/// session still logged in gets the disconnection notice, since Settings are not cleared
		/// here. Throws if Start was never called.
		/// </summary>
		public virtual void Stop()
		{
			if (BackgroundThread == null)
				throw new Exception("AppFeatures not started");

			Terminate.Set();

			BackgroundThread.Join();
			BackgroundThread = null;

			WebService.Stop();

			if (NetworkFileSystem.IsRunning)
				NetworkFileSystem.Stop();

			NetworkFileSystem = null;

			if (NetworkConnection.IsRunning)
				NetworkConnection.Stop();

			NetworkConnection = null;

			SendDisconnectionNotificationToBRAVEVANCommon();
			
			Log.Info("Application stopped");
		}

		/// <summary>
		/// Deadlines checked by Background. A task runs when the current time passes its deadline,
		/// and MinValue means the task is due now.
		/// </summary>
		DateTime NextNotifyService;
		DateTime NextSitesUpdate;
		DateTime NextNotifySyreriaConnection;
		DateTime NextTooltipUpdate;
		/// <summary>
		/// MaxValue means no ping is awaited. After a services list arrives it is set one minute
		/// ahead.
		/// </summary>
		DateTime NextBRAVEVANCommonPingTimeOut;
		/// <summary>
		/// Counts missed pings in a row. Three or more show the limited-connectivity warning. A
		/// ping or a login resets it to zero.
		/// </summary>
		int BRAVEVANCommonPingTimeOutCount = 0;
		/// <summary>
		/// MinValue means no update has been announced. Otherwise it holds the time the first
		/// "Update: True" was seen.
		/// </summary>
		DateTime NewVersionAvailableTimestamp;

		/// <summary>
		/// Wakes every 20 ms until Terminate is set, and each pass runs only the tasks whose
		/// deadlines have passed. Server work is done only while Settings and User are set. The
		/// tooltip, popups and BackgroundProcess run in every pass.
		/// </summary>
		private void Background()
		{
			DateTime last_popup_check = DateTime.MinValue;
			
			while (!Terminate.WaitOne(20))
			{
				DateTime now = DateTime.Now;

				if (Settings != null && User != null)
				{
					if (now > NextNotifyService)
					{
						try
						{
							string post_data = String.Empty;
							post_data += "computer_account: " + Environment.UserName + "\n";
							post_data += "computer_culture: " + LocalizedStrings.Culture.Name + "\n";
							post_data += "webservice_port: " + WebService.Port.ToString() + "\n";
							post_data += "server_dns: " + Settings.Site.Name + "\n";
							post_data += "user_login: " + Settings.User.Login + "\n";
							post_data += "key: " + CommunicationKey + "\n";

							// The reply is split into lines with spaces and carriage returns
							// trimmed, so lines such as "Update: True" match exactly.
							var result_lines = Utils.ExecuteServiceWebRequest("/UserStatus", post_data).Split('\n').Select(p => p.Trim(' ', '\r')).ToArray();

							if (result_lines.Any(p => p == "Update: True"))
							{
								if (NewVersionAvailableTimestamp == DateTime.MinValue)
								{
									Log.Info("Received update notification");
									NewVersionAvailableTimestamp = DateTime.Now;
								}
								if (NewVersionAvailableTimestamp != DateTime.MinValue)
								{
									// The update is installed once the embedded browser has been
									// idle for 5 minutes. If the user stays active, it is
									// installed 60 minutes after the first notice, and the user is
									// told first.
									if (DateTime.Now.Subtract(Cef.LastActivity).TotalMinutes >= 5)
										StartUpdate(true);
									else if (DateTime.Now.Subtract(NewVersionAvailableTimestamp).TotalMinutes >= 60)
									{
										NotifyNewVersionInstallation();
										StartUpdate(true);
									}
								}
							}

							if (result_lines.Any(p => p == "Reboot: True"))
							{
								Log.Info("Reboot is required");
								ShowDialog(ApplicationStrings.Warning, ApplicationStrings.MsgComputerRestartNeeded, PluginMessage.IconUrlWarning);
								SystemUtils.Reboot();
							}

							HandleUserStatusResult(result_lines);

							// Success reports again after one minute. A failure retries after 6
							// seconds (0.1 minute).
							NextNotifyService = DateTime.Now.AddMinutes(1);

							UpdateServiceStatus(true);
						}
						catch (Exception ex)
						{
							Log.Error("Failed to communicate with service: {0}", ex);
							NextNotifyService = DateTime.Now.AddMinutes(0.1);

							UpdateServiceStatus(false);
						}
					}

					if (now > NextSitesUpdate)
					{
						try
						{
							// The site list is refreshed every 10 minutes. A failure retries after
							// one minute.
							Sites = Site.GetSitesDescription(Settings);
							NextSitesUpdate = DateTime.Now.AddMinutes(10);
							SitesUpdated(Sites);
						}
						catch(Exception ex)
						{
							Log.Error("Failed to retrieve sites description from BRAVEVAN.Common. Reason: {0}", ex);
							NextSitesUpdate = DateTime.Now.AddMinutes(1);
						}
					}

					if (now > NextNotifySyreriaConnection)
					{
						// The deadline is moved 10 minutes ahead before the attempt, so a slow or
						// failed call is not repeated on every 20 ms pass. The paths below may
						// shorten it.
						NextNotifySyreriaConnection = DateTime.Now.AddMinutes(10);
						try
						{
							//get the server to connect to
							string url = null;
							// The LAN address of the logged-in site is used only when the location
							// is known and that address answers. Otherwise the server from the
							// settings is used and the notice is retried in 15 seconds.
							if (NetworkConnection.CurrentLocation != Location.Unknown &&
								NetworkConnection.CurrentLocation != Location.TalsavikUnknownSite)
							{
								var site = Sites.FirstOrDefault(p => p.Dns == Settings.Site.Name);
								if (site != null && NetworkUtils.CheckWebsiteAvailability("http://" + site.LanIpAddress, Constants.CheckWebsiteAvailabilityTimeOut))
									url = NetworkUtils.GetWebServerUrl(CommonConfig.WebProtocol + site.LanIpAddress);
							}
							if(url == null)
							{
								//fallback to the server address stored in the settings
								url = NetworkUtils.GetWebServerUrl("http://" + Settings.Site.Server);
								//we are not connected to the server, solve this problem soon
								NextNotifySyreriaConnection = DateTime.Now.AddMinutes(0.25);
							}
							url += "/BRAVEVANCommon/NotifySyreRiaConnection";

							using (WebClient client = NetworkUtils.GetWebClient())
							{
								client.Encoding = UTF8Encoding.UTF8;
								string content = string.Format(
									"locale: {0}\nuser_id: {1}\nwebservice_port: {2}\nkey: {3}\n",
									LocalizedStrings.GetLanguageCode(),
									User.Id, WebService.Port, CommunicationKey);
								var output = client.UploadData(url, UTF8Encoding.UTF8.GetBytes(content));
								string services = UTF8Encoding.UTF8.GetString(output);
								if (String.IsNullOrEmpty(services))
									Log.Debug("No services list received from NotifySyreRiaConnection");
								else
								{
									// The services list is parsed on the thread pool so the loop
									// is not held up. The ping deadline is armed only after
									// ServicesUpdated succeeds.
									ThreadPool.QueueUserWorkItem(delegate(object e)
									{
										try
										{
											ServicesUpdated(Plugin.Plugin.Deserialize(services));
											NextBRAVEVANCommonPingTimeOut = DateTime.Now.AddMinutes(1);
										}
										catch (Exception ex)
										{
											Log.Warning("Error updating services. Reason: {0}", ex);
										}
									});
								}
							}
						}
						catch (Exception ex)
						{
							Log.Error("Failed to notify BRAVEVAN.Common of the SyreRia connection. Reason: {0}", ex);
							NextNotifySyreriaConnection = DateTime.Now.AddMinutes(1);
						}
					}

					// A missed ping disarms the deadline after counting it, so each services list
					// counts at most one timeout.
					if (now > NextBRAVEVANCommonPingTimeOut)
					{
						NextBRAVEVANCommonPingTimeOut = DateTime.MaxValue;
						BRAVEVANCommonPingTimeOutCount++;
						Log.Warning("BRAVEVAN.Common ping timed out {0} time(s)", BRAVEVANCommonPingTimeOutCount);
					}
				}

				// Refreshed every 6 seconds. Logged in, it shows login and site and then one
				// indented line per connected share, or an indented "none" text when there are
				// none.
				if (now > NextTooltipUpdate)
				{
					string text;
					if (Settings == null)
						text = "SyreRia";
					else
					{
						text = String.Format(ApplicationStrings.InfoStatus, Settings.User.Login, Settings.Site.Name);
						string body = String.Join("\n",
							NetworkFileSystem.ConnectedNetworkShares
							.Select(p => String.Format("    {0}", p)).
							ToArray());
						if (String.IsNullOrEmpty(body))
							body = String.Format("    {0}", ApplicationStrings.None);
						text += "\n" + body;
					}
					SetTooltip(text);
					NextTooltipUpdate = DateTime.Now.AddMinutes(0.1);
				}

				#region user notification

				// Every 500 ms the full current list is rebuilt and passed to NotifyUpdate,
				// including an empty list when nothing is pending. Fixed ids "0" and "1" mark the
				// update and connectivity messages.
				if (now > last_popup_check)
				{
					var pms = new List<PluginMessage>();

					if (NewVersionAvailableTimestamp != DateTime.MinValue)
						pms.Add(new PluginMessage
							{
								PluginName = "AppFeatures",
								PluginMessageId = "0",
								Type = MessageType.Information,
								Message = ApplicationStrings.MsgNewVersionAvailable,
								ResolutionUrl = null,
								Width = 0,
								Height = 0
							});

					if (BRAVEVANCommonPingTimeOutCount >= 3)
						pms.Add(new PluginMessage
						{
							PluginName = "AppFeatures",
							PluginMessageId = "1",
							Type = MessageType.Warning,
							Message = ApplicationStrings.MsgLimitedNetworkConnectivity,
							ResolutionUrl = null,
							Width = 0,
							Height = 0
						});

					// The notification lists are copied under their own locks because other
					// threads fill them.
					lock (NetworkConnection.Notifications)
						pms.AddRange(NetworkConnection.Notifications);
					lock (NetworkFileSystem.Notifications)
						pms.AddRange(NetworkFileSystem.Notifications);
					NotifyUpdate(pms.ToArray());

					last_popup_check = DateTime.Now.AddMilliseconds(500);
				}

				#endregion

				BackgroundProcess();
				
			}
		}

		/// <summary>
		/// The updater is copied to a fresh temporary folder, replacing any earlier copy, and
		/// started from there, so it runs outside the installation folder. In every case the
		/// finally block may ask the service to install and then queues Stop. Stop is queued
		/// because this method also runs on the background thread that Stop joins.
		/// </summary>
		private void StartUpdate(bool execute_service_request)
		{
			try
			{
				NetworkFileSystem.DisconnectNetworkShares = false;

				string updater_temp_path = Path.Combine(Path.GetTempPath(), "SyreRia.Updater");
				string updater_path = Path.Combine(InstallUtils.GetInstallationPath(true), "Updater");

				if (Directory.Exists(updater_temp_path))
					Directory.Delete(updater_temp_path, true);

				InstallUtils.CopyDirectory(updater_path, updater_temp_path, true);

				Process.Start(Path.Combine(updater_temp_path, "SyreRia.Updater.exe"));
			}
			catch (Exception ex)
			{
				Log.Error("Error starting temporary copy of the SyreRia Updater: {0}\n{1}", ex, ex.StackTrace);
			}
			finally
			{
				if (execute_service_request)
					Utils.ExecuteServiceWebRequest("/InstallUpdate");

				ThreadPool.QueueUserWorkItem(delegate(object e) {
					Stop();
				});
			}

		}

		protected virtual void BackgroundProcess() { }
		#endregion

		#region Helpers

		/// <summary>
		/// Placeholders are replaced with URL-encoded session values. For example a login "a b"
		/// becomes "a+b". With no session, the URL is returned unchanged, placeholders included.
		/// </summary>
		public string ReplaceUrlVariables(string url)
		{
			if (Settings != null)
			{
				url = url.Replace("{user_login}", HttpUtility.UrlEncode(Settings.User.Login));
				url = url.Replace("{user_password}", HttpUtility.UrlEncode(Settings.User.DecryptedPassword));
				url = url.Replace("{kibox_address}", HttpUtility.UrlEncode(Settings.Site.Server));
				url = url.Replace("{kibox_dns}", HttpUtility.UrlEncode(Settings.Site.Name));
			}
			return url;
		}
		#endregion
	}

    /// <summary>
    /// Links an open browser popup to the plugin and message it shows, so that a HidePopup for that
    /// plugin and message id can find it.
    /// </summary>
    public class WebBrowserPopup
    {
        public int WebBrowserId { get; set; }
        public string PluginName { get; set; }
        public string PluginMessageId { get; set; }
        public object Data { get; set; }
    }

	/// <summary>
	/// Event data that carries the URL of a page that finished loading.
	/// </summary>
	public class LoadEndEventArgs : EventArgs
    {
		public LoadEndEventArgs(string url)
		{
			Url = url;
		}

		public string Url { get; set; }		
    }
}
