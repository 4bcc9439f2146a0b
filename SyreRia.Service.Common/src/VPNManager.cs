using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Web;
using DRARITEC.OpenVPN;
using SyreRia.Common;

namespace SyreRia.Service.Common
{
	/// <summary>
	/// Manages the VPN client
	/// </summary>
	public class VPNManager : SubService
	{
		#region Properties

        /// <summary>
        /// Interval between connection retries, in seconds
        /// </summary>
        private const int ConnectionRetryInterval = 30;

		/// <summary>
		/// Commands handling thread
		/// </summary>
		Thread thread = null;

		/// <summary>
		/// VPN client
		/// </summary>
		TalsavikVPN vpn_client = null;

        /// <summary>
        /// VPN client process name
        /// </summary>
        string vpn_client_process_name = null;

        /// <summary>
        /// Path to 'openvpn.exe' client
        /// </summary>
        string openvpn_path = null;

        /// <summary>
        /// Termination event handle
        /// </summary>
        ManualResetEvent terminate = new ManualResetEvent(false);


        /// <summary>
        /// Current VPN status
        /// </summary>
        VPNStatus Status = VPNStatus.Disconnected;

        /// <summary>
        /// Current VPN error
        /// </summary>
        VPNError Error = VPNError.None;

        /// <summary>
        /// DNS of VPN server
        /// </summary>
        string Dns = String.Empty;

        /// <summary>
        /// VPN connection login
        /// </summary>
        string Login = String.Empty;

        /// <summary>
        /// VPN connection password
        /// </summary>
        string Password = String.Empty;

        /// <summary>
        /// Data access lock
        /// </summary>
        Object Lock = new Object();

        /// <summary>
        /// Timestamp of the last time VPN initialization has been checked
        /// </summary>
        DateTime VPNInitializationCheckTimestamp = DateTime.MinValue;

		/// <summary>
		/// Flag indicating that the error detecting the VPN interface name has been logged 
		/// </summary>
		bool error_detecting_vpn_interface_name_logged = false;
		
		#endregion


		#region Methods


		/// <summary>
		/// Constructor
		/// </summary>
		public VPNManager(Service parent_service) : base(parent_service) {			
		}


		/// <summary>
		/// Main thread function
		/// </summary>
		private void Execute() {
            while (terminate.WaitOne(5000) == false) {

                NotifyState();

                // Stop VPN if it is not initialized after some time
                if (VPNInitializationCheckTimestamp != DateTime.MinValue) {
                    if (DateTime.Now.Subtract(VPNInitializationCheckTimestamp).TotalSeconds >= 60) {
                        VPNInitializationCheckTimestamp = DateTime.MinValue;
                        StopVPN();
                    }
                }
            }
		}




        /// <summary>
        /// Notify connected clients that something change occured
        /// </summary>
        private void NotifyState() {
            DRARITEC.Log.Debug("Notifying client of VPN state change (status={0}, error={1})", Status, Error);
            ParentService.DispatchEvent(NotifyEvent.VPNState,
                                        String.Format("{0};{1}", (Int32)Status, (Int32)Error));
        }


        /// <summary>
        /// Update the VPN current status and/or error state
        /// </summary>
        /// <param name="status">New VPN status</param>
        /// <param name="error">New VPN error state</param>
        private void UpdateState(VPNStatus status, VPNError error) {
            lock (Lock) {
                bool changed = false;

                if (Status != status) {
                    DRARITEC.Log.Info("[VPNManager] VPN status changed from '{0}' to '{1}'", Status, status);
                    Status = status;
                    changed = true;
                }

                if (Error != error) {
                    DRARITEC.Log.Info("[VPNManager] VPN error changed from '{0}' to '{1}'", Error, error);
                    Error = error;
                    changed = true;
                }

                if (changed) {
                    NotifyState();
                }
            }
        }

        #region Overridden SubService methods

		/// <summary>
		/// Start the VPN manager
		/// </summary>
		public override void Start() {
			if (this.thread != null)
				throw new Exception("VPNManager already started");

            UpdateState(VPNStatus.Disconnected, VPNError.None);

			// Start command handling thread
			this.terminate.Reset();
			this.thread = new Thread(new ThreadStart(this.Execute));
			this.thread.Name = "VPNManagerThread";
			this.thread.Start();

            // Log current VPN clients versions
            DRARITEC.Log.Info("Detected TAP drivers version(s): {0}", String.Join(", ", VPNDriversVersions));

            // Check drivers version and update them if needed
            CheckVPNDriversVersion();

            // Register WebServer GET methods
            ParentService.RegisterWebHttpGetHandler("/StartVPN", HttpGetStartVPN);
            ParentService.RegisterWebHttpGetHandler("/StopVPN", HttpGetStopVPN);
		}

