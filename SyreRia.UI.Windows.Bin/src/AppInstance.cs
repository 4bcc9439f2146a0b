using Hardcodet.Wpf.TaskbarNotification;
using SyreRia.Common;
using SyreRia.UI.Common.Resources;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using W = System.Windows;

namespace SyreRia.UI.Windows
{
    /// <summary>
    /// Entry point
    /// </summary>
    public class AppInstance
    {
        /// <summary>
        /// Command line arguments
        /// </summary>
        public static string[] Args; 

        /// <summary>
        /// The task bar icon
        /// </summary>
        public static TaskbarIcon TaskbarIcon { get; set; }

        /// <summary>
        /// Additional core features
        /// </summary>
        public static AppFeatures Features { get; set; }

        /// <summary>
        /// Start application instance
        /// </summary>
        /// <returns></returns>
        public static int Start(string[] args)
        {
            Args = args;

            // Retry opening log up to ten times
            bool initialized_log = false;
            // Each failed attempt waits one second, so start-up gives up after about ten seconds.
            // Every later step writes to the log, so nothing else is set up until this succeeds.
            for (int i = 0; i < 10; ++i)
            {
                try
                {
                    SyreRia.Common.Utils.InitializeLog(InstallUtils.AppDataPath, "SyreRia.UI");
                    initialized_log = true;
                }
                catch
                {
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
                // This is reached only when InitializeLog did not throw. It leaves the loop with
                // initialized_log already set.
                break;
            }
            // Exit codes: 1 means the log could not be opened, 2 means a start-up step threw, and
            // 0 means start-up finished.
            if (!initialized_log) return 1;

            try
            {
                // Hidden window that receives close requests
                InitializeInteropWindow();

                // Needed to keep features of SyreRia.UI.Common synced
                Resources.Messages.Culture = SyreRia.UI.Common.LocalizedStrings.Culture;
                // Both resource sets take the culture of the common library, so strings from
                // either side come out in the same language.
                ApplicationStrings.Culture = SyreRia.UI.Common.LocalizedStrings.Culture;

                DRARITEC.Log.Info("[SyreRia.Windows.UI] Starting application...");

                SyreRia.Common.Utils.CleanPreviousVersion(ApplicationType.UI);

                SyreRia.Common.Utils.InitializeHttps();

                // App styles
                Application.Current.Resources.MergedDictionaries.Add(
                    Application.LoadComponent(
                        new Uri("/SyreRia.UI.Windows.Bin;component/Misc/Common.xaml", UriKind.Relative)) as ResourceDictionary);

                // Local error catching
                Application.Current.DispatcherUnhandledException += Application_DispatcherUnhandledException;
                // The three hooks cover different sources: the WPF dispatcher, any thread in the
                // AppDomain, and Windows Forms UI threads.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                System.Windows.Forms.Application.ThreadException += Application_ThreadException;

                // Set up task bar notification icon
                TaskbarIcon = Application.Current.FindResource("NotifyIconMain") as TaskbarIcon;
                TaskbarIcon.ToolTipText = "SyreRia";
                TaskbarIcon.Icon = ApplicationIcons.talsavik_gear;

                // Features is assigned before the session events are hooked. The handlers still
                // use null checks because system events can arrive on other threads at any time.
                Features = new AppFeatures();
                ViewModelLocator.MenuStatic.Initialize();

                // Register events
                SystemEvents.SessionEnded += SystemEvents_SessionEnded;
                SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;

                Features.Start();
                // A failed login stops the features again, but Start still returns 0.
                if (!Features.Login(false, null))
                {
                    Features.Stop();
                }

                return 0; // Normal close code
            }
            catch (Exception ex)
            {
                DRARITEC.Log.Error("Error starting UI application: {0}\n{1}", ex, ex.StackTrace);
                return 2;
            }
        }

        /// <summary>
        /// Stop the application
        /// </summary>
        public static void Stop()
        {
            DRARITEC.Log.Info("Stopping application");

            // CEF is terminated explicitly because Environment.Exit skips the normal WPF shutdown
            // path.
            SyreRia.UI.Common.Cef.Terminate();

            // The problem with Application.Current.Shutdown is another process might have been started
            // by this one, so we need to kill it
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Get window proc of the hidden interop window
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="handled"></param>
        /// <returns></returns>
        private static IntPtr InteropWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // This is the Win32 message value for WM_CLOSE.
            const int WM_CLOSE = 0x0010;

            // This is the only way we can detect if the user wants to close this process when a browser
            // that launched it is closed
            if (msg == WM_CLOSE)
            {
                // The work is posted to the dispatcher so the window procedure returns at once.
                // handled is left false, so default processing of the message still runs.
                Application.Current.Dispatcher.BeginInvoke
                (
                    new Action(() =>
                    {
                        DRARITEC.Log.Info("Received application close request, exiting");

                        // This guards against a close request that arrives before Features exists
                        // or after it has already stopped.
                        if (Features != null && Features.IsRunning)
                        {
                            Features.Stop();
                        }
                    }), DispatcherPriority.Normal
                );
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Sets up a hidden window to interop with. This window can be used for
        /// other platform specific applications like Google Chrome to communicate
        /// with this process.
        /// </summary>
        private static void InitializeInteropWindow()
        {
            var wnd = new W.Window()
            {
                Title = "SyreRia.UI.Interop.Window",
                Width = 1,
                Height = 1,
                Left = -2000,
                Top = -2000
            };

            // The window is shown once so that WPF creates its native handle, which the hook below
            // needs. The 1x1 size at -2000,-2000 keeps that brief showing off screen, and the
            // window is hidden again right after.
            wnd.Show(); // Window must be invisible
            wnd.ShowInTaskbar = false;
            wnd.WindowStartupLocation = W.WindowStartupLocation.Manual;
            wnd.WindowStyle = W.WindowStyle.None;
            wnd.WindowState = W.WindowState.Minimized;
            wnd.Hide();

            HwndSource.FromHwnd(new WindowInteropHelper(wnd).Handle)
                .AddHook(InteropWindowProc);
        }

        #region System Events

        /// <summary>
        /// System logging off
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
        {
            // Logging off is handled the same way as a console disconnect.
            Features?.OnAccountDisconnected();
        }

        /// <summary>
        /// Windows session switch
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Other switch reasons, such as lock or remote connect, are ignored.
            switch (e.Reason)
            {
                case SessionSwitchReason.ConsoleConnect:
                    Features?.OnAccountConnected();
                    break;
                case SessionSwitchReason.ConsoleDisconnect:
                    Features?.OnAccountDisconnected();
                    break;
            }
        }

        #endregion

        #region Unhandled Error Handling

        private static void ManageUnhandledException()
        {
            MessageBox.Show
            (
                ApplicationStrings.MsgUnexpectedError,
                ApplicationStrings.Error,
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not guaranteed to be an Exception, so "?" stands in for its stack
            // trace.
            var stack_trace = e.ExceptionObject is Exception ?
                ((Exception)e.ExceptionObject).StackTrace : "?";

            DRARITEC.Log.Error("Unhandled exception (domain): {0}\nStacktrace:\n{1}", e.ExceptionObject, stack_trace);

            ManageUnhandledException();
        }

        private static void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            DRARITEC.Log.Error("Unhandled exception (application): {0}\nStacktrace:\n{1}", e.Exception, e.Exception.StackTrace);

            ManageUnhandledException();
            // Marking the exception handled keeps the application running after the message box.
            // The domain-level handler has no such option.
            e.Handled = true;
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            DRARITEC.Log.Error("Unhandled exception (thread): {0}\nStacktrace:\n{1}", e.Exception, e.Exception.StackTrace);

            ManageUnhandledException();
        }

        #endregion
    }
}
