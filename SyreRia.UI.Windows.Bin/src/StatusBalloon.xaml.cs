using System.Windows;
using System.Windows.Controls;

namespace SyreRia.UI.Windows
{
    /// <summary>
    /// The tray balloon that lists the status items, the service notifications and the web popups
    /// of the StatusViewModel.
    /// </summary>
    public partial class StatusBalloon : UserControl
    {
        /// <summary>
        /// The balloon on screen, if any.
        /// </summary>
        private static StatusBalloon shown;

        public StatusBalloon()
        {
            InitializeComponent();
            DataContext = ViewModelLocator.StatusStatic;
            Loaded += (sender, e) => shown = this;
            Unloaded += (sender, e) => { if (shown == this) shown = null; };
        }

        /// <summary>
        /// Rebuilds the rows of the balloon on screen from its items, after items were changed in
        /// place. The web popups keep their browsers. Must run on the UI thread.
        /// </summary>
        public static void RefreshDataTemplates()
        {
            if (shown == null)
                return;
            shown.ItemsList.Items.Refresh();
            shown.ServiceNotificationsList.Items.Refresh();
        }
    }
}
