/*
 * Lets XAML bind a URL to a CEF browser hosted in a WindowsFormsHost through the attached
 * BindableSource property. The first value set on a host with no child creates the browser with
 * that URL as its start page, and later values load into the existing browser. When the host's
 * DataContext is a StatusItem, the host starts hidden, a WebBrowserPopup is added to the shared
 * WebPopups list, and the popup is stored in the browser's Tag. The load handlers use that Tag to
 * find the host again: a successful load shows it, and a failed one shrinks it and shows an error
 * page.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;
using SyreRia.UI.Common;
using System.Windows.Forms.Integration;

namespace SyreRia.UI.Windows
{
    public static class WebBrowserUtility
    {
        /// <summary>
        /// The default value is null, and BindableSourcePropertyChanged runs on every change coming
        /// from the binding.
        /// </summary>
        public static readonly DependencyProperty BindableSourceProperty =
            DependencyProperty.RegisterAttached("BindableSource", typeof (string), typeof (WebBrowserUtility), new UIPropertyMetadata(null, BindableSourcePropertyChanged));


        public static string GetBindableSource(DependencyObject obj)
        {
            return (string) obj.GetValue(BindableSourceProperty);
        }

        public static void SetBindableSource(DependencyObject obj, string value)
        {
            obj.SetValue(BindableSourceProperty, value);
        }

        /// <summary>
        /// Each change first refreshes the web session with the current server, login and decrypted
        /// password when CEF is initialized and settings exist. After that step, any object that is
        /// not a WindowsFormsHost is ignored.
        /// </summary>
        public static void BindableSourcePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (Cef.Initialized && AppInstance.Features.Settings != null)
            {
                // MUST HAVE SOMETHING FOR SESSION COOKIE SUPPORT
                Cef.InitializeTalsavikWebSession(AppInstance.Features.Settings.Site.Server, AppInstance.Features.Settings.User.Login, AppInstance.Features.Settings.User.DecryptedPassword);
            }

            var wfh = obj as WindowsFormsHost;
            if (wfh != null)
            {
                if (wfh.Child == null)
                {
                    var browser = new SyreRiaCefWebBrowser(Cef.CreateCefClient);
                    browser.LoadEnd += browser_LoadEnd;
                    browser.LoadError += browser_LoadError;
                    // NewValue is cast with as, so a non-string value gives a null start URL.
                    browser.StartUrl = e.NewValue as string;
                    browser.Margin = new System.Windows.Forms.Padding(0);
                    browser.Padding = new System.Windows.Forms.Padding(0);

                    wfh.Child = browser;

                    // A popup host stays hidden until browser_LoadEnd makes it visible, so a page
                    // that has not finished loading is never shown.
                    if ((wfh.DataContext != null) && (wfh.DataContext is StatusItem))
                    {
                        wfh.Visibility = Visibility.Hidden;

                        StatusItem statusItem = wfh.DataContext as StatusItem;
                        // Data holds the host so the load handlers can reach it from the browser's
                        // Tag.
                        WebBrowserPopup wb = new WebBrowserPopup
                                                 {
                                                     WebBrowserId = -1,
                                                     PluginName = statusItem.PluginName,
                                                     PluginMessageId = statusItem.PluginMessageId,
                                                     Data = wfh
                                                 };
                        if(AppInstance.Features != null)
                        {
                            // The shared list is modified under a lock on the list itself, which
                            // serializes this add with any other code that locks the same list.
                            lock (AppInstance.Features.WebPopups)
                            {
                                AppInstance.Features.WebPopups.Add(wb);
                            }   
                        }

                        // keep a reference in the GUI for suppression
                        browser.Tag = wb;
                        return;
                    }
                }
                else if (wfh.Child is CefWebBrowser)
                {
                    CefWebBrowser browser = wfh.Child as CefWebBrowser;
                    // While Browser is still null, the new URL is neither loaded nor kept for
                    // later.
                    if (browser.Browser != null)
                    {
                        browser.Browser.GetMainFrame().LoadUrl(e.NewValue as string);
                    }
                }
            }
        }

        /// <summary>
        /// Reacts only to SyreRiaCefWebBrowser senders and replaces the failed page with generated
        /// error HTML. For popup browsers it also queues a height change of the host to 170 on the
        /// application dispatcher, without waiting for it to run.
        /// </summary>
        private static void browser_LoadError(object sender, Common.LoadErrorEventArgs e)
        {
            if (sender is SyreRiaCefWebBrowser)
            {
                string msg = Common.Utils.GetMessageHtmlPageContent(true, Common.Resources.ApplicationStrings.WebLoadingError, Common.Resources.ApplicationStrings.WebLoadingErrorMessagePopup);
                SyreRiaCefWebBrowser web_browser = sender as SyreRiaCefWebBrowser;

                WebBrowserPopup popup = null;
                WindowsFormsHost wf_host = null;

                // Tag holds a WebBrowserPopup only for browsers created in the StatusItem branch,
                // so plain hosted browsers skip the resize.
                popup = web_browser.Tag as WebBrowserPopup;
                if (popup != null)
                {
                    wf_host = popup.Data as WindowsFormsHost;
                }


                if (wf_host != null)
                {
                    Application.Current.Dispatcher.BeginInvoke((Action)(() => wf_host.Height = 170.0), null);
                }

                web_browser.Browser.GetMainFrame().LoadString(msg, "http://www.client.example/syreria-web-error-popup.html"); 
            }    
        }

        /// <summary>
        /// Only popup browsers are affected. Their host's Visibility is set to Visible through the
        /// application dispatcher, undoing the Hidden state set at creation.
        /// </summary>
        private static void browser_LoadEnd(object sender, Common.LoadEndEventArgs e)
        {
            if (sender is SyreRiaCefWebBrowser)
            {
                SyreRiaCefWebBrowser web_browser = sender as SyreRiaCefWebBrowser;

                WebBrowserPopup popup = null;
                WindowsFormsHost wf_host = null;

                popup = web_browser.Tag as WebBrowserPopup;
                if (popup != null)
                {
                    wf_host = popup.Data as WindowsFormsHost;
                }

                // When popup is shown for the first time, show WebBrowser ;)
                if (wf_host != null)
                {
                    Application.Current.Dispatcher.BeginInvoke((Action)(() => wf_host.Visibility = Visibility.Visible), null);
                }
            }
        }

        /**
         * As WebBrowser is not directly accessible in main WPF Window, get it via the context item (WindowsFormsHost) then via its child.
         */
        public static bool GetBrowser(object sender, out WindowsFormsHost wfh, out CefWebBrowser browser)
        {
            // Returns true only when sender is a host whose child is a CefWebBrowser. In every
            // other case both out values are null.
            if (sender is WindowsFormsHost)
            {
                wfh = sender as WindowsFormsHost;
                if ((wfh.Child != null) && (wfh.Child is CefWebBrowser))
                {
                    browser = wfh.Child as CefWebBrowser;
                    return true;
                }
            }
            wfh = null;
            browser = null;
            return false;
        }
    }
}
