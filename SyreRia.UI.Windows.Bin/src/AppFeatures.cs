/*
 * Turns plugin lists and plugin messages from the base class into tray-icon state, status-balloon
 * items and popup windows, maps and unmaps network drives with the user's stored credentials, and
 * opens dialogs and browser windows. Most UI changes run on the taskbar icon's dispatcher and lock
 * the taskbar icon object. That lock keeps ServicesNotificationsUpdated, NotifyUpdate, ShowPopup
 * and HidePopup from interleaving their edits of the shared status view model. Start loads
 * configuration and schedules the first service check, and BackgroundProcess then polls the
 * background Windows service on that schedule. PrepareNetworkShares assigns drive letters and
 * reuses existing mappings before ConnectNetworkShare maps whatever is still unconnected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SyreRia.Common;
using SyreRia.UI.Common;
using SyreRia.UI.Plugin;
using DRARITEC;
using System.IO;
using Shell32;
using System.ServiceProcess;
using System.Reflection;
using SyreRia.UI.Common.Resources;
using System.Diagnostics;
using GalaSoft.MvvmLight.Command;
using System.ComponentModel;

namespace SyreRia.UI.Windows
{
    /// <summary>
    /// Also serves as the IBrowserHandler, through OpenBrowser and CloseBrowser at the end of the
    /// class.
    /// </summary>
    public class AppFeatures : UI.Common.AppFeatures, IBrowserHandler
    {
        /// <summary>
        /// Minutes added to NextServiceCheck after every service check in BackgroundProcess,
        /// whether the check succeeded or failed.
        /// </summary>
        private const int ServiceCheckDelay = 2;
        /// <summary>
        /// Failed service checks, counted in ServiceCheckFailures, at which BackgroundProcess asks
        /// for a service repair and resets the counter.
        /// </summary>
        private const int ServiceCheckRepairFailureCount = 15;
        /// <summary>
        /// Milliseconds the status balloon stays open when it holds no popup items. Popup items
        /// keep it open with no timeout.
        /// </summary>
        private const int PopupTimeOut = 7500;

        /// <summary>
        /// Last text handed to SetTooltip, so that repeating the same text does no dispatcher work.
        /// </summary>
        private string CurrentTooltip;
        /// <summary>
        /// MaxValue means BackgroundProcess never checks the service until Start schedules a real
        /// time.
        /// </summary>
        private DateTime NextServiceCheck = DateTime.MaxValue;
        /// <summary>
        /// Counts exceptions in the service check. It is reset when a start request returns without
        /// throwing or when a repair is triggered.
        /// </summary>
        private int ServiceCheckFailures;
        private ObservableCollection<UIPluginItem> plugin_items = new ObservableCollection<UIPluginItem>();
        public bool IsRunning { get; private set; }

        protected override void ServicesUpdated(Plugin.Plugin[] ps)
        {
            Log.Debug("Services updated: {0} plugins with a total of {1} entries",
                      ps.Length,
                      ps.Sum(p => p.Items.Length));

            // The list is cleared and refilled under its own lock, so code holding the same lock
            // never sees it half rebuilt. Each plugin item is wrapped in a new UIPluginItem.
            lock (PluginItems)
            {
                PluginItems.Clear();
                foreach (Plugin.Plugin p in ps)
                    foreach (PluginItem pi in p.Items)
                        PluginItems.Add(new UIPluginItem(pi));
            }
        }

        protected override void ServicesNotificationsUpdated(PluginMessage[] pms)
        {
            Log.Debug("Services notifications updated: {0} notifications", pms.Length);

            // Written and read only inside the dispatched lambda. It records whether any
            // notification was newly inserted.
            var open_popup = false;
            AppInstance.TaskbarIcon.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Taking the taskbar-icon lock serializes this with NotifyUpdate, ShowPopup and
                // HidePopup, which edit the same view model.
                lock (AppInstance.TaskbarIcon)
                {
                    StatusViewModel svm = ViewModelLocator.StatusStatic;
                    lock (svm.ServiceNotifications)
                    {
                        // Stale items are collected first and removed afterwards, because removing
                        // from the collection while enumerating it would throw.
                        var to_remove = new List<StatusItem>();
                        foreach (StatusItem si in svm.ServiceNotifications)
                            if (!pms.Any(pm => (pm.PluginName == si.PluginName && pm.PluginMessageId == si.PluginMessageId)))
                                to_remove.Add(si);
                        foreach (StatusItem si in to_remove)
                            svm.ServiceNotifications.Remove(si);

                        // Aligns the collection with pms by position. After the removals, each
                        // index whose item does not match pms[i] gets a new item inserted there.
                        // Example: existing [A, C] and pms [A, B, C]; i=0 matches A, i=1 finds C
                        // instead of B so B is inserted, and i=2 then finds C. Every matched or
                        // new item gets its text, links and size refreshed.
                        for (int i = 0; i < pms.Length; ++i)
                        {
                            PluginMessage pm = pms[i];
                            StatusItem si = (i < svm.ServiceNotifications.Count) ? svm.ServiceNotifications[i] : null;
                            if (si == null || si.PluginName != pm.PluginName || si.PluginMessageId != pm.PluginMessageId)
                            {
                                si = new StatusItem { PluginName = pm.PluginName, PluginMessageId = pm.PluginMessageId, Type = MessageType.ServiceNotification };
                                svm.ServiceNotifications.Insert(i, si);
                                // Only a newly inserted notification opens the balloon. Updates to
                                // existing ones leave its visibility alone.
                                open_popup = true;
                            }
                            si.Message = pm.Message;
                            si.ResolutionUrl = pm.ResolutionUrl;
                            si.IconUrl = pm.IconUrl;
                            si.Width = pm.Width;
                            si.Height = pm.Height;
                        }
                    }

                    StatusBalloon.RefreshDataTemplates();
                    // A new notification shows the balloon or extends its timer, and an empty list
                    // force-closes it. Otherwise the balloon is left as it is.
                    if (open_popup)
                        ResetBalloonVisibility();
                    else if (svm.ServiceNotifications.Count == 0)
                        ResetBalloonVisibility(true);
                }
            }));
        }

        public override void UpdateServiceStatus(bool connected)
        {
            base.UpdateServiceStatus(connected);

            // The icon is set on the dispatcher because callers may be on a background thread.
            // Connected shows the normal icon and disconnected shows the gear variant.
            AppInstance.TaskbarIcon.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (connected)
                    AppInstance.TaskbarIcon.Icon = ApplicationIcons.talsavik;
                else
                    AppInstance.TaskbarIcon.Icon = ApplicationIcons.talsavik_gear;
            }));
        }

        protected override void OpenFile(string path)
        {
            // UseShellExecute lets the shell open the path with its associated program. A failure
            // is only logged, never rethrown.
            try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
            catch (Exception e) { Log.Error("Failed to open file '{0}': {1}", path, e); }
        }

        protected override void NotifyNewVersionInstallation()
        {
            // Blocks until the user presses OK. The ServiceNotification option lets the box appear
            // without an owner window.
            MessageBox.Show(ApplicationStrings.PopupNewVersionAvailable,
                                ApplicationStrings.Information,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information,
                                MessageBoxResult.OK,
                                MessageBoxOptions.ServiceNotification);
        }

        protected override object ShowDialogUpdatePending()
        {
            // The returned window is the handle the caller later passes to
            // CloseDialogUpdatePending.
            return UpdatePendingWindow.ShowWindow();
        }
        protected override void CloseDialogUpdatePending(object dialog)
        {
            // Objects of any other type are ignored, so passing null or a foreign handle does
            // nothing.
            if (dialog is UpdatePendingWindow)
                UpdatePendingWindow.CloseWindow(dialog as UpdatePendingWindow);
        }

        public override void SetTooltip(string text)
        {
            // Skips the dispatcher round trip when the text is unchanged.
            if (CurrentTooltip == text)
                return;

            CurrentTooltip = text;
            AppInstance.TaskbarIcon.Dispatcher.BeginInvoke(
                (Action)(() =>  // we have to put the control into a different thread-context
                {
                    AppInstance.TaskbarIcon.ToolTipText = text;
                }));
        }

        public override void ShowDialog(string title, string content, string icon_url)
        {
            PopupWindow.ShowDialog(title, content, icon_url);
        }

        public override bool ShowChangePasswordDialog(string message, Common.Settings settings)
        {
            var chwin = new ChangePasswordWindow();
            var chvm = new ChangePasswordViewModel(settings);
            chvm.Message = message;
            // Only an explicit true dialog result counts as success, so false and null both return
            // false. Cleanup runs even if showing the dialog throws.
            try
            {
                chwin.DataContext = chvm;
                return chwin.ShowDialog() == true;
            }
            finally
            {
                chvm.Cleanup();
            }
        }

        public override void ShowBrowser(string url, bool external, string title, int width, int height)
        {
            // The URL is resolved through the web-server helper before either branch uses it.
            url = NetworkUtils.GetWebServerUrl(url);

            // External: control-panel URLs, with or without a trailing slash, go through the
            // shared helper, and any other URL goes to Process.Start for the default handler.
            // Internal: the services and wait view models are configured, and the wait window is
            // shown for the URL.
            if (external)
                if (url.EndsWith("/ControlPanel") || url.EndsWith("/ControlPanel/"))
                    SyreRia.Common.Utils.OpenUrlWithExternalBrowser(url);
                else
                    try { Process.Start(url); }
                    catch (Exception e) { Log.Error("Error opening url '{0}' in external browser: {1}", url, e); }
            else
            {
                var svm = ViewModelLocator.ServicesStatic;
                var wvm = ViewModelLocator.WaitStatic;

                svm.Title = title;
                svm.SetServiceSize(width, height);
                // The wait view model is reset before it receives the new URL and wait text. Only
                // then is the window shown.
                wvm.ResetRequest();
                wvm.RequestUrl = url;
                wvm.Text = ApplicationStrings.MsgPleaseWait;

                WebWaitWindow.ShowWindow();
            }
        }

        static string GetNetworkPath(NetworkShareDescription network_share)
        {
            // Builds a UNC path. Example: Server "fs1" and Path "home" give \\fs1\home.
            return @"\\" + network_share.Server + @"\" + network_share.Path;
        }

        public override void PrepareNetworkShares(List<NetworkShareDescription> network_shares, NetworkShareDescription user_network_share)
        {
            // Free drive letters, queried with the first character of the user's configured drive
            // letter. Letters are handed out from the front of this list.
            List<char> available_drive_letters = DriveUtils.GetAvailableDriveLetters(Settings.User.DriveLetter[0], false);
            DriveDescription[] drives = DriveUtils.GetDrives();

            // Prepare network shares providers
            foreach (NetworkShareDescription network_share in network_shares)
                if (network_share.LocalPath == null)
                {
                    // The UNC paths are compared case-insensitively.
                    DriveDescription drive = drives.FirstOrDefault(d => d.RemotePath.ToLowerInvariant() == GetNetworkPath(network_share).ToLowerInvariant());
                    if (drive != null && drive.RemoteUserName != Settings.User.Login && !drive.RemoteUserName.EndsWith(@"\" + Settings.User.Login))
                    {
                        if (!string.IsNullOrEmpty(drive.LocalPath))
                        {
                            // The freed letter is added and the list re-sorted, so the lowest
                            // letter is used first. Example: pool [F, G] plus a freed E gives [E,
                            // F, G], and E is assigned next.
                            available_drive_letters.Add(drive.LocalPath.ToUpperInvariant()[0]);
                            available_drive_letters.Sort();
                        }
                        new NetworkShare(drive.RemotePath, drive.LocalPath).Disconnect(true);
                        drive = null;
                    }
                    if (drive == null)
                    {
                        // When no letters remain, the share keeps a null LocalPath.
                        if (available_drive_letters.Count > 0)
                        {
                            network_share.LocalPath = string.Format("{0}:", available_drive_letters[0]);
                            available_drive_letters.RemoveAt(0);
                        }
                    }
                    else
                    {
                        // An existing mapping made under the user's own account is reused. Setting
                        // Share makes ConnectNetworkShare skip this share.
                        network_share.LocalPath = drive.LocalPath;
                        network_share.Share = new NetworkShare(drive.RemotePath, drive.LocalPath);
                    }
                }

            // Prepare user network share
            if (user_network_share != null)
            {
                // The user share is pinned to drive U:. A mapping already there is kept only if it
                // points to the same UNC path and belongs to the current login; otherwise it is
                // disconnected.
                user_network_share.LocalPath = string.Format("{0}:", 'U');
                DriveDescription drive = drives.FirstOrDefault(d => d.LocalPath == user_network_share.LocalPath);
                if (drive != null && (drive.RemotePath.ToLowerInvariant() != GetNetworkPath(user_network_share).ToLowerInvariant() || (drive.RemoteUserName != Settings.User.Login && !drive.RemoteUserName.EndsWith(@"\" + Settings.User.Login))))
                {
                    new NetworkShare(drive.RemotePath, drive.LocalPath).Disconnect(true);
                    drive = null;
                }
                // If no mapping survives, Share stays null and ConnectNetworkShare will map U:
                // later.
                if (drive != null)
                    user_network_share.Share = new NetworkShare(drive.RemotePath, drive.LocalPath);
            }
        }

        private static Folder GetShell32NameSpaceFolder(object folder)
        {
            // Gets the shell folder by late binding on the "Shell.Application" ProgID and calls
            // NameSpace through reflection.
            var shellAppType = Type.GetTypeFromProgID("Shell.Application");
            object shell = Activator.CreateInstance(shellAppType);
            return (Folder)shellAppType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { folder });
        }

        public override void ConnectNetworkShare(NetworkShareDescription network_share)
        {
            // Shares whose Share is already set, either reused by PrepareNetworkShares or
            // connected earlier, are left untouched.
            if (network_share.Share == null)
            {
                Log.Info("Connecting to '{0}' file system...", network_share.Dns);
                // Connects with the stored login and decrypted password and prompting disabled. A
                // null result means failure, and the Win32 code is then in LastErrorCode.
                network_share.Share = NetworkShare.ConnectDisk(@"\\" + network_share.Server + @"\" + network_share.Path,
                                                               network_share.LocalPath,
                                                               Settings.User.Login,
                                                               Settings.User.DecryptedPassword,
                                                               NetworkShare.PromptMode.None);
                if (network_share.Share == null)
                {
                    // A credential conflict also gets a resolution URL the UI can act on. Other
                    // errors get only the message.
                    if (NetworkShare.LastErrorCode == NetworkShare.ErrorSessionCredentialConflict)
                    {
                        network_share.ShareError = string.Format(ApplicationStrings.MsgNFSErrorConnectingNetworkDrive, network_share.Dns);
                        network_share.ShareResolutionUrl = "syreria://failed_to_connected_to_network_drive_due_to_credentials_conflict";
                    }
                    else
                    {
                        network_share.ShareError = string.Format(ApplicationStrings.MsgNFSErrorConnectingNetworkDrive, network_share.Dns);
                        network_share.ShareResolutionUrl = string.Empty;
                    }
                    Log.Error("Failed to connect to '{0}' file system (Win32 error)", network_share.Dns);
                }
                else
                {
                    network_share.ShareError = string.Empty;
                    network_share.ShareResolutionUrl = string.Empty;
                    // Sets the drive's display name in the shell to the share description. A
                    // failure here is only a warning, because the mapping itself succeeded.
                    try { GetShell32NameSpaceFolder(network_share.LocalPath).ParentFolder.ParseName(network_share.LocalPath + @"\").Name = network_share.Description; }
                    catch (Exception e) { Log.Warning("Failed to rename network drive mapping for '{0}' ({1}) file system: {2}", network_share.Dns, network_share.LocalPath, e); }
                }
            }
        }

        public override void DisconnectNetworkShare(NetworkShareDescription network_share)
        {
            if (network_share.Share != null && network_share.Share is NetworkShare)
            {
                Log.Info("Disconnecting '{0}' network drive ({1})", network_share.Dns, network_share.LocalPath);
                (network_share.Share as NetworkShare).Disconnect(true);
                // Clearing Share and the error fields lets a later ConnectNetworkShare map the
                // drive again.
                network_share.Share = null;
                network_share.ShareError = string.Empty;
                network_share.ShareResolutionUrl = string.Empty;
            }
        }

        protected override bool AskLogin(Common.Settings settings, string error_message)
        {
            SettingsWindow swin = new SettingsWindow();
            SettingsViewModel svm = new SettingsViewModel { Settings = settings, ErrorMessage = error_message };
            try
            {
                // Initialize runs before the view model is bound. Only an explicit true dialog
                // result returns true, and Cleanup runs on every path, including a throw.
                svm.Initialize();
                swin.DataContext = svm;
                if (swin.ShowDialog() != true)
                    return false;
            }
            finally
            {
                svm.Cleanup();
            }
            return true;
        }

        public AppFeatures()
            : base()
        {
        }
        public ObservableCollection<UIPluginItem> PluginItems
        {
            get { return plugin_items; }
        }
        /// <summary>
        /// Applies a batch of messages to the status view model; both callers hold the taskbar-icon
        /// lock on the dispatcher thread. A popup batch uses only its first message, which is added
        /// to PopupItems unless an item with the same plugin, id and text exists; Cef is
        /// initialized first if needed. Other batches update Items in place and rebuild the list
        /// only when a message is new or an item has vanished. The outputs tell the caller whether
        /// to open or force-close the balloon.
        /// </summary>
        private void AddUIPluginMessages(PluginMessage[] pms, out bool open_popup, out bool force_close)
        {
            StatusViewModel svm = ViewModelLocator.StatusStatic;

            var need_to_update = false;
            open_popup = false;
            force_close = false;

            // null check
            if (pms == null || pms.Any(p => p == null))
            {
                Log.Warning("Received empty notification");
                return;
            }

            // popup
            if (pms.Any(p => (p.Type == MessageType.Popup)))
            {
                Log.Info("Received popup notification");

                // Settings supplies the server that Cef.Initialize needs, so popups are ignored
                // until it is set.
                if (Settings == null)
                    return;

                if (pms.Length > 1)
                    Log.Warning("Cannot receive multiple popup messages, ignoring all messages but the first");

                if (!svm.PopupItems.Any(p => (p.PluginName == pms[0].PluginName && p.PluginMessageId == pms[0].PluginMessageId && p.Message == pms[0].Message)))
                {
                    if (!Cef.Initialized)
                    {
                        int exit_code = 0;
                        Cef.Initialize(this,
                                       Settings.Site.Server,
                                       AppInstance.Args,
                                       ref exit_code);
                    }

                    open_popup = true;
                    svm.PopupItems.Add(new StatusItem
                    {
                        PluginName = pms[0].PluginName,
                        PluginMessageId = pms[0].PluginMessageId,
                        Message = pms[0].Message,
                        ResolutionUrl = pms[0].ResolutionUrl,
                        Height = pms[0].Height,
                        Type = pms[0].Type,
                        IconUrl = pms[0].IconUrl,
                    });
                }
            }
            // standard notification
            else
            {
                foreach (PluginMessage pm in pms)
                {
                    StatusItem si = svm.Items.FirstOrDefault(p => (p.PluginName == pm.PluginName && p.PluginMessageId == pm.PluginMessageId));
                    if (si == null)
                    {
                        need_to_update = true;
                        // A new Error or Warning message opens the balloon. New messages of other
                        // types do not.
                        open_popup |= ((pm.Type == MessageType.Error || pm.Type == MessageType.Warning));
                    }
                    else
                    {
                        // An existing item opens the balloon only when its type changes to Error
                        // or Warning. Example: Warning to Error opens it, but Error to Error does
                        // not.
                        open_popup |= ((pm.Type == MessageType.Error && si.Type != MessageType.Error) || (pm.Type == MessageType.Warning && !(si.Type == MessageType.Warning)));
                        si.IconUrl = pm.IconUrl;
                        si.Type = pm.Type;
                        si.Message = pm.Message;
                        si.ResolutionUrl = pm.ResolutionUrl;
                        si.Height = pm.Height;
                    }
                }
                // Any current item with no matching message forces a rebuild, which drops it.
                foreach (StatusItem si in svm.Items)
                    if (!pms.Any(p => (p.PluginName == si.PluginName && p.PluginMessageId == si.PluginMessageId)))
                    {
                        need_to_update = true;
                        break;
                    }
                // With no new or vanished items, the in-place updates are enough. The return also
                // skips the template refresh.
                if (!need_to_update)
                    return;
                // Rebuilds in pms order and skips messages with empty text. So a batch whose
                // messages are all empty leaves no items and force-closes the balloon.
                svm.Items.Clear();
                foreach (PluginMessage pm in pms)
                    if (!string.IsNullOrEmpty(pm.Message))
                        svm.Items.Add(new StatusItem
                        {
                            PluginName = pm.PluginName,
                            PluginMessageId = pm.PluginMessageId,
                            Type = pm.Type,
                            Message = pm.Message,
                            ResolutionUrl = pm.ResolutionUrl,
                            Height = pm.Height,
                            Width = pm.Width,
                            IconUrl = pm.IconUrl,
                        });
                if (svm.Items.Count == 0)
                    force_close = true;
            }

            StatusBalloon.RefreshDataTemplates();
        }
        /// <summary>
        /// Removes the first popup item matching the plugin name and message id. It returns whether
        /// one was found, so HidePopup touches the balloon only then.
        /// </summary>
        private bool RemoveUIPluginMessage(string plugin_name, string plugin_message_id)
        {
            StatusViewModel svm = ViewModelLocator.StatusStatic;

            ObservableCollection<StatusItem> os = svm.PopupItems;
            StatusItem si = os.FirstOrDefault(p => (p.PluginName == plugin_name && p.PluginMessageId == plugin_message_id));
            if (si == null)
                return false;
            os.Remove(si);
            return true;
        }
        protected override void HandleUserStatusResult(string[] result_lines)
        {
            // The versions follow the 19-character prefix; CheckOpenVPNDriversVersion trims each one.
            // "VPNDriversVersions: 9.1, 9.2" gives "9.1" and "9.2"; "VPNDriversVersions:" (no adapter) gives "".
            string versions = result_lines.FirstOrDefault(p => p.StartsWith("VPNDriversVersions:"));
            // When the installed driver versions fail the check, the user is warned. Then the
            // installer tool bundled in the application folder is run to update the driver from
            // its INF file.
            if (!string.IsNullOrEmpty(versions) && !SyreRia.Common.Utils.CheckOpenVPNDriversVersion(versions.Substring(19).Split(',')))
            {
                ShowDialog(ApplicationStrings.Warning,
                           ApplicationStrings.MsgOpenVPNDriversUpdateNeeded,
                           "syreria://warning");

                // The application folder is the directory of the installation path.
                string app_folder = Path.GetDirectoryName(InstallUtils.GetInstallationPath(false));
                DRARITEC.Shell.ShellCmd(string.Empty,
                               false,
                               Path.Combine(app_folder, "tapinstall.exe"),
                               "update \"{0}\" tap0901",
                               Path.Combine(app_folder, "TapDriver", "OemWin2k.inf"));
            }
        }
        protected override void NotifyUpdate(PluginMessage[] pms)
        {
            // Runs asynchronously on the icon dispatcher under the taskbar-icon lock. After the
            // messages are applied, the icon shows the most severe standard item.
            AppInstance.TaskbarIcon.Dispatcher.BeginInvoke((Action)(() =>
            {
                lock (AppInstance.TaskbarIcon)
                {
                    StatusViewModel svm = ViewModelLocator.StatusStatic;

                    bool open_popup;
                    bool force_close;
                    AddUIPluginMessages(pms, out open_popup, out force_close);

                    // ResetBalloonVisibility closes the balloon when force_close is set, even if
                    // open_popup is also set.
                    if (open_popup || force_close)
                        ResetBalloonVisibility(force_close);

                    // Error outranks warning or important warning, which outranks normal. Popup items do not
                    // affect the icon.
                    if (svm.Items.Any(p => (p.Type == MessageType.Error)))
                        AppInstance.TaskbarIcon.Icon = ApplicationIcons.talsavik_error;
                    else if (svm.Items.Any(p => (p.Type == MessageType.Warning || p.Type == MessageType.ImportantWarning)))
                        AppInstance.TaskbarIcon.Icon = ApplicationIcons.talsavik_warning;
                    else
                        AppInstance.TaskbarIcon.Icon = ApplicationIcons.talsavik;
                }
            }));
        }

        protected override void ShowPopup(PluginMessage[] pms)
        {
            base.ShowPopup(pms);

            // Popup goes to the balloon, WindowPopup goes to standalone windows, and other
            // types are ignored here.
            var pms_balloon = pms.Where(p => p.Type == MessageType.Popup).ToArray();
            var pms_popup = pms.Where(p => p.Type == MessageType.WindowPopup).ToArray();

            // Unlike NotifyUpdate, this uses a synchronous Invoke, so the balloon items exist
            // before ShowPopup continues.
            if (pms_balloon.Length > 0)
                AppInstance.TaskbarIcon.Dispatcher.Invoke(new Action(() =>
                {
                    lock (AppInstance.TaskbarIcon)
                    {
                        StatusViewModel svm = ViewModelLocator.StatusStatic;

                        bool open_popup;
                        bool force_close;
                        AddUIPluginMessages(pms_balloon, out open_popup, out force_close);

                        if (open_popup || force_close)
                            ResetBalloonVisibility(force_close);
                    }
                }));

            // Each WindowPopup message gets its own window at its requested width, shown outside
            // the dispatcher call.
            foreach (PluginMessage pm in pms_popup)
                PopupWindow.Show(ApplicationStrings.Notification, pm.Message, pm.IconUrl, pm.Width);
        }
        protected override void HidePopup(string plugin_name, string plugin_message_id)
        {
            base.HidePopup(plugin_name, plugin_message_id);

            AppInstance.TaskbarIcon.Dispatcher.Invoke(new Action(() =>
            {
                lock (AppInstance.TaskbarIcon)
                {
                    // The balloon is force-closed only when a popup item was actually removed.
                    if (RemoveUIPluginMessage(plugin_name, plugin_message_id))
                        ResetBalloonVisibility(true);
                }
            }));
        }

        /// <summary>
        /// Decides the balloon state. Force close shuts it if open. If any items exist, a new
        /// balloon is shown or the open one's close timer is restarted or reset. With no items at
        /// all, an open balloon is closed.
        /// </summary>
        private void ResetBalloonVisibility(bool force_close = false)
        {
            StatusViewModel svm = ViewModelLocator.StatusStatic;

            // Popup items keep the balloon open with no timeout, otherwise PopupTimeOut applies.
            // Example: one status item and no popup items give a timeout of 7500 ms.
            int? timeout = (svm.PopupItems.Count > 0) ? null : (int?)PopupTimeOut;
            if (force_close)
            {
                if (AppInstance.TaskbarIcon.CustomBalloon != null)
                    AppInstance.TaskbarIcon.CloseBalloon();
            }
            else if (svm.Items.Count > 0 || svm.PopupItems.Count > 0)
            {
                // A new balloon gets the slide animation and the computed timeout. An open balloon
                // instead restarts its timer with the timeout, or calls ResetBalloonCloseTimer
                // when popup items are present.
                if (AppInstance.TaskbarIcon.CustomBalloon == null)
                    AppInstance.TaskbarIcon.ShowCustomBalloon(new StatusBalloon(), System.Windows.Controls.Primitives.PopupAnimation.Slide, timeout, false);
                else if (timeout != null)
                    AppInstance.TaskbarIcon.RestartBalloonCloseTimer((int)timeout);
                else
                    AppInstance.TaskbarIcon.ResetBalloonCloseTimer();
            }
            else if (AppInstance.TaskbarIcon.CustomBalloon != null &&
                     svm.Items.Count == 0 &&
                     svm.PopupItems.Count == 0)
                AppInstance.TaskbarIcon.CloseBalloon();
        }

        /// <summary>
        /// Start the application
        /// </summary>
        public override void Start()
        {
            // The normal icon is set before base.Start runs.
            AppInstance.TaskbarIcon.Icon = ApplicationIcons.talsavik;
            base.Start();

            // Prepare the service status check
            CommonConfig.Load();
            UIConfig.Load();
            // When configuration enables it, the first service check comes 5 seconds after start.
            // Otherwise MaxValue keeps BackgroundProcess from checking.
            NextServiceCheck = (UIConfig.CheckServiceStatus) ? (DateTime.Now.AddSeconds(5)) : DateTime.MaxValue;

            IsRunning = true;
        }

        /// <summary>
        /// Stop the application
        /// </summary>
        public override void Stop()
        {
            // The services window is hidden and IsRunning cleared before base.Stop runs. The
            // application instance is stopped last.
            ServicesWindow.HideWindow();

            IsRunning = false;
            base.Stop();

            AppInstance.Stop();
        }

        protected override void BackgroundProcess()
        {
            base.BackgroundProcess();

            // Checks nothing until NextServiceCheck has passed. After each check the next one is
            // two minutes later.
            if (DateTime.Now > NextServiceCheck)
            {
                var showed_taskbar = false;
                var perform_repair = false;

                // Ensure the SyreRia service is running
                try
                {
                    // If the service is not running, the tray icon is disabled while a start is
                    // requested. The failure counter resets once that request returns.
                    using (var sc = new ServiceController("SyreRia.Service"))
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        Utils.DisableTaskbarIcon();
                        showed_taskbar = true;

                        Log.Warning("Service is not running, starting it");
                        DRARITEC.WinService.draritecWinServiceTools.StartService("SyreRia Service");
                        ServiceCheckFailures = 0;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Failed to start SyreRia Service: {0}", e);
                    // Each exception here counts one failure, and the fifteenth triggers a repair.
                    // At two-minute spacing that is at least 28 minutes after the first failure.
                    if (++ServiceCheckFailures >= ServiceCheckRepairFailureCount)
                    {
                        ServiceCheckFailures = 0;
                        perform_repair = true;
                    }
                }

                try
                {
                    // A repair shows a warning, then launches the install utilities with
                    // /RepairService. If this throws, an error dialog is shown instead.
                    if (perform_repair)
                    {
                        ShowDialog(ApplicationStrings.Warning,
                                   ApplicationStrings.MsgRepairService,
                                   "syreria://warning");

                        Utils.StartInstallUtils("/RepairService");
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Failed to repair SyreRia Service: {0}", e);
                    ShowDialog(ApplicationStrings.Error,
                               ApplicationStrings.MsgErrorService,
                               "syreria://error");
                }
                finally
                {
                    // The next check is always rescheduled, and the tray icon is re-enabled if
                    // this check disabled it.
                    NextServiceCheck = DateTime.Now.AddMinutes(ServiceCheckDelay);
                    if (showed_taskbar)
                        Utils.EnableTaskbarIcon();
                }
            }
        }

        /// <summary>
        /// When close is set, first closes the browser with this id. The id is used only for that;
        /// the URL itself opens through ShowBrowser.
        /// </summary>
        public void OpenBrowser(int web_browser_id, string title, int width, int height, string url, bool close, bool external)
        {
            if (close)
                CloseBrowser(web_browser_id);

            ShowBrowser(url,
                        external,
                        title,
                        width,
                        height);
        }
        public void CloseBrowser(int web_browser_id)
        {
            // The services window's id hides that window. Any other id hides the matching web
            // popup through HidePopup, and unknown ids do nothing.
            if (web_browser_id == ServicesWindow.WebBrowserId)
                ServicesWindow.HideWindow();
            else
                lock (WebPopups)
                {
                    WebBrowserPopup wbp = WebPopups.FirstOrDefault(p => (p.WebBrowserId == web_browser_id));
                    if (wbp != null)
                        HidePopup(wbp.PluginName, wbp.PluginMessageId);
                }
        }
    }
}
