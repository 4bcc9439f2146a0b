using System;
using System.Windows;

namespace SyreRia.UI.Windows
{
    /// <summary>
    /// Tells the user that the application restarts for an update, with the countdown of its
    /// UpdatePendingViewModel. Shown and closed from any thread.
    /// </summary>
    public partial class UpdatePendingWindow : Window
    {
        public UpdatePendingWindow()
        {
            InitializeComponent();
        }

        public static UpdatePendingWindow ShowWindow()
        {
            UpdatePendingWindow window = null;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                window = new UpdatePendingWindow { DataContext = new UpdatePendingViewModel() };
                window.Show();
                window.Activate();
            }));
            return window;
        }

        public static void CloseWindow(UpdatePendingWindow window)
        {
            window.Dispatcher.Invoke(new Action(() =>
            {
                window.Close();
                (window.DataContext as UpdatePendingViewModel).Cleanup();
            }));
        }
    }
}
