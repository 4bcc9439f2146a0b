/*
 * Builds the model for the tray menu. The fixed head and tail item trees are made once in the
 * constructor, and plugin entries are placed between them each time Services is read. Initialize
 * must be called after construction to subscribe to login, logout, site and plugin events, and it
 * starts in the logged-out state. Login and logout show or hide items by using enum values as
 * indexes into the fixed arrays, and site updates replace the control panel submenu. Menu actions
 * forward to AppInstance.Features: most open a browser or show a message box, and several log
 * failures instead of throwing.
 */
using System;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DRARITEC;
using SyreRia.UI.Common;
using SyreRia.UI.Common.Resources;
using SyreRia.Common;
using Microsoft.Win32;
using System.IO;
using System.Security.Principal;
using System.Collections.Generic;
using System.Collections.Specialized;
using SyreRia.UI.Plugin;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Forms;

namespace SyreRia.UI.Windows
{
    public class MenuViewModel : ViewModelBase
    {
        /// <summary>
        /// Kept as its own field so its submenu can be replaced on site updates and emptied on
        /// logout without finding it by index.
        /// </summary>
        private AppItemAction AppItemControlPanel;
        /// <summary>
        /// Added to Services only after at least one plugin entry; with no plugins, the separator
        /// that ends AppServicesHead already divides head from tail.
        /// </summary>
        private AppItem AppServicesTailSeparator;
        /// <summary>
        /// Built once and never rebuilt; OnLogEvent reaches entries by the enum values below, so
        /// reordering an array or a submenu means updating the matching enum.
        /// </summary>
        private AppItem[] AppServicesHead;
        private AppItem[] AppServicesTail;

        /// <summary>
        /// Each enum holds array positions, separators included: ServicesHead indexes
        /// AppServicesHead, ServicesTools the Tools submenu, ServicesTail AppServicesTail and
        /// ServicesSupport the Support submenu.
        /// </summary>
        enum ServicesHead
        {
            Tools = 0
        }

        enum ServicesTools
        {
            ControlPanel = 0,
            ChangePassword,
            /// <summary>
            /// Jumps to 3 because position 2 is the unnamed separator after ChangePassword;
            /// RefreshSeparator and Refresh follow as 4 and 5.
            /// </summary>
            ClearWebCache = 3,
            RefreshSeparator,
            Refresh
        }

        enum ServicesTail
        {
            MyTalsavik = 0,
            Support,
            About,
            /// <summary>
            /// Position 3 is the separator before Logout, so Logout is 4 and Exit is 5; OnLogEvent
            /// never touches that separator.
            /// </summary>
            Logout = 4,
            Exit
        }

        enum ServicesSupport
        {
            /// <summary>
            /// Matches the Support submenu slot for slot, so the values run from 0 to 5 with no
            /// gaps.
            /// </summary>
            TeamViewer = 0,
            LogsSeparator,
            AppLog,
            ServiceLog,
            ResetConnectionSeparator,
            ResetConnection
        }

