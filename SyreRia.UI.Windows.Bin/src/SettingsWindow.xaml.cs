using System.Windows;
using System.Windows.Input;

namespace SyreRia.UI.Windows
{
    /// <summary>
    /// The login form, bound to a SettingsViewModel. A PasswordBox cannot be bound, so the password
    /// is copied between the box and CurrentPassword here.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            DataContextChanged += (sender, e) =>
            {
                var svm = e.NewValue as SettingsViewModel;
                if (svm != null)
                    PasswordBoxPassword.Password = svm.CurrentPassword ?? string.Empty;
            };
        }

        private void PasswordBoxPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var svm = DataContext as SettingsViewModel;
            if (svm != null)
                svm.CurrentPassword = PasswordBoxPassword.Password;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