		/// <summary>
		/// Stop the VPN manager
		/// </summary>
		public override void Stop() {
			if (this.thread == null)
				throw new Exception("VPNManager not started");
			
            // Stop the VPN client
			this.StopVPN();

            // Terminate the service
            this.terminate.Set();
			this.thread.Join();
			this.thread = null;

            // Unregister WebServer methods
            ParentService.UnregisterWebHttpGetHandler("/StopVPN");
            ParentService.UnregisterWebHttpGetHandler("/StartVPN");
		}

        public override void HandleUserStatus(User user, DRARITEC.WebService.HttpResponseStream response) {
            base.HandleUserStatus(user, response);
            response.WriteLine("VPNDriversVersions: {0}", String.Join(", ", VPNDriversVersions));
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Check OpenVPN drivers version and update them if needed
        /// </summary>
        private void CheckVPNDriversVersion()
        {
            // Check for drivers version in a distinct thread, because it may block for a long time
            ThreadPool.QueueUserWorkItem(e=> {
                try
                {
                    // Check version and update TAP driver if needed
                    if (!SyreRia.Common.Utils.CheckOpenVPNDriversVersion(VPNDriversVersions))
                    {
                        DRARITEC.Log.Warning("OpenVPN TAP driver is outdated, trying to update it");

                        string fulldir = System.IO.Path.Combine(InstallUtils.GetInstallationPath(), "..");
                        string tapinstall_fullname = System.IO.Path.Combine(fulldir, "tapinstall.exe");

                        int result = DRARITEC.Shell.ShellCmdWithResult(fulldir, tapinstall_fullname,
                                                                   "update \"{0}\" tap0901",
                                                                   System.IO.Path.Combine(fulldir, "TapDriver", "OemWin2k.inf"));
                        if (result != 0)
                        {
                            DRARITEC.Log.Error("Error updating OpenVPN TAP driver: exit code={0}", result);
                        }
                    }
                }
                catch (Exception exc)
                {
                    DRARITEC.Log.Error("Failed to check OpenVPN TAP nework adapter version: {0}", exc);
                }
            });
        }



        /// <summary>
        ///  Name of OpenVPN virtual network interface (only works if it is installed!)
        /// </summary>
        string VPNInterfaceName
        {
            get
            {
                try
                {
                    // Retrieve the names of all TAP interfaces from OpenVPN
                    var executablePath = System.IO.Path.Combine(InstallUtils.GetInstallationPath(), "..", "tapinstall.exe");
                    var process = new System.Diagnostics.Process();
                    process.StartInfo = new System.Diagnostics.ProcessStartInfo(executablePath, "hwids tap0901");
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.WorkingDirectory = string.Empty;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardInput = true;
                    process.Start();
                    // Both outputs are read while the tool runs, so a full pipe cannot block it
                    process.BeginErrorReadLine();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    process.Close();
                    string[] lines = output.Split('\n');

                    // Only get the first interface found with the 'tap0901' hardware id
                    var line = lines.FirstOrDefault(e => e.Contains("Name: "));

                    if (!string.IsNullOrEmpty(line))
                    {
                        // Reset detection error logging flag
                        error_detecting_vpn_interface_name_logged = false;

                        // Return first detected TAP interface
                        return line.Trim().Substring(6).Trim();
                    }
                }
                catch (Exception exc)
                {
                    // Log the error only once
                    if (!error_detecting_vpn_interface_name_logged)
                    {
                        error_detecting_vpn_interface_name_logged = true;
                        DRARITEC.Log.Error("Error checking for TAP network adapter name: {0}", exc);
                    }
                }
                
                // Fallback to hardcoded value
                return "TAP-Windows Adapter V9";
            }
        }


        /// <summary>
        /// Versions for TAP virtual network drivers
        /// </summary>
        string[] VPNDriversVersions
        {
            get
            {
                try
                {
                    // Retrieve the drivers versions for TAP drivers from OpenVPN
                    var executablePath = System.IO.Path.Combine(InstallUtils.GetInstallationPath(), "..", "tapinstall.exe");
                    var process = new System.Diagnostics.Process();
                    process.StartInfo = new System.Diagnostics.ProcessStartInfo(executablePath, "drivernodes tap0901");
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.WorkingDirectory = string.Empty;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardInput = true;
                    process.Start();
                    // Both outputs are read while the tool runs, so a full pipe cannot block it
                    process.BeginErrorReadLine();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    process.Close();
                    string[] lines = output.Split('\n');

                    // Retrieve  versions of detected drivers
                    List<string> drivers_versions = new List<string>();
                    var versions = lines.Where(e => e.Contains("Driver version is "));

                    // Take the text after the 'Driver version is ' text, taking care
                    // to trim the remaining text
                    foreach (var version in versions)
                    {
                        drivers_versions.Add(version.Trim().Substring(18).Trim());
                    }
                    return drivers_versions.OrderBy(e => e).ToArray();
                }
                catch (Exception exc)
                {
                    DRARITEC.Log.Error("Error checking for TAP drivers version: {0}", exc);
                    return new string[] { };
                }
            }
        }

        #endregion



        #region WebServer requests processing methods


        /// <summary>
        ///  Process the 'StartVPN' web server method
        /// </summary>
        /// <param name="parameters">Web request parameters</param>
        /// <param name="response">Response stream</param>
        /// <param name="client_data">Client request data</param>
        public void HttpGetStartVPN(DRARITEC.WebService.WebRequestParameters parameters,
							        DRARITEC.WebService.HttpResponseStream response,
							        DRARITEC.WebService.WebClientData client_data) {
            // POST requests parameters are: <dns>&<login>&<encrypted-password>
            String[] post_parameters = client_data.Content.Split('&');
            if (post_parameters.Length != 3)
            {
                DRARITEC.Log.Error("Received invalid request to start VPN");
                return;
            }

            DRARITEC.Log.Info("Received request to start VPN for user '{0}', login '{1}'", post_parameters[1], post_parameters[0]);
            PrepareVPN(post_parameters[0],          // DNS
                       post_parameters[1],          // Username
                       CryptoUtils.DecryptString(post_parameters[2])); // Decrypted password
            
            // Start VPN
            StartVPN();
        }


        /// <summary>
        ///  Process the 'StopVPN' web server method
        /// </summary>
        /// <param name="parameters">Web request parameters</param>
        /// <param name="response">Response stream</param>
        /// <param name="client_data">Client request data</param>
        public void HttpGetStopVPN(DRARITEC.WebService.WebRequestParameters parameters,
							       DRARITEC.WebService.HttpResponseStream response,
							       DRARITEC.WebService.WebClientData client_data) {
            DRARITEC.Log.Info("Received request to stop VPN");
            StopVPN();
        }
        #endregion



        /// <summary>
        /// Prepare for VPN connection
        /// </summary>
        /// <param name="dns">DNS or IP address of VPN gateway</param>
        /// <param name="login">VPN connection login</param>
        /// <param name="password">VPN connection password</param>
        private void PrepareVPN(string dns, string login, string password) {
            // Try to resolve paths to VPN client locations
            openvpn_path = System.IO.Path.Combine(InstallUtils.GetInstallationPath(), "..", "OpenVPN", "openvpn.exe");

            // If the executable files arent't found where expected, let the DRARITEC.OpenVPN class find them if it can
            // (if it can't, this will generate an error)
            if (!System.IO.File.Exists(openvpn_path))
            {
                DRARITEC.Log.Warning("Couldn't find installed version of OpenVPN in path '{0}', using DRARITEC.OpenVPN version", openvpn_path);
                openvpn_path = String.Empty;
            }

            this.Dns = dns;
            this.Login = login;
            this.Password = password;
        }


		/// <summary>
		/// Start the VPN connection
		/// </summary>
        private void StartVPN() {
            try {

                // If there are multiple users connected to the service, the VPN cannot be started
                if (ParentService.HasMultipleUsers) {
                    DRARITEC.Log.Warning("VPN is disabled because there are multiple users connected to the service");
                    UpdateState(VPNStatus.Disconnected, VPNError.ConnectionFailure);
                    return;
                }

                // A client still running from an earlier request is stopped first
                if (vpn_client != null)
                    StopVPN();

                // Update VPN state
                UpdateState(VPNStatus.Initializing, VPNError.None);

                // Remember current time, to be able to check for initialization timeout
                VPNInitializationCheckTimestamp = DateTime.Now;

                // Check for presence of the TAP-Windows network interface, installed with the VPN package
                try
                {
                    List<string> detected_interfaces = new List<string>();
                    bool found = false;
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (ni.Description.StartsWith(VPNInterfaceName))
                        {
                            found = true;
                            break;
                        }

                        // Build a list of all detected interfaces, in case the TAP interface isn't present
                        detected_interfaces.Add(String.Format("'{0}' ('{1}')", ni.Name, ni.Description));
                    }

                    // Check if the TAP network interface was found
                    if (found == false)
                    {
                        DRARITEC.Log.Error("Error finding TAP interface, detected interfaces: {0}", String.Join(", ", detected_interfaces.ToArray()));
                        UpdateState(VPNStatus.Disconnected, VPNError.MissingTAPDevice);
                        return;
                    }
                }
                catch (Exception exc)
                {
                    DRARITEC.Log.Error("Error checking TAP network interfaces state: {0}", exc);
                }


                // Resolve DNS and get OpenVPN service endpoint (hostname and port)
                DnsEndPoint endpoint = NetworkUtils.GetOpenVPNEndpoint(Dns);
                if (endpoint == null)
                {
                    UpdateState(VPNStatus.Disconnected, VPNError.VPNServerIPResolutionFailure);
                    return;
                }


                // Start VPN client
                DRARITEC.Log.Info("Starting VPN client for '{0}' ({1}:{2}), user '{3}' (openvpn path={4})",
                                      Dns, endpoint.Host, endpoint.Port, Login,
                                      String.IsNullOrEmpty(openvpn_path) ? "/" : openvpn_path);


                // Create VPN client instance
                vpn_client = new TalsavikVPN(endpoint.Host, endpoint.Port, System.IO.Path.Combine(InstallUtils.AssemblyDirectory, "Keys", "ca.crt"), Login, Password);

                // Register for OpenVPN events
                vpn_client.StateChanged += new EventHandler<StateChangeEventArgs>(vpn_client_StateChanged);
                vpn_client.Error += new EventHandler<ErrorEventArgs>(vpn_client_Error);
                vpn_client.Information += new EventHandler<InformationEventArgs>(vpn_client_Information);

                // Start OpenVPN client
                if (String.IsNullOrEmpty(openvpn_path))
                {
                    // Use the OpenVPN client from the 'DRARITEC.OpenVPN' assembly
                    vpn_client.Start();
                }
                else
                {
                    // Use the OpenVPN client installed separately
                    vpn_client.Start(openvpn_path);
                }

                vpn_client_process_name = System.IO.Path.GetFileNameWithoutExtension(vpn_client.ProcessName);
            }
            catch (Exception exc) {
                DRARITEC.Log.Error("Failed to start VPN client: {0}", exc);
            }
        }