        /// <summary>
        /// Only builds the item trees and sets no visibility; nothing is subscribed until
        /// Initialize runs.
        /// </summary>
        public MenuViewModel()
        {
            // Its ExecuteAction calls CommandToolsControlPanel with no URL, which opens the main
            // site's panel; Features_SitesUpdated later fills Items with one entry per site.
            AppItemControlPanel = new AppItemAction
            {
                Label = ApplicationStrings.MenuToolsControlPanel,
                Items = new AppItem[] { },
                ExecuteAction = () => CommandToolsControlPanel()
            };

            AppServicesHead = new AppItem[]
            {
                new AppItemAction
                {
                    Label = ApplicationStrings.MenuTools,
                    Items = new AppItem[]
                    {
                        AppItemControlPanel,
                        new AppItemAction
                        {
                            Label = ApplicationStrings.MenuToolsChangePassword,
                            Items = new AppItem[] { },
                            ExecuteAction = () => CommandToolsChangePassword()
                        },
                        new AppItemSeparator(),
                        new AppItemAction
                        {
                            Label = ApplicationStrings.MenuToolsClearWebCache,
                            Items = new AppItem[] { },
                            ExecuteAction = () => CommandToolsClearWebCache()
                        },
                        new AppItemSeparator(),
                        new AppItemAction
                        {
                            Label = ApplicationStrings.MenuToolsRefresh,
                            Items = new AppItem[] { },
                            ExecuteAction = () => CommandToolsRefresh()
                        }
                    }
                },
                new AppItemSeparator()
            };

            AppServicesTailSeparator = new AppItemSeparator();

            AppServicesTail = new AppItem[]
            {
                new AppItemAction
                {
                    // Unlike the other labels, this one is a literal string and not taken from
                    // ApplicationStrings.
                    Label = "Talsavik Academy",
                    Items = new AppItem[] { },
                    ExecuteAction = () => CommandMyTalsavik()
                },
                new AppItemAction
                {
                    Label = ApplicationStrings.MenuSupport,
                    Items = new AppItem[]
                    {
                        new AppItemAction
                        {
                            Label = ApplicationStrings.MenuSupportTeamViewer,
                            Items = new AppItem[] { },
                            ExecuteAction = () => CommandSupportTeamViewer()
                        },
                        new AppItemSeparator(),
                        new AppItemAction
                        {
                            Label = ApplicationStrings.MenuSupportAppLogFile,
                            Items = new AppItem[] { },
                            ExecuteAction = () => CommandSupportAppLogFile()
                        },
                        new AppItemAction
                        {
                            Label = ApplicationStrings.MenuSupportServiceLogFile,
                            Items = new AppItem[] { },
                            ExecuteAction = () => CommandSupportServiceLogFile()
                        },
                        new AppItemSeparator(),
                        new AppItemAction
                        {
                            Label = ApplicationStrings.MenuSupportResetConnection,
                            Items = new AppItem[] { },
                            ExecuteAction = () => CommandSupportResetConnection()
                        },
                    },
					ExecuteAction = () => {}
                },
                new AppItemAction
                {
                    Label = ApplicationStrings.MenuAbout,
                    Items = new AppItem[] { },
                    ExecuteAction = () => CommandAbout()
                },
                new AppItemSeparator(),
                new AppItemAction
                {
                    Label = ApplicationStrings.MenuLogout,
                    Items = new AppItem[] { },
                    ExecuteAction = () => CommandLogout()
                },
                new AppItemAction
                {
                    Label = ApplicationStrings.MenuExit,
                    Items = new AppItem[] { },
                    ExecuteAction = () => CommandExit()
                }
            };
        }

        /// <summary>
        /// Call once only: subscribing twice makes every handler run twice per event. The final
        /// OnLogEvent(false) hides the login-only items until a login arrives.
        /// </summary>
        public void Initialize()
        {
            AppInstance.Features.UserLogin += Features_UserLogin;
            AppInstance.Features.UserLogout += Features_UserLogout;
            AppInstance.Features.SitesUpdated += Features_SitesUpdated;
            // Plugin changes only raise a notification for Services; the list itself is rebuilt by
            // the getter.
            AppInstance.Features.PluginItems.CollectionChanged += PluginItems_CollectionChanged;

            OnLogEvent(false);
        }

        /// <summary>
        /// Shows or hides the items that need a logged-in user: ChangePassword, Refresh and its
        /// separator under Tools, ResetConnection and its separator under Support, and Logout. The
        /// casts expect an AppItemAction in those slots; any other type gives null, and the next
        /// line then throws.
        /// </summary>
        private void OnLogEvent(bool logged_in)
        {
            Visibility visibility = logged_in ? Visibility.Visible : Visibility.Collapsed;

            AppItemAction appItemActionTools = AppServicesHead[(int)ServicesHead.Tools] as AppItemAction;

            appItemActionTools.Items[(int)ServicesTools.ChangePassword].Visibility = visibility;
            appItemActionTools.Items[(int)ServicesTools.RefreshSeparator].Visibility = visibility;
            appItemActionTools.Items[(int)ServicesTools.Refresh].Visibility = visibility;

            AppItemAction appItemActionSupport = AppServicesTail[(int)ServicesTail.Support] as AppItemAction;

            appItemActionSupport.Items[(int)ServicesSupport.ResetConnectionSeparator].Visibility = visibility;
            appItemActionSupport.Items[(int)ServicesSupport.ResetConnection].Visibility = visibility;

            // The separator at tail position 3 stays visible, so when logged out it sits directly
            // above Exit.
            AppServicesTail[(int)ServicesTail.Logout].Visibility = visibility;
        }

