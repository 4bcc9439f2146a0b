/*
 * Holds the status lists for binding: all items, popup items and service notifications, each an
 * observable collection of StatusItem. A Close command dismisses the balloon on the application's
 * taskbar icon.
 */
using System.Collections.ObjectModel;

using SyreRia.UI.Plugin;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using SyreRia.UI.Common.Messages;

namespace SyreRia.UI.Windows
{
    public class StatusViewModel : ViewModelBase
    {
		#region fields

		private ObservableCollection<StatusItem> _Items = new ObservableCollection<StatusItem>();
		private ObservableCollection<StatusItem> _PopupItems = new ObservableCollection<StatusItem>();
		private ObservableCollection<StatusItem> _ServiceNotifications = new ObservableCollection<StatusItem>();

		#endregion fields

		#region properties
			
		/// <summary>
		/// The setter swaps the collection without raising a change, so existing bindings keep
		/// showing the old collection; add and remove items instead.
		/// </summary>
		public ObservableCollection<StatusItem> Items
		{
			get { return _Items; }
			set { _Items = value; }
		}
			
		public ObservableCollection<StatusItem> PopupItems
		{
			get { return _PopupItems; }
			set { _PopupItems = value; }
		}
			
		public ObservableCollection<StatusItem> ServiceNotifications
		{
			get { return _ServiceNotifications; }
			set { _ServiceNotifications = value; }
		}
		
		#endregion properties

		#region window commands
		
		#region class Close

		private RelayCommand close;

		public RelayCommand Close
		{
			get
			{
		        if (close == null)
					close = new RelayCommand(OnClose);
                return close;
			}
		}
	
		/// <summary>
		/// Takes no parameter and acts on the shared AppInstance.TaskbarIcon rather than on a
		/// window.
		/// </summary>
		public void OnClose()
		{
            AppInstance.TaskbarIcon.CloseBalloon();
		}
		
		#endregion
		
		#endregion window commands

    }

}
