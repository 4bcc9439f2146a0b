/*
 * Keeps three password boxes and a ChangePasswordViewModel in step by hand, in both directions.
 * When the DataContext becomes such a view model, the window subscribes to its PropertyChanged.
 * Each box's PasswordChanged then copies its text into the matching view model property. Each
 * matching property change copies the value back to its box, but only when the two differ, so a
 * value never bounces between the handlers.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Input;

namespace SyreRia.UI.Windows
{
    /// <summary>
    /// Interaction logic for ChangePasswordWindow.xaml
    /// </summary>
    public partial class ChangePasswordWindow : Window
    {
        public ChangePasswordWindow()
        {
            InitializeComponent();
            // Lets this WPF window receive keyboard input when it is shown modelessly from a
            // Windows Forms message loop.
            ElementHost.EnableModelessKeyboardInterop(this);
            // A PasswordBox cannot be bound: the boxes are copied to the view model, and cleared
            // when the view model clears its fields
            DataContextChanged += (sender, e) =>
            {
                // Only a ChangePasswordViewModel is hooked; any other DataContext, or null, is
                // ignored.
                var chvm = e.NewValue as ChangePasswordViewModel;
                if (chvm != null)
                    chvm.PropertyChanged += ViewModel_PropertyChanged;
            };
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var chvm = sender as ChangePasswordViewModel;
            // The inequality test skips writing a value the box already holds. Such a value is
            // usually one that PasswordBox_PasswordChanged just pushed in, and writing it back
            // would raise PasswordChanged again.
            if (e.PropertyName == "CurrentPassword" && PasswordBoxOld.Password != chvm.CurrentPassword)
                PasswordBoxOld.Password = chvm.CurrentPassword;
            else if (e.PropertyName == "NewPassword1" && PasswordBoxNew1.Password != chvm.NewPassword1)
                PasswordBoxNew1.Password = chvm.NewPassword1;
            else if (e.PropertyName == "NewPassword2" && PasswordBoxNew2.Password != chvm.NewPassword2)
                PasswordBoxNew2.Password = chvm.NewPassword2;
        }

        /// <summary>
        /// Handles PasswordChanged for all three boxes and picks the target property by sender.
        /// Before a view model is attached, typed text is simply not recorded.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var chvm = DataContext as ChangePasswordViewModel;
            if (chvm == null)
                return;
            if (sender == PasswordBoxOld)
                chvm.CurrentPassword = PasswordBoxOld.Password;
            else if (sender == PasswordBoxNew1)
                chvm.NewPassword1 = PasswordBoxNew1.Password;
            else
                chvm.NewPassword2 = PasswordBoxNew2.Password;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