        /// <summary>
        /// The user arguments are not used; a login only changes visibility.
        /// </summary>
        private void Features_UserLogin(UserSettings user_settings, User user)
        {
            OnLogEvent(true);
        }

        private void Features_UserLogout()
        {
            OnLogEvent(false);
            // After logout the Control Panel submenu stays empty until SitesUpdated fires again.
            AppItemControlPanel.Items = new AppItem[] { };
        }

        private void Features_SitesUpdated(Site[] sites)
        {
            List<AppItemAction> apps = new List<AppItemAction>();

            foreach (Site site in sites)
            {
                apps.Add(
                    new AppItemAction
                    {
                        Label = site.Name,
                        Items = new AppItem[] { },
                        ExecuteAction = () => CommandToolsControlPanel(String.Format("http://{0}/ControlPanel", site.LanIpAddress))
                    }
                );
            }

            AppItemControlPanel.Items = apps.ToArray();
        }

        /// <summary>
        /// Only raises the notification; Services rebuilds the list on its next read. The lock is
        /// the same one the Services getter takes.
        /// </summary>
        private void PluginItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // WARNING : when changing something which impact 'ViewModel.Services', we needs to sync these
            // changes and inform the update with 'RaisePropertyChanged("Services")', so using the same
            // lock (PluginItems) everywhere
            lock (AppInstance.Features.PluginItems)
            {
                RaisePropertyChanged("Services");
            }
        }

        /// <summary>
        /// Does nothing while Features is null.
        /// </summary>
        private void CommandToolsChangePassword()
        {
            if (AppInstance.Features != null)
            {
                AppInstance.Features.ChangePassword();
            }
        }

        /// <summary>
        /// Returns the LAN address of the first site flagged MainSite, or null when Sites is null
        /// or no site is flagged. Callers check Features first and treat null and empty alike as no
        /// address.
        /// </summary>
        private static string GetSiteIpAddress()
        {
            string site_ip_address = null;

            if (AppInstance.Features.Sites != null)
            {
                Site main_site = AppInstance.Features.Sites.FirstOrDefault(p => p.MainSite);

                if (main_site != null)
                {
                    site_ip_address = main_site.LanIpAddress;
                }
            }

            return site_ip_address;
        }

        /// <summary>
        /// With no url, opens the main site's panel, or shows an error when no main site address is
        /// known; nothing happens while Features is null. With a url, as passed by the per-site
        /// entries, opens that address directly.
        /// </summary>
        private void CommandToolsControlPanel(string url = null)
        {
            if (String.IsNullOrEmpty(url))
            {
                // local connection
                if (AppInstance.Features != null)
                {
                    string site_ip_address = GetSiteIpAddress();

                    if (!String.IsNullOrEmpty(site_ip_address))
                    {
                        string main_site_url = String.Format("http://{0}/ControlPanel", site_ip_address);
                        AppInstance.Features.ShowBrowser(main_site_url, true, String.Empty, -1, -1);
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(
                            ApplicationStrings.MsgErrorControlPanelConnectionImpossible,
                            ApplicationStrings.Error,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                        );
                    }
                }
            }
            else
            {
                // distant connection or another site
                AppInstance.Features.ShowBrowser(url, true, String.Empty, -1, -1);
            }
        }

        /// <summary>
        /// The cache version is cleared whatever the user answers; only Yes calls Features.Restart.
        /// </summary>
        private void CommandToolsClearWebCache()
        {
            Log.Info("Clearing cache version");
            Cef.ClearCacheVersion();

            DialogResult response = System.Windows.Forms.MessageBox.Show(
                ApplicationStrings.MsgRestartNeededClearCache,
                ApplicationStrings.Information,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            );

            if (response == DialogResult.Yes)
            {
                AppInstance.Features.Restart();
            }
        }

