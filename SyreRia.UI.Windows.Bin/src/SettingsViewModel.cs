/*
 * Backs the settings dialog where the site name, login, password, remember-password flag and drive
 * letter are edited. Most bound properties read and write straight through to the Settings object,
 * so Settings must be assigned before Initialize runs or any binding reads them. Only ErrorMessage
 * and AreButtonsEnabled are held in this view model. Initialize builds the drive-letter choices
 * and replaces a stored letter that is not among them. Save checks the required fields in order
 * and closes the window with DialogResult true, while Close shuts it without a result.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

using DRARITEC;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using SyreRia.UI.Common.Resources;
using SyreRia.UI.Common;

namespace SyreRia.UI.Windows
{
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Every bound property except ErrorMessage and AreButtonsEnabled dereferences
        /// Settings.User or Settings.Site, so a null Settings makes them throw.
        /// </summary>
        public Settings Settings { get; set; }
        public ObservableCollection<string> DriveLetters { get; set; }
        private string error_message = string.Empty;
        private bool are_buttons_enabled = true;

        /// <summary>
        /// Does no setup; DriveLetters stays null until Initialize is called.
        /// </summary>
        public SettingsViewModel()
        {
        }

        public void Initialize()
        {
            // DriveLetters is an auto-property that raises no change, so a binding that read it
            // before this line does not see the new collection.
            DriveLetters = new ObservableCollection<string>();
            foreach (char letter in DriveUtils.GetAvailableDriveLetters('K', true))
            {
                // Each letter is stored with a colon, e.g. 'M' becomes "M:", which is the form
                // compared with Settings.User.DriveLetter below.
                DriveLetters.Add(string.Format("{0}:", letter));
            }
            // A saved letter that is no longer offered is replaced by the first available one;
            // when the list is empty the saved value is kept.
            if (!DriveLetters.Contains(Settings.User.DriveLetter) && DriveLetters.Count > 0)
            {
                Settings.User.DriveLetter = DriveLetters[0];
            }
            CurrentSiteName = Settings.Site.Name;
            CurrentLogin = Settings.User.Login;
            CurrentPassword = Settings.User.DecryptedPassword;
            RememberPassword = Settings.User.RememberPassword;
            SelectedDriveLetter = Settings.User.DriveLetter;
        }

        #region Window Commands

        private RelayCommand<Window> save;

        public RelayCommand<Window> Save
        {
            get
            {
                // Built once on first read; the lambda captures this view model, so it always
                // validates the current Settings values.
                if (save == null)
                    save = new RelayCommand<Window>(delegate(Window window)
                        {
                            // Checks run in a fixed order and stop at the first failure, so with
                            // both login and password empty only the login message is shown and
                            // the dialog stays open.
                            if (String.IsNullOrEmpty(CurrentSiteName))
                            {
                                ErrorMessage = ApplicationStrings.MsgSiteNeeded;
                                return;
                            }
                            if (String.IsNullOrEmpty(CurrentLogin))
                            {
                                ErrorMessage = ApplicationStrings.MsgLoginNeeded;
                                return;
                            }
                            if (String.IsNullOrEmpty(CurrentPassword))
                            {
                                ErrorMessage = ApplicationStrings.MsgPasswordNeeded;
                                return;
                            }
                            // Clears any message left by an earlier failed attempt before the
                            // dialog closes.
                            ErrorMessage = String.Empty;
                            try
                            {
                                // Buttons are disabled only while the window closes; the finally
                                // block re-enables them whether closing succeeds or throws.
                                AreButtonsEnabled = false;

                                // Setting DialogResult to true makes ShowDialog return true to the
                                // caller; on a window not shown with ShowDialog, WPF throws here,
                                // and the catch logs it and shows an error.
                                window.DialogResult = true;
                                window.Close();
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error sending user settings to service: {0}", ex);
                                ErrorMessage = ApplicationStrings.ErrorSendingDataToService;
                            }
                            finally
                            {
                                AreButtonsEnabled = true;
                            }
                        });
                return save;
            }
        }

        private RelayCommand<Window> close = null;

        public RelayCommand<Window> Close
        {
            get
            {
                if (close == null)
                    close = new RelayCommand<Window>(OnClose);
                return close;
            }
        }

        /// <summary>
        /// Closing without setting DialogResult makes ShowDialog return false, so the caller can
        /// tell a cancel from a save.
        /// </summary>
        public void OnClose(Window window)
        {
            window.Close();
        }

        #endregion

        #region Properties bound to UI elements

        /// <summary>
        /// Unlike the Settings-backed properties, this raises a change on every assignment, even
        /// when the text is the same.
        /// </summary>
        public string ErrorMessage
        {
            get { return error_message; }
            set
            {
                error_message = value;
                RaisePropertyChanged("ErrorMessage");
            }
        }

        /// <summary>
        /// Reads and writes Settings.User directly, so edits take effect in the shared Settings
        /// object as soon as the binding updates, not only when Save runs.
        /// </summary>
        public bool RememberPassword
        {
            get { return Settings.User.RememberPassword; }
            set
            {
                if (Settings.User.RememberPassword != value)
                {
                    Settings.User.RememberPassword = value;
                    RaisePropertyChanged("RememberPassword");
                }
            }
        }

        public string CurrentSiteName
        {
            get { return Settings.Site.Name; }
            set
            {
                if (Settings.Site.Name != value)
                {
                    Settings.Site.Name = value;
                    RaisePropertyChanged("CurrentSiteName");
                }
            }
        }

        public string CurrentLogin
        {
            get { return Settings.User.Login; }
            set
            {
                if (Settings.User.Login != value)
                {
                    Settings.User.Login = value;
                    RaisePropertyChanged("CurrentLogin");
                }
            }
        }

        /// <summary>
        /// Works with the decrypted form of the password; how it is stored is left to
        /// Settings.User.
        /// </summary>
        public string CurrentPassword
        {
            get { return Settings.User.DecryptedPassword; }
            set
            {
                if (Settings.User.DecryptedPassword != value)
                {
                    Settings.User.DecryptedPassword = value;
                    RaisePropertyChanged("CurrentPassword");
                }
            }
        }

        public string SelectedDriveLetter
        {
            get { return Settings.User.DriveLetter; }
            set
            {
                if (Settings.User.DriveLetter != value)
                {
                    Settings.User.DriveLetter = value;
                    RaisePropertyChanged("SelectedDriveLetter");
                }
            }
        }

        /// <summary>
        /// Raises on every assignment, so setting false and then true in Save always sends two
        /// updates.
        /// </summary>
        public bool AreButtonsEnabled
        {
            get { return are_buttons_enabled; }
            set
            {
                are_buttons_enabled = value;
                RaisePropertyChanged("AreButtonsEnabled");
            }
        }

        #endregion

    }

}
