/*
 * Shows a wait window that hosts a CEF browser and uses it to send the request held in the shared
 * wait view model. ShowWindow starts CEF if needed, opens a web session with the stored
 * credentials, then builds the window on the UI thread. The browser first loads about:blank, and
 * the LoadEnd for that placeholder starts the real GET or POST. A later LoadEnd closes the window
 * and passes the browser on to ServicesWindow, while a load error replaces the page with a
 * generated message page.
 */
using System;
using System.Windows;
using System.Windows.Forms.Integration;
using SyreRia.UI.Common;
using SyreRia.UI.Common.Resources;
using System.Windows.Controls;
using DRARITEC;

namespace SyreRia.UI.Windows
{
  /// <summary>
  /// Interaction logic for WebWaitWindow.xaml
  /// </summary>
  public partial class WebWaitWindow : Window
  {
    #region Properties
    /// <summary>
    /// Web browser host
    /// </summary>
    public WindowsFormsHost WebBrowserHost
    {
      get { return this.WFHost; }
    }
    #endregion Properties

    #region Constructor
    public WebWaitWindow()
    {
      InitializeComponent();
      // The window binds to the same static view model that the static handlers read the request
      // data from.
      DataContext = ViewModelLocator.WaitStatic;

    }
    #endregion Constructor

    #region Static methods
    public static Window ShowWindow()
    {
      // This may still be null on return if CEF cannot start or construction throws, so callers
      // must handle null.
      WebWaitWindow window = null;
      var features = AppInstance.Features;

      // if CEF is not initialized yet, we need to intialize CEF manually with values from settings

      int exitCode = 0;
      if (!Cef.Initialized)
      {
        // exitCode is not read afterwards, so success is judged only by checking Cef.Initialized
        // again.
        Cef.Initialize(features, features.Settings?.Site.Server, AppInstance.Args, ref exitCode);
      }

      if (Cef.Initialized)
      {
        if (features.Settings != null)
        {
          // This runs on every call while settings exist, even when CEF was already initialized.
          Cef.InitializeTalsavikWebSession(features.Settings.Site.Server, features.Settings.User.Login,
                                        features.Settings.User.DecryptedPassword);
        }
        //https://stackoverflow.com/questions/9783630/wpf-cef-browser-inside-modal-dialog
        Application.Current.Dispatcher.Invoke(() =>
        {
          // Invoke blocks until the UI thread has built and shown the window, so window is
          // assigned before it is returned.
          try
          {
            window = new WebWaitWindow();

            // Without a request URL no browser is created, so the LoadEnd path that closes the
            // window never runs.
            if (!string.IsNullOrEmpty(ViewModelLocator.WaitStatic.RequestUrl))
            {
              var wfh = window.WebBrowserHost;
              var browser = new SyreRiaCefWebBrowser(Common.Cef.CreateCefClient)
              {
                StartUrl = "about:blank", // will be loaded later, when 'LoadEnd' is called
                Dock = System.Windows.Forms.DockStyle.Fill,
                Margin = new System.Windows.Forms.Padding(0),
                Padding = new System.Windows.Forms.Padding(0)
              };

              browser.LoadEnd += browser_LoadEnd;
              browser.LoadError += browser_LoadError;
              // Tag links the browser back to its window so the static LoadEnd handler can find
              // it.
              browser.Tag = window;

              wfh.Child = browser;
            }

            window.Show();
            window.Activate();

          }
          catch (Exception e)
          {
            Log.Error("Failed to show wait web window. Reason: {0}", e);
          }

        });

      }
      else
      {
        Log.Error("Cannot display web page as CEF is not initialized");
      }

      return window;
    }

    private static void browser_LoadError(object sender, LoadErrorEventArgs e)
    {
      if (sender is SyreRiaCefWebBrowser)
      {

        // The URL only labels the loaded string. The message page itself is generated locally.
        string htmlPage = Common.Utils.GetMessageHtmlPageContent(false, ApplicationStrings.WebLoadingError,
                                                          ApplicationStrings.WebLoadingErrorMessage);
        (sender as SyreRiaCefWebBrowser).Browser.GetMainFrame().LoadString(htmlPage, "http://www.portal.example/web-error.html");
      }
    }

    private static void browser_LoadEnd(object sender, LoadEndEventArgs e)
    {
      SyreRiaCefWebBrowser browser = sender as SyreRiaCefWebBrowser;
      if (browser != null && browser.Tag != null && browser.Tag is WebWaitWindow)
      {
        var ww_window = browser.Tag as WebWaitWindow;

        // Only the placeholder's LoadEnd starts the request. Any later LoadEnd, or a RequestUrl
        // that is about:blank itself, ends the wait.
        if (e.Url == "about:blank" &&
            ViewModelLocator.WaitStatic.RequestUrl != "about:blank")
        {
          //load actual content
          var request = Xilium.CefGlue.CefRequest.Create();
          Xilium.CefGlue.CefPostData postData = null;
          // The comparison is exact and case-sensitive, and any other method sends null post data.
          if (ViewModelLocator.WaitStatic.RequestMethod == "POST")
          {
            postData = Xilium.CefGlue.CefPostData.Create();
            // Each URL-encoded pair becomes its own element, with & before all but the first: a=1,
            // b=2 give "a=1" and "&b=2", so a=1&b=2.
            string sep = string.Empty;
            foreach (string key in ViewModelLocator.WaitStatic.RequestPostData.Keys)
            {
              var element = Xilium.CefGlue.CefPostDataElement.Create();
              element.SetToBytes(System.Text.Encoding.UTF8.GetBytes(sep + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(ViewModelLocator.WaitStatic.RequestPostData[key])));
              postData.Add(element);
              sep = "&";
            }
          }

          request.Set(ViewModelLocator.WaitStatic.RequestUrl, ViewModelLocator.WaitStatic.RequestMethod, postData, ViewModelLocator.WaitStatic.RequestHeaders);
          browser.Browser.GetMainFrame().LoadRequest(request);

        }
        else
        {
          // BeginInvoke queues the hand-off on the UI thread instead of closing the window inside
          // the browser callback.
          Application.Current.Dispatcher.BeginInvoke((Action)(() => {
            // Detaching the browser before Close lets the same browser instance be passed to
            // ServicesWindow.
            ww_window.WebBrowserHost.Child = null;
            ww_window.Close();

            // With Tag cleared, later LoadEnd events from this browser fail the Tag check and do
            // nothing.
            browser.Tag = null;

            ServicesWindow.ShowWindow(browser);
          }));
        }
      }
    }

    #endregion Static methods

    #region Event handlers
    private void WFHost_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private void WFHost_Unloaded(object sender, RoutedEventArgs e)
    {

    }
    #endregion Event handlers

  }
}
