using System;
using System.Windows;
using System.Windows.Input;
using SyreRia.UI.Common;

namespace SyreRia.UI.Windows
{
    /// <summary>
    /// The one window that shows a plugin service page, in the browser that WebWaitWindow loaded.
    /// Its size, title and state come from the ServicesViewModel. Its static members can be called
    /// from any thread.
    /// </summary>
    public partial class ServicesWindow : Window
    {
        private static ServicesWindow window = null;

        public ServicesWindow()
        {
            InitializeComponent();
            DataContext = ViewModelLocator.ServicesStatic;
        }

        /// <summary>
        /// The engine's id of the browser shown (0 when none is shown).
        /// </summary>
        public static int WebBrowserId { get; private set; }

        public static bool IsShown
        {
            get { return window != null; }
        }

        /// <summary>
        /// Shows browser in the window, in place of the page it showed before.
        /// </summary>
        public static void ShowWindow(SyreRiaCefWebBrowser browser)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (window == null)
                    window = new ServicesWindow();

                var previous = window.WFHost.Child;
                browser.Dock = System.Windows.Forms.DockStyle.Fill;
                window.WFHost.Child = browser;
                if (previous != null && previous != browser)
                    previous.Dispose();
                WebBrowserId = (browser.Browser != null) ? browser.Browser.Identifier : 0;

                window.Show();
                window.Activate();
            }));
        }

        /// <summary>
        /// Closes the window and its browser, if shown.
        /// </summary>
        public static void HideWindow()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (window != null)
                    window.Close();
            }));
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // disposes of the browser too
            WFHost.Dispose();
            if (window == this)
            {
                window = null;
                WebBrowserId = 0;
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
