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
            // Lets keyboard input reach this window when it is shown modelessly from a Windows
            // Forms host.
            ElementHost.EnableModelessKeyboardInterop(this);
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