        /// <summary>
        /// Sends the refresh request on a thread pool thread so the menu does not wait on the
        /// network. With no main site address it shows an error instead, and nothing happens while
        /// Features is null.
        /// </summary>
        private void CommandToolsRefresh()
        {
            if (AppInstance.Features != null)
            {
                string site_ip_address = GetSiteIpAddress();

                if (!String.IsNullOrEmpty(site_ip_address))
                {
                    string refresh_url = String.Format(
                        "http://{0}:10010/BRAVEVAN.Common?html_method=&method=RefreshCache",
                        site_ip_address
                    );

                    // The delegate captures site_ip_address and refresh_url and runs after this
                    // method has returned.
                    System.Threading.ThreadPool.QueueUserWorkItem(
                        delegate
                        {
                            try
                            {
                                using (AdvancedWebClient client = new AdvancedWebClient()) {
                                    // Sets TimeOut to 5000 so an unreachable site cannot hold the
                                    // pool thread indefinitely.
                                    client.TimeOut = 5000;
                                    client.DownloadString(refresh_url);
                                }
                            }
                            catch (Exception e)
                            {
                                // Failures are only logged and the user sees no message; an
                                // exception escaping a thread pool work item would end the
                                // process.
                                Log.Error("Failed to refresh cache on site {0}: {1}", site_ip_address, e);
                            }
                        }
                    );
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(
                        ApplicationStrings.MsgErrorRefreshImpossible,
                        ApplicationStrings.Error,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                }
            }
        }

        /// <summary>
        /// Opens the server's page with the current user's id added as user_id. If the user,
        /// settings, site or server is missing, it opens a fixed public address instead, and
        /// nothing happens while Features is null.
        /// </summary>
        private void CommandMyTalsavik()
        {
            if (AppInstance.Features != null)
            {
                if (AppInstance.Features.User != null && AppInstance.Features.Settings != null && AppInstance.Features.Settings.Site != null && !String.IsNullOrEmpty(AppInstance.Features.Settings.Site.Server))
                {
                    string server = AppInstance.Features.Settings.Site.Server;
                    // GetWebServerUrl receives WebProtocol, the server name and a fixed path
                    // joined together; the query string is added after it returns.
                    string webserver_url = SyreRia.Common.NetworkUtils.GetWebServerUrl(SyreRia.Common.CommonConfig.WebProtocol + server + "/BRAVEVAN.SyreRia/TalsavikAcademy");

                    webserver_url += String.Format("?user_id={0}", AppInstance.Features.User.Id);

                    AppInstance.Features.ShowBrowser(webserver_url, true, String.Empty, -1, -1);
                }
                else
                {
                    AppInstance.Features.ShowBrowser("https://academy.vendor.example", true, String.Empty, -1, -1);
                }
            }
        }

        /// <summary>
        /// Downloads the remote support tool into InstallUtils.AppDataPath and runs it through
        /// Features; any exception is logged, not shown.
        /// </summary>
        private void CommandSupportTeamViewer()
        {
            try
            {
                AppInstance.Features.RunRemoteSupportTool(
                    new ProcessDownloadHandler("https://downloads.vendor.example/TeamViewerQS_fr.exe", Path.Combine(InstallUtils.AppDataPath, "TeamViewerQS.exe"), false)
                );
            }
            catch (Exception e)
            {
                Log.Error("Failed to run remote support tool. Reason: {0}", e);
            }
        }

        /// <summary>
        /// This method and the support and About commands after it each wrap one Features call and
        /// log any exception, so a failing action does not propagate out of the menu.
        /// </summary>
        private void CommandSupportAppLogFile()
        {
            try
            {
                AppInstance.Features.OpenAppLogFile();
            }
            catch (Exception e)
            {
                Log.Error("Failed to open application log file. Reason: {0}", e);
            }
        }

        private void CommandSupportServiceLogFile()
        {
            try
            {
                AppInstance.Features.OpenServiceLogFile();
            }
            catch (Exception e)
            {
                Log.Error("Failed to open service log file. Reason: {0}", e);
            }
        }

        private void CommandSupportResetConnection()
        {
            try
            {
                AppInstance.Features.ResetNetworkConnection();
            }
            catch (Exception e)
            {
                Log.Error("Failed to reset network connection. Reason: {0}", e);
            }
        }

        private void CommandAbout()
        {
            try
            {
                AppInstance.Features.ShowDialogAbout();
            }
            catch (Exception e)
            {
                Log.Error("Failed to show about dialog. Reason: {0}", e);
            }
        }

        /// <summary>
        /// Logs out, then offers a new login at once; if Login returns false, the whole application
        /// stops instead of staying logged out.
        /// </summary>
        private void CommandLogout()
        {
            Log.Info("User selected logout command menu");
            AppInstance.Features.Logout();

            if (!AppInstance.Features.Login(true, null))
            {
                Log.Info("No login after logout, exiting application");
                AppInstance.Features.Stop();
            }
        }

        /// <summary>
        /// Stops the application directly without calling Logout first.
        /// </summary>
        private void CommandExit()
        {
            Log.Info("User selected exit command menu");
            AppInstance.Features.Stop();
        }

        #region Bind operation

        /// <summary>
        /// Created on first read and reused. Bound items pass their PluginItem as the command
        /// parameter.
        /// </summary>
        private RelayCommand<object> open_service;
        public RelayCommand<object> OpenService
        {
            get
            {
                if (open_service == null)
                {
                    // Ignores a parameter that is not a PluginItem or has no PanelUrl, and hides
                    // the services window before opening the browser. It expands variables in
                    // PanelUrl and passes the plugin's own label, width and height, where the
                    // fixed menu actions pass String.Empty, -1 and -1.
                    open_service = new RelayCommand<object>((plugin_item_obj) =>
                    {
                        PluginItem plugin_item = plugin_item_obj as PluginItem;

                        if (plugin_item == null)
                        {
                            return;
                        }

                        if (String.IsNullOrEmpty(plugin_item.PanelUrl))
                        {
                            return;
                        }

                        if (ServicesWindow.IsShown)
                        {
                            ServicesWindow.HideWindow();
                        }

                        if (AppInstance.Features != null)
                        {
                            AppInstance.Features.ShowBrowser(AppInstance.Features.ReplaceUrlVariables(plugin_item.PanelUrl), false, plugin_item.Label, plugin_item.Width, plugin_item.Height);
                        }
                    });
                }
                return open_service;
            }
        }

        /// <summary>
        /// Created on first read and reused.
        /// </summary>
        private RelayCommand show_status;
        public RelayCommand ShowStatus
        {
            get
            {
                if (show_status == null)
                {
                    // Dispatcher.Invoke runs the body synchronously on the taskbar icon's thread.
                    // The lock and the CustomBalloon check keep a second balloon from opening
                    // while one is shown, and no balloon appears while the status list is empty.
                    show_status = new RelayCommand(
                        () => AppInstance.TaskbarIcon.Dispatcher.Invoke(
                            (Action)delegate
                            {
                                lock (AppInstance.TaskbarIcon)
                                {
                                    if (AppInstance.TaskbarIcon.CustomBalloon == null)
                                    {
                                        if (ViewModelLocator.StatusStatic.Items.Count > 0)
                                        {
                                            AppInstance.TaskbarIcon.ShowCustomBalloon(new StatusBalloon(), System.Windows.Controls.Primitives.PopupAnimation.None, null);
                                        }
                                    }
                                }
                            }
                        )
                    );
                }
                return show_status;
            }
        }

        /// <summary>
        /// Rebuilt on every read: head items, then plugin items followed by a separator when any
        /// exist, then tail items. With two plugins that is 2 + 2 + 1 + 6 = 11 entries; with none
        /// it is 2 + 6 = 8. The lock on PluginItems is the same one PluginItems_CollectionChanged
        /// takes.
        /// </summary>
        public object[] Services
        {
            get
            {
                List<object> appitems = new List<object>();

                appitems.AddRange(AppServicesHead);

                if (AppInstance.Features != null)
                {
                    lock (AppInstance.Features.PluginItems)
                    {
                        if (AppInstance.Features.PluginItems.Count > 0)
                        {
                            appitems.AddRange(AppInstance.Features.PluginItems);
                            appitems.Add(AppServicesTailSeparator);
                        }
                    }
                }

                appitems.AddRange(AppServicesTail);

                return appitems.ToArray();
            }
        }

        #endregion
    }
}
