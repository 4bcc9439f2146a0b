/*
 * Shows a small topmost message window whose DataContext is a PopupWindowMessage holding the
 * title, message, icon URL and a close command. ShowDialog and Show fill that object, then create
 * and show the window on the application dispatcher, so they can be called from any thread. Show
 * also plays the user's reminder sound from the registry, or the system asterisk when none is set,
 * and logs any playback failure.
 */
using DRARITEC;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using System;
using System.Media;
using System.Windows;
using System.Windows.Input;

namespace SyreRia.UI.Windows
{
    public class PopupWindowMessage
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string IconUrl { get; set; }

        public PopupWindowMessage()
        {
            // Defaults that stand when a caller leaves a field unset; ShowDialog and Show keep
            // this title only for a null or empty title.
            Title = "Talsavik";
            Message = string.Empty;
            IconUrl = "syreria://warning";
        }

        private RelayCommand<Window> close;

        public RelayCommand<Window> Close
        {
            get
            {
                // The command is created on first access and reused after that.
                if (close == null)
                {
                    close = new RelayCommand<Window>(OnClose);
                }

                return close;
            }
        }

        public void OnClose(Window window)
        {
            window.Close();
        }
    }

    /// <summary>
    /// Interaction logic for PopupWindow.xaml
    /// </summary>
    public partial class PopupWindow : Window
    {
        public PopupWindow()
        {
            InitializeComponent();
        }

        private void Title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Restricting this to a single left click keeps double-clicks on the title from
            // starting a drag.
            if (e.ClickCount == 1 && e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        public static void ShowDialog(string title, string message, string icon_url, int width = 0)
        {
            PopupWindowMessage pwm = new PopupWindowMessage();

            if (!string.IsNullOrEmpty(title))
            {
                pwm.Title = title;
            }

            // Message and icon URL are copied as given, so a null argument replaces the default
            // icon with null.
            pwm.Message = message;
            pwm.IconUrl = icon_url;

            // Dispatcher.Invoke runs the lambda synchronously on the UI thread, so for ShowDialog
            // the caller stays blocked until the popup is closed.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Window window = new PopupWindow()
                {
                    DataContext = pwm
                };

                // A width of 0 or less keeps the width defined by the window's markup.
                if (width > 0)
                {
                    window.Width = width;
                }

                window.Topmost = true;
                window.ShowDialog();
                window.Activate();
            }));
        }

        public static void Show(string title, string message, string icon_url, int width = 0)
        {
            PopupWindowMessage pwm = new PopupWindowMessage();

            if (!string.IsNullOrEmpty(title))
            {
                pwm.Title = title;
            }

            pwm.Message = message;
            pwm.IconUrl = icon_url;

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Window window = new PopupWindow()
                {
                    DataContext = pwm
                };

                if (width > 0)
                {
                    window.Width = width;
                }

                window.Topmost = true;
                window.Show();
                window.Activate();
            }));

            // The sound is played after Invoke returns, so the popup is already visible when the
            // sound starts.
            string uri = null;

            try
            {
                // Reads the default value of the reminder sound key; a missing key gives null, and
                // any read or cast error is swallowed, leaving uri null.
                uri = (string)Registry.GetValue("HKEY_CURRENT_USER\\AppEvents\\Schemes\\Apps\\.Default\\Notification.Reminder\\.Current", null, null);
            }
            catch
            {
            }

            try
            {
                // An empty path, as well as null, falls back to the system asterisk sound.
                if (string.IsNullOrEmpty(uri))
                {
                    SystemSounds.Asterisk.Play();
                }
                else
                {
                    using (var player = new SoundPlayer(uri))
                    {
                        // PlaySync blocks the calling thread until the sound finishes, so Show
                        // returns only after playback.
                        player.PlaySync();
                    }
                }
            }
            catch (Exception ex)
            {
                // The log names the system asterisk when no registry path was found.
                Log.Error("Error playing reminder sound ({0}): {1}", ((uri == null) ? "system asterisk" : uri), ex);
            }
        }
    }
}