		/// <summary>
		/// Stop VPN connection
		/// </summary>
		private void StopVPN() {
            // Stop VPN client
			if (this.vpn_client != null) {
				this.vpn_client.Stop();
				this.vpn_client = null;

                // Kill remainings instances of openvpn client...
                if (!String.IsNullOrEmpty(vpn_client_process_name))
                    OpenVPN.KillRemainingInstances(vpn_client_process_name);
			}

            // Update VPN state
            UpdateState(VPNStatus.Disconnected, VPNError.None);
		}


        /// <summary>
        /// Called when VPN connection state changed
        /// </summary>
        void vpn_client_StateChanged(object sender, StateChangeEventArgs e)
        {
            DRARITEC.Log.Debug("VPN: State changed from {0} to {1}", e.OldState, e.NewState);

            // We received notification from VPN, no need to check initialization status
            VPNInitializationCheckTimestamp = DateTime.MinValue;

            // Reset Zimit DNS cache
            NetworkUtils.ResetWebServerUrls();

            // Update application if VPN is connected/disconnected (except when there's another error)
            switch (e.NewState)
            {
                case State.Resolving:
                    UpdateState(VPNStatus.Connecting, Error);
                    DRARITEC.Log.Info("VPN process: resolution in progress...");
                    break;

                case State.Reconnecting:
                    UpdateState(VPNStatus.Connecting, Error);
                    DRARITEC.Log.Warning("VPN process: trying to reconnect...");
                    break;

                case State.Connected:
                    UpdateState(VPNStatus.Connected, VPNError.None);
                    DRARITEC.Log.Info("Connected to Talsavik network through VPN");
                    break;

                case State.Exiting:
                    UpdateState(VPNStatus.Disconnecting, Error);
                    DRARITEC.Log.Info("Disconnected from Talsavik network through VPN");
                    break;
            }
        }


