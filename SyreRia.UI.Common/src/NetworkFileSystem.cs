/*
 * Keeps network file shares mounted for each known site on a background thread. Start launches a
 * loop that, once per polling interval and only when the location is known, asks each site's
 * server for the user's access level. It keeps one share description per site index, plus a
 * separate per-user share for the configured home site, and lets Features assign drive letters. It
 * then connects or disconnects each share and rebuilds the notification list. NetworkShares and
 * Notifications are read by callers while the thread changes them, and are guarded by locking on
 * the lists themselves; Stop ends the loop and clears all state so Start can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DRARITEC;
using SyreRia.Common;
using SyreRia.UI.Common.Resources;
using SyreRia.UI.Plugin;
using BRAVEVAN.NFS;
using BRAVEVAN.NFS.Server;

namespace SyreRia.UI.Common
{
	public class NetworkFileSystem
	{
		/// <summary>
		/// Default letter used to build the stored drive setting, for example "K:" in UserSettings.
		/// </summary>
		public const char DefaultDriveLetter = 'K';
		public const char UserFolderDriveLetter = 'U';

		private const string PluginName = "NetworkFileSystem";

		private const int UpdateNetworkDrivesIntervalFast = 5;
		/// <summary>
		/// Seconds between full refresh passes; it is applied after every pass in the finally block
		/// of BackgroundConnection.
		/// </summary>
		private const int UpdateNetworkDrivesInterval = 60;

		/// <summary>
		/// Time of the next refresh pass; DateTime.MinValue makes the next loop iteration refresh
		/// at once, which ForceRefresh relies on.
		/// </summary>
		private System.DateTime NextNetworkDriveUpdate;

		/// <summary>
		/// Set by Stop to end the loop; also polled with a zero timeout between slow network steps
		/// so a stop request takes effect in the middle of a pass.
		/// </summary>
		private ManualResetEvent Terminate = new ManualResetEvent(false);
		private AppFeatures Features;
		private Thread ConnectionThread;

		/// <summary>
		/// Status messages for the UI, rebuilt from scratch by UpdateNotifications; code touching
		/// the list locks on it, as Stop and UpdateNotifications do.
		/// </summary>
		public List<PluginMessage> Notifications { get; private set; }

		/// <summary>
		/// When true (the default), shares still connected are disconnected as the background
		/// thread leaves its loop.
		/// </summary>
		public bool DisconnectNetworkShares { get; set; }

		/// <summary>
		/// Non-empty when share preparation left a share without a local path; UpdateNotifications
		/// then adds a warning message.
		/// </summary>
		private string NetworkSharePreparationError { get; set; }

		/// <summary>
		/// One description per site index, reused across passes; a non-null Share means that share
		/// is currently connected.
		/// </summary>
		private System.Collections.Generic.List<NetworkShareDescription> NetworkShares { get; set; }
		
		/// <summary>
		/// Share of the user's own folder on the site named in Settings.Site.Name; created on the
		/// first pass that sees that site and kept until Stop.
		/// </summary>
		private NetworkShareDescription UserNetworkShare { get; set; }

		public NetworkFileSystem(AppFeatures features)
		{
			Features = features;
			Notifications = new System.Collections.Generic.List<PluginMessage>();
			NetworkShares = new System.Collections.Generic.List<NetworkShareDescription>();
			DisconnectNetworkShares = true;
		}

		public void Start()
		{
			// Only one thread may run, so a second Start without Stop throws.
			if (ConnectionThread != null) {
				throw new System.Exception("Network file system thread is already started");
			}
			// Stop leaves the event set, so it must be reset before a restarted loop can run.
			Terminate.Reset();
			ConnectionThread = new System.Threading.Thread(BackgroundConnection);
			ConnectionThread.Name = "NetworkFileSystemConnectionThread";
			ConnectionThread.Start();
		}

		public void Stop()
		{
			if (ConnectionThread == null) {
				throw new System.Exception("Network file system thread is not started");
			}
			Terminate.Set();
			// Join waits for the loop's own disconnect step, so shares are released before the
			// state below is cleared.
			ConnectionThread.Join();
			ConnectionThread = null;
			lock (this.Notifications) {
				this.Notifications.Clear();
			}
			this.NetworkSharePreparationError = null;
			this.NetworkShares.Clear();
			this.UserNetworkShare = null;
		}

		public bool IsRunning
		{
			get { return ConnectionThread != null; }
		}

		public string[] ConnectedNetworkShares
		{
			get
			{
				lock (NetworkShares)
				{
					// Only connected shares are listed, and Distinct removes repeated DNS names;
					// the lock is needed because the background thread adds and removes entries.
					return this.NetworkShares.Where(p => p.Share != null).Select(p => p.Dns).Distinct().ToArray();
				}
			}
		}

		/// <summary>
		/// Fills a description from site data: Dns and Server come from the site, and the path is a
		/// fixed root name followed by path_suffix, so an empty suffix gives the site root and
		/// "\Users\&lt;login&gt;" gives the user folder.
		/// </summary>
		private void UpdateNetworkShareDescription(NetworkShareDescription network_share, Site site, string name, string path_suffix)
		{
			network_share.Dns = site.Dns;
			network_share.Name = name;
			network_share.Description = string.Format("Talsavik File Server ({0})", name);
			network_share.Server = site.LanIpAddress;
			network_share.Path = "Talsavik" + path_suffix;
		}

		/// <summary>
		/// Brings one share in line with its access level. Outside a known site it acts only while
		/// a VPN is up. Without access, a connected share is disconnected. With access, it connects
		/// only if the share is not yet connected, a local path was assigned and the server answers
		/// an HTTP probe. All failures, including the probe exception, are logged here and do not
		/// propagate, so one bad server does not abort the pass.
		/// </summary>
		private void CheckNetworkDrive(NetworkShareDescription network_share)
		{
            try
            {
                var location = this.Features.NetworkConnection.CurrentLocation;
                if ((location == Location.TalsavikUnknownSite) || (location == Location.NonTalsavikSite))
                {
                    if (this.Features.NetworkConnection.VPNStatus != VPNStatus.InVPN)
                    {
                        return;
                    }
                }
                if (network_share.Access != ServerAccess.Access)
                {
                    if (network_share.Share != null)
                    {
                        this.Features.DisconnectNetworkShare(network_share);
                    }
                }
                else
                {
                    if (network_share.Share != null)
                    {
                        return;
                    }

                    if (string.IsNullOrEmpty(network_share.LocalPath))
                    {
                        return;
                    }

                    // Stop checks around the slow probe let a stop request end the pass without
                    // starting a new connection.
                    if (this.Terminate.WaitOne(0))
                    {
                        return;
                    }

                    // test if we have internet hence able to reach SERVER or if we have internal network hence able to contact Kibox directly
                    if (!NetworkUtils.CheckWebsiteAvailability($"http://{network_share.Server}", Constants.CheckWebsiteAvailabilityTimeOut))
                    {
                        throw new DRARITEC.ExceptionFmt("Unable to contact server {0} (web request failed)", network_share.Server); // NOTRANSLATE
                    }

                    if (this.Terminate.WaitOne(0))
                    {
                        return;
                    }

                    this.Features.ConnectNetworkShare(network_share);
                }
            }
            catch(System.Exception ex)
			{
				Log.Error("File server error: {0}", ex);
			}
		}

		/// <summary>
		/// Thread body. It polls Terminate every 250 ms, and a refresh pass runs only when
		/// NextNetworkDriveUpdate has passed, the location is known and Sites is non-null.
		/// </summary>
		private void BackgroundConnection()
		{
			this.NextNetworkDriveUpdate = System.DateTime.MinValue;
			while (!this.Terminate.WaitOne(250))
			{
				if (System.DateTime.Now > this.NextNetworkDriveUpdate && this.Features.NetworkConnection.CurrentLocation != Location.Unknown)
				{
                    var sites = this.Features.Sites;
					if (sites != null)
					{
						try
						{
							lock(this.NetworkShares)
							{
								// Drops trailing entries beyond the current site count,
								// disconnecting each first; walking from the end keeps indexes
								// valid. For example, 5 entries and 3 sites removes indexes 4 then
								// 3.
								for (int i = this.NetworkShares.Count - 1; i >= sites.Length; i--)
								{
									NetworkShareDescription network_share = this.NetworkShares[i];
									this.NetworkShares.RemoveAt(i);
									if (network_share.Share != null)
									{
										this.Features.DisconnectNetworkShare(network_share);
									}
								}
							}
							for (int i = 0; i < sites.Length; i++)
							{
								if (Terminate.WaitOne(0))
								{
									return;
								}

								// Stays Unknown when the request or the parse fails, and
								// UpdateNotifications then reports nothing for that share.
								ServerAccess access = ServerAccess.Unknown;
								try
								{
									using (var web_client = NetworkUtils.GetWebClient())
									{
										string url = NetworkUtils.GetWebServerUrl(CommonConfig.WebProtocol + sites[i].Dns + ".sites.example/KWXNFS/GetUserAccess?user_id=" + this.Features.User.Id);
										// The response body is expected to be the integer value of
										// a ServerAccess member.
										access = (ServerAccess)int.Parse(web_client.DownloadString(url));
									}
								}
								catch (System.Exception ex)
								{
									Log.Info("Failed to retrieve user server access from Kibox. Reason: {0}", ex);
								}

								NetworkShareDescription network_share_description = null;

								lock (this.NetworkShares)
								{
									// Entries are appended as the site list grows, so index i
									// always has a description after this step.
									if (i >= this.NetworkShares.Count)
									{
										this.NetworkShares.Add(new NetworkShareDescription());
									}

									// The home site, matched by DNS against the configured site
									// name, also gets the per-user folder share.
									if (sites[i].Dns == this.Features.Settings.Site.Name)
									{
										if (this.UserNetworkShare == null)
										{
											this.UserNetworkShare = new NetworkShareDescription();
										}
										this.UserNetworkShare.Access = access;
										this.UpdateNetworkShareDescription(this.UserNetworkShare, sites[i], this.Features.Settings.User.Login, @"\" + "Users" + @"\" + this.Features.Settings.User.Login);
									}

									network_share_description = this.NetworkShares[i];

									// An entry reused for a different site is disconnected before
									// its fields are overwritten, because its Share belongs to the
									// old server.
									if ((network_share_description.Dns != sites[i].Dns) &&
										(network_share_description.Share != null))
									{
										this.Features.DisconnectNetworkShare(network_share_description);
									}

									network_share_description.Access = access;
									this.UpdateNetworkShareDescription(network_share_description, sites[i], sites[i].Name, string.Empty);
								}
							}

							this.Features.PrepareNetworkShares(this.NetworkShares, this.UserNetworkShare);      // to be called third, when multiple drive letters are available
							// A share left without a drive letter means there were too few free ones
							this.NetworkSharePreparationError = this.NetworkShares.Any(p => p.LocalPath == null) ? ApplicationStrings.MsgNFSNotEnoughDriveLetters : null;

							// Notifications are rebuilt after each share is checked, so the UI
							// sees progress share by share.
							foreach (NetworkShareDescription network_share in this.NetworkShares)
							{
								this.CheckNetworkDrive(network_share);
								this.UpdateNotifications();
							}

							if (this.UserNetworkShare != null)
							{
								this.CheckNetworkDrive(this.UserNetworkShare);
								this.UpdateNotifications();
							}
						}
						finally
						{
							// Reschedules the next pass even when the pass leaves early through a
							// return or an exception.
							this.NextNetworkDriveUpdate = System.DateTime.Now.AddSeconds(UpdateNetworkDrivesInterval);
						}
					}
				}
			}

			// After the loop, connected shares are released only when DisconnectNetworkShares is
			// set; the final UpdateNotifications then reflects that state.
			if (this.DisconnectNetworkShares)
			{
				foreach (NetworkShareDescription network_share in this.NetworkShares)
				{
					if (network_share.Share != null)
					{
						this.Features.DisconnectNetworkShare(network_share);
					}
				}

				if ((this.UserNetworkShare != null) && (this.UserNetworkShare.Share != null))
				{
					this.Features.DisconnectNetworkShare(this.UserNetworkShare);
				}
			}
			this.UpdateNotifications();
		}

		/// <summary>
		/// Moves the next update into the past, so the loop starts a pass within about 250 ms.
		/// </summary>
		public void ForceRefresh()
		{
			NextNetworkDriveUpdate = System.DateTime.MinValue;
		}

		/// <summary>
		/// Rebuilds Notifications: an optional drive-letter warning with id "0", then one message
		/// per site share with id index+1, so the third share gets "3". Shares with Unknown access
		/// get no message, and the user folder share is not listed.
		/// </summary>
		private void UpdateNotifications()
		{
			lock (this.Notifications)
			{
				this.Notifications.Clear();
				if (!string.IsNullOrEmpty(this.NetworkSharePreparationError))
				{
					this.Notifications.Add(new PluginMessage
					{
						PluginName = NetworkFileSystem.PluginName,
						PluginMessageId = "0",
						Message = ApplicationStrings.MsgNFSNotEnoughDriveLetters,
						ResolutionUrl = null,
						Type = MessageType.Warning,
						Width = 0,
						Height = 0,
					});
				}
				// Locks are always taken in the order Notifications, then NetworkShares.
				lock (this.NetworkShares)
				{
					for (int i = 0; i < this.NetworkShares.Count; i++)
					{
						NetworkShareDescription network_share = this.NetworkShares[i];
						PluginMessage plugin_message = new PluginMessage
						{
							PluginName = NetworkFileSystem.PluginName,
							PluginMessageId = (i + 1).ToString(),
							Width = 0,
							Height = 0,
							ResolutionUrl = null
						};
						// A share that is not connected is reported as informational when access
						// is NoAccess, as an error with a resolution link when it has no error
						// text, and otherwise as a warning showing its own error text.
						if (network_share.Share == null)
						{
							if (network_share.Access == ServerAccess.Unknown)
							{	// don't alarm users for the server they may very well know is down or unreachable
								continue;
							}

							if (network_share.Access == ServerAccess.NoAccess)
							{
								plugin_message.Message = string.Format(ApplicationStrings.MsgNFSNetworkDriveNotAvailable, network_share.Dns);
								plugin_message.Type = MessageType.Information;
							}
							else if (string.IsNullOrEmpty(network_share.ShareError))    // nothing special to report still we have no association, notify user about this situation
							{
								plugin_message.Message = string.Format(ApplicationStrings.MsgNFSNotConnectedToNetworkDrive, network_share.Dns);
								plugin_message.Type = MessageType.Error;
								plugin_message.ResolutionUrl = network_share.ShareResolutionUrl;
							}
							else
							{
								plugin_message.Message = network_share.ShareError;
								plugin_message.Type = MessageType.Warning;   // warning icon for app header
								plugin_message.ResolutionUrl = network_share.ShareResolutionUrl;
							}
						}
						else
						{
							plugin_message.Message = string.Format(ApplicationStrings.MsgNFSConnectedToNetworkDrive, network_share.Dns, network_share.LocalPath);
							plugin_message.Type = MessageType.Information;
							plugin_message.ResolutionUrl = string.Empty;
						}
						this.Notifications.Add(plugin_message);
					}
				}
			}
		}
	}
}
