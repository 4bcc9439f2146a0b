/*
 * Tracks whether the internet is reachable, which configured site the machine is on, and the VPN
 * state, and starts or stops a VPN client to match. Start launches a background thread that wakes
 * every 250 ms and runs three timed tasks: an internet probe queued to the thread pool, a location
 * detection, and a VPN state check that starts, restarts or stops the VPN through service web
 * requests. Power-resume and network-change events only move the next location detection earlier.
 * VPN status and errors also arrive from outside through VPNStateChanged. Each detected change
 * raises ConnectionChanged and the Notifications list is rebuilt from the current state under a
 * lock on the list itself. Stop ends the thread, stops a VPN this instance started and resets the
 * state.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;
using System.Linq;
using System.Threading;
using DRARITEC;
using SyreRia.Common;
using SyreRia.Common.BRAVEVANCommon;
using SyreRia.UI.Plugin;
using SyreRia.UI.Common.Resources;
using Microsoft.Win32;

namespace SyreRia.UI.Common
{    
    /// <summary>
    /// The latest detected state is exposed through read-only properties, while the due-time fields
    /// below are written both by the detection thread and by thread-pool work items.
    /// </summary>
    public class NetworkConnection
    {
        /// <summary>
        /// Interval between internet checks in seconds when interface is up and running (everything is fine)
        /// </summary>
        private const int InternetInterval = 60;
        /// <summary>
        /// Timeout in seconds for every website probe; it is multiplied by 1000 where passed, so
        /// each probe waits up to 15000 ms.
        /// </summary>
        private const int InternetTimeOut = 15;

        /// <summary>
        /// Interval between location checks in seconds
        /// </summary>
        private const int LocationUpdateInterval = 60;
        private const int LocationUpdateRetry = 5;

        /// <summary>
        /// Interval between state checks (VPN status, Internet) in seconds
        /// </summary>
        private const int CheckStateInterval = 5;

        /// <summary>
        /// Stamped as PluginName on every notification this class produces.
        /// </summary>
        private const string PluginName = "NetworkConnection";

        // Those web sites are checked by the network connection module. All connections tests are
        // done againts each of them.
        // Localization is not an issue here because we use world major sites.
        // Address must not be localized.
        private static readonly string[] PingTests = new string[] 
        { 
            "http://www.google.com", 
            "http://www.yahoo.com", 
            "http://www.bing.com", 
            "http://www.wikipedia.org", 
            "http://www.amazon.com",
            "http://www.talsavik.net"
        };

        /// <summary>
        /// Supplies the site name, user credentials, user id, server address and site list used for
        /// detection and VPN requests; its settings are rewritten and saved when the site name's
        /// casing differs from the server's.
        /// </summary>
        private AppFeatures Features;
        /// <summary>
        /// Non-null exactly between Start and Stop; IsRunning and the guards in Start and Stop rely
        /// on it.
        /// </summary>
        private System.Threading.Thread DetectionThread;
        /// <summary>
        /// True while a queued internet probe runs, so a location change does not reschedule a
        /// probe that is already under way.
        /// </summary>
        private bool InternetUpdateInProgress;

        public Location CurrentLocation { get; private set; }
        /// <summary>
        /// Starts true and Stop sets it back to true, so no "no internet" notice appears until a
        /// probe has actually failed.
        /// </summary>
        public bool InternetDetected { get; private set; }

        public SyreRia.Common.VPNStatus VPNStatus { get; private set; }
        public SyreRia.Common.VPNError VPNError { get; private set; }
        
        /// <summary>
        /// UpdateNotifications and Stop lock this list object while changing it, so readers need
        /// the same lock to see a complete list.
        /// </summary>
        public List<PluginMessage> Notifications { get; private set; }

        /// <summary>
        /// Set only after a StartVPN request returns without throwing and cleared only after
        /// StopVPN succeeds; Stop and the VPN notifications depend on it.
        /// </summary>
        private bool VPNInUse;

        /// <summary>
        /// Consecutive failed probes of the main site while the VPN reports a session; two in a row
        /// stop the VPN.
        /// </summary>
        private int VPNStateIncorrectCount;

        /// <summary>
        /// Signalled by Stop to end the detection loop; Start resets it so a restarted thread keeps
        /// running.
        /// </summary>
        private System.Threading.ManualResetEvent Terminate = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Due times for the three periodic tasks: MinValue means run on the next loop pass, and
        /// MaxValue parks the internet probe while one is queued.
        /// </summary>
        private System.DateTime NextLocationUpdate = System.DateTime.MinValue;
        private System.DateTime NextStateCheck = System.DateTime.MinValue;
        private System.DateTime NextInternetUpdate = System.DateTime.MinValue;
        /// <summary>
        /// Defaults to allowed and falls back to allowed when the permission query fails; it is
        /// only queried while the machine is off every known site.
        /// </summary>
        private bool VPNAccessAllowed = true;

        /// <summary>
        /// Notification text and severity for the five locations; only Unknown is a warning.
        /// </summary>
        private Dictionary<Location, string> LocationMessages = new Dictionary<Location, string>();
        private Dictionary<Location, MessageType> LocationMessageTypes = new Dictionary<Location, MessageType>();

        /// <summary>
        /// The status tables cover Session, Negociation, Initialization and Disconnected;
        /// UpdateNotifications checks for Unknown before any lookup.
        /// </summary>
        private Dictionary<SyreRia.Common.VPNStatus, string> VPNStatusMessages = new Dictionary<SyreRia.Common.VPNStatus, string>();
        private Dictionary<SyreRia.Common.VPNStatus, MessageType> VPNStatusMessageTypes = new Dictionary<SyreRia.Common.VPNStatus, MessageType>();

        /// <summary>
        /// Used both for the access-denied notice and for the current VPN error.
        /// </summary>
        private Dictionary<SyreRia.Common.VPNError, string> VPNErrorMessages = new Dictionary<SyreRia.Common.VPNError, string>();


        /// <summary>
        /// Fills the message tables and sets the initial state; no detection runs until Start.
        /// </summary>
        public NetworkConnection(AppFeatures features)
        {
            this.LocationMessages[Location.Unknown] = ApplicationStrings.MsgNetworkConnectionUnknown;
            this.LocationMessages[Location.TalsavikMainSite] = ApplicationStrings.MsgNetworkConnectionTalsavikMainSite;
            this.LocationMessages[Location.TalsavikOtherSite] = ApplicationStrings.MsgNetworkConnectionTalsavikOtherSite;
            this.LocationMessages[Location.TalsavikUnknownSite] = ApplicationStrings.MsgNetworkConnectionTalsavikUnknownSite;
            this.LocationMessages[Location.NonTalsavikSite] = ApplicationStrings.MsgNetworkConnectionNonTalsavikSite;

            this.LocationMessageTypes[Location.Unknown] = MessageType.Warning;
            this.LocationMessageTypes[Location.TalsavikMainSite] = MessageType.Information;
            this.LocationMessageTypes[Location.TalsavikOtherSite] = MessageType.Information;
            this.LocationMessageTypes[Location.TalsavikUnknownSite] = MessageType.Information;
            this.LocationMessageTypes[Location.NonTalsavikSite] = MessageType.Information;

            this.VPNStatusMessages[SyreRia.Common.VPNStatus.Session] = ApplicationStrings.MsgNetworkConnectionVPNStatusSuccess;
            this.VPNStatusMessages[SyreRia.Common.VPNStatus.Negociation] = ApplicationStrings.MsgNetworkConnectionVPNStatusConnectionInProgress;
            this.VPNStatusMessages[SyreRia.Common.VPNStatus.Initialization] = ApplicationStrings.MsgNetworkConnectionVPNStatusInitializing;
            this.VPNStatusMessages[SyreRia.Common.VPNStatus.Disconnected] = ApplicationStrings.MsgNetworkConnectionVPNStatusDisconnected;

            this.VPNStatusMessageTypes[SyreRia.Common.VPNStatus.Session] = MessageType.Information;
            this.VPNStatusMessageTypes[SyreRia.Common.VPNStatus.Negociation] = MessageType.Warning;
            this.VPNStatusMessageTypes[SyreRia.Common.VPNStatus.Initialization] = MessageType.Warning;
            this.VPNStatusMessageTypes[SyreRia.Common.VPNStatus.Disconnected] = MessageType.Warning;

            this.VPNErrorMessages[SyreRia.Common.VPNError.AlreadyConnected] = ApplicationStrings.MsgNetworkConnectionVPNErrorDisabledDueToMultipleUsers;
            this.VPNErrorMessages[SyreRia.Common.VPNError.Access] = ApplicationStrings.MsgNetworkConnectionVPNErrorAccess;
            this.VPNErrorMessages[SyreRia.Common.VPNError.Authentication] = ApplicationStrings.MsgNetworkConnectionVPNErrorAuthentication;
            this.VPNErrorMessages[SyreRia.Common.VPNError.Security] = ApplicationStrings.MsgNetworkConnectionVPNErrorSecurity;
            this.VPNErrorMessages[SyreRia.Common.VPNError.Dns] = ApplicationStrings.MsgNetworkConnectionVPNErrorDnsError;
            this.VPNErrorMessages[SyreRia.Common.VPNError.TapInterface] = ApplicationStrings.MsgNetworkConnectionVPNErrorTAPInterfaceDisabled;
            this.VPNErrorMessages[SyreRia.Common.VPNError.Other] = ApplicationStrings.MsgNetworkConnectionVPNErrorOther;

            this.Features = features;
            
            this.CurrentLocation = Location.Unknown;
            this.InternetDetected = true;
            this.VPNStatus = SyreRia.Common.VPNStatus.Unknown;
            this.Notifications = new List<PluginMessage>();
        }
        
        /// <summary>
        /// Raised on whichever thread noticed the change: a thread-pool item for internet changes,
        /// the detection thread for location changes, and the caller's thread for VPNStateChanged.
        /// </summary>
        public event ConnectionChangedEventHandler ConnectionChanged;
        /// <summary>
        /// Snapshot of the four state values taken at the moment the event is raised.
        /// </summary>
        public class ConnectionChangedEventArgs
        {
            public bool Internet { get; set; }
            public Location Location { get; set; }
            public SyreRia.Common.VPNStatus VPNStatus { get; set; }
            public SyreRia.Common.VPNError VPNError { get; set; }
        }
        public delegate void ConnectionChangedEventHandler(object sender, ConnectionChangedEventArgs e);
        /// <summary>
        /// Does nothing when there are no subscribers; otherwise each call builds a new snapshot of
        /// the current state.
        /// </summary>
        private void OnConnectionChanged()
        {
            if (this.ConnectionChanged != null)
            {
                this.ConnectionChanged(this, new ConnectionChangedEventArgs { Internet = this.InternetDetected, Location = this.CurrentLocation, VPNStatus = this.VPNStatus, VPNError = this.VPNError });
            }
        }

        /// <summary>
        /// Throws if a detection thread already exists, then subscribes to power and network events
        /// and launches the detection thread.
        /// </summary>
        public void Start()
        {
            if (this.DetectionThread != null)
            {
                throw new Exception("Network connection thread is already started");
            }
            // Clears a Terminate left set by a previous Stop; without it the new thread's first
            // wait would return true and its loop would end at once.
            this.Terminate.Reset();
            //// Hook up system events.
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += new System.Net.NetworkInformation.NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += new System.Net.NetworkInformation.NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
            this.DetectionThread = new System.Threading.Thread(BackgroundDetection);
            this.DetectionThread.Name = "NetworkConnectionDetectionThread";
            this.DetectionThread.Start();            
        }
        /// <summary>
        /// Throws if Start has not been called.
        /// </summary>
        public void Stop()
        {
            if (this.DetectionThread == null)
            {
                throw new Exception("Network connection thread is not started");
            }
            // Set then Join: the loop only sees the signal at its next 250 ms wait, so Stop blocks
            // until the current pass, including any web requests in it, completes.
            this.Terminate.Set();
            this.DetectionThread.Join();
            this.DetectionThread = null;
            // Handlers are removed after the thread ends; a late event can only move
            // NextLocationUpdate, which BackgroundDetection resets on the next Start.
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
            // Only a VPN this instance started is stopped here.
            if (this.VPNInUse)
            {
                this.StopVPN();
            }
            lock(this.Notifications)
            {
                this.Notifications.Clear();
            }
            // Returns location, internet flag and VPN status to their constructor values so a
            // restart begins from Unknown.
            this.CurrentLocation = Location.Unknown;
            this.InternetDetected = true;
            this.VPNStatus = SyreRia.Common.VPNStatus.Unknown;
        }
        public bool IsRunning
        {
            get
            {
                return this.DetectionThread != null;
            }
        }

        /// <summary>
        /// Sets the next location detection to now plus delay_ms; the loop acts on its first pass
        /// after that time, so the default of 0 runs it within about 250 ms. It can also postpone a
        /// detection that was due sooner.
        /// </summary>
        public void RefreshLocation(int delay_ms = 0)
        {
            this.NextLocationUpdate = System.DateTime.Now.AddMilliseconds(delay_ms);
        }

        /// <summary>
        /// Records VPN status and error reported from outside this class; the event and the
        /// notification rebuild happen only when at least one differs from the stored value, so
        /// repeated identical reports produce nothing.
        /// </summary>
        public void VPNStateChanged(SyreRia.Common.VPNStatus vpn_status, SyreRia.Common.VPNError vpn_error)
        {
            bool changed = false;

            // VPN state
            if (this.VPNStatus != vpn_status)
            {
                DRARITEC.Log.Info("[NetworkConnection] VPN status changed from '{0}' to '{1}'", this.VPNStatus, vpn_status);
                this.VPNStatus = vpn_status;
                changed = true;
            }
            if (this.VPNError != vpn_error)
            {
                DRARITEC.Log.Info("[NetworkConnection] VPN error changed from '{0}' to '{1}'", this.VPNError, vpn_error);
                this.VPNError = vpn_error;
                changed = true;
            }

            if (changed)
            {
                this.OnConnectionChanged();
                this.UpdateNotifications();
            }
        }
        /// <summary>
        /// Posts the URL-encoded site name, login and password, joined by '&amp;', to the service's
        /// /StartVPN request. VPNInUse becomes true only if the request returns without throwing;
        /// failures are logged and swallowed, and the state check tries again 5 seconds later while
        /// the status stays Unknown or Disconnected.
        /// </summary>
        private void StartVPN()
        {
            try
            {
                string post_data = string.Format("{0}&{1}&{2}",
                HttpUtility.UrlEncode(this.Features.Settings.Site.Name),
                HttpUtility.UrlEncode(this.Features.Settings.User.Login),
                HttpUtility.UrlEncode(this.Features.Settings.User.Password));
                Utils.ExecuteServiceWebRequest("/StartVPN", post_data);
                this.VPNInUse = true;
            }
            catch (System.Exception ex)
            {
                DRARITEC.Log.Error("Failed to start VPN: {0}", ex);
            }
        }
        /// <summary>
        /// Same error handling as StartVPN; VPNInUse stays true if the request throws.
        /// </summary>
        private void StopVPN()
        {
            try
            {
                Utils.ExecuteServiceWebRequest("/StopVPN");
                this.VPNInUse = false;
            }
            catch (System.Exception ex)
            {
                DRARITEC.Log.Error("Failed to stop VPN: {0}", ex);
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch, so it reflects only the current state; while the
        /// location is Unknown it stays empty. Message ids: 0 location, 1 no internet, 2 VPN
        /// status, 3 VPN access denied or VPN error, 4 unknown site.
        /// </summary>
        private void UpdateNotifications()
        {
            lock (this.Notifications)
            {
                this.Notifications.Clear();
                if (this.CurrentLocation != Location.Unknown)
                {
                    // Location message
                    this.Notifications.Add(new PluginMessage { PluginName = NetworkConnection.PluginName, PluginMessageId = "0", Message = this.LocationMessages[this.CurrentLocation], Type = this.LocationMessageTypes[this.CurrentLocation], ResolutionUrl = null, Width = 0, Height = 0 });

                    // Internet messages
                    if (!this.InternetDetected)
                    {
                        this.Notifications.Add(new PluginMessage { PluginName = NetworkConnection.PluginName, PluginMessageId = "1", Message = ApplicationStrings.MsgNoInternetConnectivityDetected, Type = MessageType.Warning, ResolutionUrl = null, Width = 0, Height = 0 });
                    }

                    // VPN messages
                    if (!this.VPNAccessAllowed)
                    {
                        this.Notifications.Add(new PluginMessage { PluginName = NetworkConnection.PluginName, PluginMessageId = "3", Message = this.VPNErrorMessages[SyreRia.Common.VPNError.Access], Type = MessageType.Error, ResolutionUrl = null, Width = 0, Height = 0 });
                    }
                    else if (this.VPNInUse)
                    {
                        if (this.VPNStatus != SyreRia.Common.VPNStatus.Unknown)
                        {
                            this.Notifications.Add(new PluginMessage { PluginName = NetworkConnection.PluginName, PluginMessageId = "2", Message = this.VPNStatusMessages[this.VPNStatus], Type = this.VPNStatusMessageTypes[this.VPNStatus], ResolutionUrl = null, Width = 0, Height = 0 });
                        }
                        if (this.VPNError != SyreRia.Common.VPNError.None)
                        {
                            // The same VPN error is an Error while the internet is reachable and
                            // only a Warning otherwise.
                            this.Notifications.Add(new PluginMessage { PluginName = NetworkConnection.PluginName, PluginMessageId = "3", Message = this.VPNErrorMessages[this.VPNError], Type = this.InternetDetected ? MessageType.Error : MessageType.Warning, ResolutionUrl = null, Width = 0, Height = 0 });
                        }
                    }

                    if (this.CurrentLocation == Location.TalsavikUnknownSite)
                    {
                        // Added whatever the VPN state is, whenever the configured site is not
                        // among those the server reported.
                        this.Notifications.Add(new PluginMessage { PluginName = NetworkConnection.PluginName, PluginMessageId = "4", Message = ApplicationStrings.MsgNetworkConnectionVPNDisabled, Type = MessageType.Warning, ResolutionUrl = null, Width = 0, Height = 0 });
                    }
                }
            }
        }

        /// <summary>
        /// Only a resume triggers a refresh; other power modes are ignored.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if(e.Mode == PowerModes.Resume)
            {
                // A resume takes some time to re-activate all hardware so let's force an update in 5 seconds in case the network is on
                // Let the connection module a chance to detect the Talsavik site DNS
                this.RefreshLocation(5000);
            }
        }
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            // Some changes were detected, lets force the update in 2.5 seconds
            // Let the connection module a chance to detect the Talsavik site DNS
            this.RefreshLocation(2500);
        }
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Some changes were detected, lets force the update in 2.5 seconds
            // Let the connection module a chance to detect the Talsavik site DNS
            this.RefreshLocation(2500);
        }

        /// <summary>
        /// Runs on the detection thread until Terminate is set, waking every 250 ms and running
        /// whichever of the three tasks is due.
        /// </summary>
        private void BackgroundDetection()
        {
            // Index into PingTests shared by every queued probe; each probe advances it by one
            // when the first site answers and by two when it does not.
            int current_ping_target = 0;
            // Both due times start at MinValue so the first pass probes the internet and detects
            // the location immediately.
            this.NextLocationUpdate = DateTime.MinValue;
            this.NextInternetUpdate = DateTime.MinValue;

			while (!Terminate.WaitOne(250))
			{
                if (DateTime.Now > this.NextInternetUpdate)
                {
                    // Parked at MaxValue so later passes do not queue a second probe; the work
                    // item's finally block sets the real next time.
                    this.NextInternetUpdate = DateTime.MaxValue;
                    this.InternetUpdateInProgress = true;                    
                    ThreadPool.QueueUserWorkItem(delegate(object state)
                    {
                        int frequency = 1;
                        try
                        {
                            // Two sites in a row must both fail before connectivity is reported
                            // lost; && skips the second probe when the first succeeds.
                            if (!NetworkUtils.CheckWebsiteAvailability(PingTests[current_ping_target++], 1000 * NetworkConnection.InternetTimeOut)
                                && !NetworkUtils.CheckWebsiteAvailability(PingTests[current_ping_target++], 1000 * NetworkConnection.InternetTimeOut))
                            {
                                // No need to frequently check the internet connection if there is no connectivity at all.
                                frequency = 10;
                                // State, event and notifications change only on a transition, not
                                // on every probe.
                                if (this.InternetDetected)
                                {
                                    this.InternetDetected = false;

                                    this.OnConnectionChanged();
                                    this.UpdateNotifications();
                                }
                            }
                            else
                            {
                                if (!this.InternetDetected)
                                {
                                    this.InternetDetected = true;

                                    this.OnConnectionChanged();
                                    this.UpdateNotifications();
                                }
                            }
                            // Reset once the index reaches Length - 1 or more: with six sites, two
                            // failing rounds from 0 leave 4, a third leaves 6 and resets to 0.
                            if (current_ping_target >= NetworkConnection.PingTests.Length - 1)
                            {
                                current_ping_target = 0;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Log.Debug("Error detecting internet connectivity: {0}", ex);
                        }
                        finally
                        {
                            // Integer division gives a 60-second wait after a success and 60 / 10
                            // = 6 seconds after both probes failed; an exception thrown by a probe
                            // keeps frequency at 1, so 60 seconds.
                            this.NextInternetUpdate = System.DateTime.Now.AddSeconds(NetworkConnection.InternetInterval / frequency);
                            this.InternetUpdateInProgress = false;
                        }
                    });
                }

				if (DateTime.Now > NextLocationUpdate)
				{
					Log.Debug("Updating network location...");

                    // Configured site DNS name, compared against the names of the sites the
                    // detection call returns.
                    string kibox_dns = this.Features.Settings.Site.Name;

					try
					{
                        Location old_location = this.CurrentLocation;

                        SiteData[] server_sites = null;
                        // A null return is treated as being off every site; otherwise server_sites
                        // holds the sites to match against.
                        if (NetworkUtils.DetectKiboxAddress(ref server_sites) == null)
                        {
                            this.CurrentLocation = Location.NonTalsavikSite;
                        }
                        else
                        {
                            // Exact match first, then case-insensitive; on a case-insensitive hit
                            // the stored name takes the server's casing and settings are saved,
                            // e.g. a configured "SITE1" against the server's "site1" becomes
                            // "site1", so later passes match exactly.
                            SiteData this_site = server_sites.FirstOrDefault(p => p.DNS == kibox_dns);
                            if (this_site == null)
                            {
                                this_site = server_sites.FirstOrDefault(p => p.DNS.ToLowerInvariant() == kibox_dns.ToLowerInvariant());
                                if (this_site != null)
                                {
                                    this.Features.Settings.Site.Name = this_site.DNS;
                                    this.Features.Settings.Save();
                                }
                            }
                            // No match means the configured site is not among the server's sites;
                            // a match flagged This is the main site, any other match another site.
                            if (this_site == null)
                            {
                                this.CurrentLocation = Location.TalsavikUnknownSite;
                            }
                            else if (this_site.This)
                            {
                                this.CurrentLocation = Location.TalsavikMainSite;
                            }
                            else
                            {
                                this.CurrentLocation = Location.TalsavikOtherSite;
                            }
                        }

                        // Notifications are rebuilt on every detection pass, while the event fires
                        // only when the location changed.
                        this.UpdateNotifications();

                        if (this.CurrentLocation != old_location)
                        {
                            Log.Info("New network location is {0}, was previously {1}", this.CurrentLocation, old_location);

                            this.OnConnectionChanged();

                            // Reset HTTP proxy for Talsavik sites and Talsavik Wiki sites.
                            NetworkUtils.ResetWebServerUrls();

                            // On network change, reset the next internet update, unless obviously
                            // it is being performed right before (to avoid infinite loop).
                            // If network changes, where probably connecting to something new. So
                            // we might have new location or new connectivity.
                            if (!this.InternetUpdateInProgress)
                            {
                                this.NextInternetUpdate = System.DateTime.MinValue;
                            }

                            // On network change, force the next state check too.
                            this.NextStateCheck = System.DateTime.MinValue;
                        }

                        // Check if user has access to VPN if we are on a Non Talsavik site.
                        if (this.CurrentLocation == Location.NonTalsavikSite)
                        {
                            try
                            {
                                using (var client = NetworkUtils.GetWebClient())
                                {
                                    // Asks the site server whether this user may use the VPN; the
                                    // response body must parse as a boolean, and any failure,
                                    // including a parse error, leaves access allowed.
                                    string url = NetworkUtils.GetWebServerUrl(CommonConfig.WebProtocol + this.Features.Settings.Site.Server + "/KWXVPN/IsUserAllowed?user_id=" + this.Features.User.Id.ToString());
                                    string result = client.DownloadString(url);
                                    this.VPNAccessAllowed = Boolean.Parse(result);
                                }
                            }
                            catch (System.Exception ex)
                            {
                                Log.Warning("Failed to check if user is allowed to access VPN: {0}", ex);
                                this.VPNAccessAllowed = true;
                            }
                        }
                        
                        Log.Debug("Current location: {0}", this.CurrentLocation);
					}
					catch (System.Exception ex)
					{
						Log.Error("Failed to detect current location: {0}", ex);
					}
					finally
					{
						// The next detection is 60 seconds away whether this pass succeeded or
						// threw, unless RefreshLocation or a failed VPN check moves it earlier.
						NextLocationUpdate = System.DateTime.Now.AddSeconds(LocationUpdateInterval);
					}
				}

				// Detect the topology when required.
				if (System.DateTime.Now >= this.NextStateCheck)
				{
                    // Every 5 seconds: off every known site the VPN is started or verified; on a
                    // known site it is stopped.
                    if (this.CurrentLocation == Location.NonTalsavikSite)
                    {
                        if (this.VPNStatus == SyreRia.Common.VPNStatus.Unknown || this.VPNStatus == SyreRia.Common.VPNStatus.Disconnected)
                        {
                            this.VPNStateIncorrectCount = 0;
                            if (this.VPNAccessAllowed)
                            {
                                // Stop before Start so each attempt begins from a stopped client;
                                // this repeats every 5 seconds while the status stays Unknown or
                                // Disconnected and access is allowed.
                                this.StopVPN();
								this.StartVPN();
                            }
                        }
                        else if (this.VPNStatus == SyreRia.Common.VPNStatus.Session)
                        {
                            // Fallback address, used when no main site exists or reading the site
                            // list throws.
                            string site_ip_address = "10.1.1.1";
                            try
                            {
                                Site this_site = this.Features.Sites.FirstOrDefault(p => p.MainSite);
                                if (this_site != null)
                                {
                                    site_ip_address = this_site.LanIpAddress;
                                }
                            }
                            catch
                            { }
                            string site_url = NetworkUtils.GetWebServerUrl("http://" + site_ip_address);
                            // Lets check if the Talsavik site is really accessible.
                            if (NetworkUtils.CheckWebsiteAvailability(site_url, 1000 * NetworkConnection.InternetTimeOut))
                            {
                                this.VPNStateIncorrectCount = 0;
                            }
                            else
                            {
                                // One failure is tolerated: the first leaves the count at 1, the
                                // second makes it 2 and stops the VPN.
                                this.VPNStateIncorrectCount++;
                                // Have two failed tests in a row to stop the VPN.
                                if (this.VPNStateIncorrectCount > 1)
                                {
                                    Log.Info("Stopping VPN client as {0} is not reachable", site_url);
                                    this.StopVPN();
                                    // Force a new detection of network connectivity.
                                    this.NextLocationUpdate = DateTime.MinValue;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Main location has changed
                        if (this.VPNStatus != SyreRia.Common.VPNStatus.Unknown || this.VPNError != SyreRia.Common.VPNError.None)
                        {
                            // Called without checking VPNInUse, so it also runs when this instance
                            // did not start the VPN but a status or error is still reported.
                            this.StopVPN();
                        }
                    }
                    // Rescheduled only after the whole check, so a slow site probe delays the next
                    // check by its own duration.
                    this.NextStateCheck = System.DateTime.Now.AddSeconds(CheckStateInterval);
				}
			}
        }
    }
}
