/*
 * Backs a change-password dialog. The window binds the three password fields and ErrorMessage, and
 * invokes ChangePassword or Close with itself as the command parameter. OnChangePassword first
 * checks the stored decrypted password and then the entered fields, in a fixed order, and stops at
 * the first failure with a localized message. Only after every check passes does it hand the new
 * password to Settings.ChangeUserPassword. Every path through OnChangePassword clears the three
 * password fields, so the user retypes them after each attempt.
 */
using DRARITEC;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows;

namespace SyreRia.UI.Windows
{
    public class ChangePasswordViewModel : ViewModelBase
    {
        // PRIVATE MEMBERS
        private UI.Common.Settings Settings;

        /// <summary>
        /// settings is kept for the dialog's lifetime, and its User.DecryptedPassword is read on
        /// each change attempt, so Settings and its User must be non-null by the time the command
        /// runs.
        /// </summary>
        public ChangePasswordViewModel(UI.Common.Settings settings)
        {
            this.Settings = settings;
            this.ErrorMessage = string.Empty;
        }

        /////////////////////////////////////////////////////////
        // COMMANDS
        private GalaSoft.MvvmLight.Command.RelayCommand<System.Windows.Window> close;
        /// <summary>
        /// The command is created on first read and reused afterwards, so every binding gets the
        /// same instance.
        /// </summary>
        public GalaSoft.MvvmLight.Command.RelayCommand<System.Windows.Window> Close
        {
            get
            {
                if (this.close == null) this.close = new GalaSoft.MvvmLight.Command.RelayCommand<System.Windows.Window>(this.OnClose);
                return this.close;
            }
        }
        /// <summary>
        /// Closes whatever window is passed as the command parameter; a null parameter would throw
        /// here.
        /// </summary>
        public void OnClose(System.Windows.Window window)
        {
            window.Close();
        }




        /// <summary>
        /// Assigning through the properties rather than the backing fields raises PropertyChanged,
        /// so the bound input boxes are emptied as well.
        /// </summary>
        private void ResetFields()
        {
            this.CurrentPassword = string.Empty;
            this.NewPassword1 = string.Empty;
            this.NewPassword2 = string.Empty;
        }

        private GalaSoft.MvvmLight.Command.RelayCommand<System.Windows.Window> change_password;
        public GalaSoft.MvvmLight.Command.RelayCommand<System.Windows.Window> ChangePassword
        {
            get
            {
                if (this.change_password == null) this.change_password = new GalaSoft.MvvmLight.Command.RelayCommand<System.Windows.Window>(this.OnChangePassword);
                return this.change_password;
            }
        }
        /// <summary>
        /// The first failing check sets ErrorMessage and returns. For example, an empty
        /// CurrentPassword reports MsgCurrentPasswordNeeded even if the two new passwords also
        /// differ.
        /// </summary>
        public void OnChangePassword(System.Windows.Window window)
        {

            // VALIDATE CURRENT PASSWORD
            if (string.IsNullOrEmpty(this.Settings.User.DecryptedPassword))
            {
                // An empty stored password means there is no authenticated user whose password the
                // entry could be compared with.
                this.ErrorMessage = Common.Resources.ApplicationStrings.MsgCannotChangePasswordIfNotAuthenticated;
                this.ResetFields();
                return;
            }
            if (string.IsNullOrEmpty(this.CurrentPassword))
            {
                this.ErrorMessage = Common.Resources.ApplicationStrings.MsgCurrentPasswordNeeded;
                this.ResetFields();
                return;
            }
            // This is a plain ordinal string comparison, so letter case must match exactly.
            if (this.Settings.User.DecryptedPassword != this.CurrentPassword)
            {
                this.ErrorMessage = Common.Resources.ApplicationStrings.MsgPasswordIncorrect;
                this.ResetFields();
                return;
            }

            // VALIDATE NEW PASSWORD
            if (string.IsNullOrEmpty(this.NewPassword1) || string.IsNullOrEmpty(this.NewPassword2))
            {
                this.ErrorMessage = Common.Resources.ApplicationStrings.MsgNewPasswordNeeded;
                this.ResetFields();
                return;
            }
            // This check is reached only when both new fields are non-empty; any difference,
            // including case, rejects them.
            if (this.NewPassword1 != this.NewPassword2)
            {
                this.ErrorMessage = Common.Resources.ApplicationStrings.MsgNewPasswordsDontMatch;
                this.ResetFields();
                return;
            }



            // CHANGE PASSWORD
            string newPassword = this.NewPassword1;
            // The new password is copied out before ResetFields empties NewPassword1. The old
            // message and the fields are cleared before the call, whatever its outcome.
            this.ErrorMessage = string.Empty;
            this.ResetFields();

            // Only Success closes the dialog. Every other result leaves it open with a message,
            // and the fields are already blank for a retry.
            switch (this.Settings.ChangeUserPassword(newPassword))
            {
                case Common.ChangeUserPasswordResult.Success:
                    // WPF lets DialogResult be set only on a window shown with ShowDialog;
                    // otherwise this throws InvalidOperationException. The value true tells the
                    // ShowDialog caller that the change succeeded.
                    window.DialogResult = true;
                    window.Close();
                    break;
                case Common.ChangeUserPasswordResult.ErrorPasswordTooSimple:
                    this.ErrorMessage = Common.Resources.ApplicationStrings.ErrorChangingPasswordPasswordTooSimple;
                    break;
                default:
                    this.ErrorMessage = Common.Resources.ApplicationStrings.ErrorChangingPassword;
                    break;
            }
        }



        /////////////////////////////////////////////////////////
        // FIELDS FOR WINDOW

        private string current_password = string.Empty;
        /// <summary>
        /// Each bindable property raises PropertyChanged on every set, even when the new value
        /// equals the old one.
        /// </summary>
        public string CurrentPassword
        {
            get { return this.current_password; }
            set
            {
                this.current_password = value;
                this.RaisePropertyChanged("CurrentPassword");
            }
        }

        private string new_password_1 = string.Empty;
        public string NewPassword1
        {
            get { return this.new_password_1; }
            set
            {
                this.new_password_1 = value;
                this.RaisePropertyChanged("NewPassword1");
            }
        }


        private string new_password_2 = string.Empty;
        public string NewPassword2
        {
            get { return this.new_password_2; }
            set
            {
                this.new_password_2 = value;
                this.RaisePropertyChanged("NewPassword2");
            }
        }

        private string error_message = string.Empty;
        public string ErrorMessage
        {
            get { return this.error_message; }
            set
            {
                this.error_message = value;
                this.RaisePropertyChanged("ErrorMessage");
            }
        }

        private string message = string.Empty;
        public string Message
        {
            get { return this.message; }
            set
            {
                this.message = value;
                this.RaisePropertyChanged("Message");
            }
        }
    }
}