		/// <summary>
		/// Called when an error occurs on the VPN connection
		/// </summary>
		void vpn_client_Error(object sender, ErrorEventArgs e)
		{
			if (vpn_client != null) {
				string msg = DRARITEC.Log.GetExceptionMessage(e.Exception);
				DRARITEC.Log.Error("VPN connection error: {0}", msg);
				if (e.Exception is TimeoutException) {
                    UpdateState(Status, VPNError.Timeout);
					return;
				}
				if (msg.StartsWith("Authentication failed: ")) {
					msg = msg.Substring(23);
                    if (msg.Contains("VPN access not granted"))
                    {
                        UpdateState(Status, VPNError.VPNAccessNotGranted);
                        return;
					}
                    else if (msg.Contains("Bad user or password"))
                    {
                        UpdateState(Status, VPNError.WrongRootPassword);
                        return;
					} else {
                        UpdateState(Status, VPNError.AuthFailure);
                        return;
					}
				}
				UpdateState(Status, VPNError.AuthFailure);
			}
        }


        /// <summary>
        /// Called when the VPN client reports information
        /// </summary>
        void vpn_client_Information(object sender, InformationEventArgs e)
        {
            DRARITEC.Log.Info("[VPN] {0}", e.Message);
        }
        #endregion
    }
}
