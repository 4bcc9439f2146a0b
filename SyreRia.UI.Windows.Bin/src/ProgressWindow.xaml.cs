/*
 * Shows at most one progress window, bound to the shared ProgressViewModel from ViewModelLocator.
 * A static field tracks the open window: ShowWindow and ShowDialogWindow return at once while it
 * is set, and OnClosed or CloseWindow clear it. Window creation and closing run through the
 * application dispatcher, so callers may be on any thread.
 */
using DRARITEC;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using System;
using System.Windows;

namespace SyreRia.UI.Windows
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
            // Binds the instance that exists at construction; a later ClearProgress does not
            // rebind an open window.
            DataContext = ViewModelLocator.ProgressStatic;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Clearing the field here allows a new window once the user or code closes this one.
            window = null;
        }

        private static ProgressWindow window = null;

        public static void ShowWindow()
        {
            // The check runs on the caller's thread before dispatching, so only one window is
            // shown while the field is set.
            if (window != null)
            {
                return;
            }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    window = new ProgressWindow();
                    window.Show();
                    window.Activate();
                }
                catch
                {
                    // On a failed creation or show, the field is reset so a later call can try
                    // again.
                    window = null;
                }
            }));
        }

        public static void ShowDialogWindow()
        {
            if (window != null)
            {
                return;
            }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    window = new ProgressWindow();
                    // ShowDialog blocks inside Invoke until the window closes, by which time
                    // OnClosed has already reset the field.
                    window.ShowDialog();
                }
                catch
                {
                    window = null;
                }
            }));
        }

        public static void CloseWindow()
        {
            if (window != null)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    window.Close();
                }));

                // OnClosed has normally cleared the field already; setting it again has no further
                // effect.
                window = null;
            }
        }
    }
}
