// Replacement for Hardcodet.Wpf.TaskbarNotification (the Hardcodet.NotifyIcon.Wpf tray icon, not served). It keeps
// the names and members the SyreRia tray UI calls and hands the work on to H.NotifyIcon.Wpf's TaskbarIcon;
// it adds the members that package lacks: HideBalloonTip, RestartBalloonCloseTimer(int) and the four-argument
// ShowCustomBalloon. The balloon close timer is kept here so that it can be restarted with a new timeout.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Hardcodet.Wpf.TaskbarNotification
{
	/// <summary>
	/// When the tray menu opens (values of H.NotifyIcon's own mode).
	/// </summary>
	public enum PopupActivationMode
	{
		RightClick = H.NotifyIcon.Core.PopupActivationMode.RightClick,
		None = H.NotifyIcon.Core.PopupActivationMode.None,
	}

	public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
	{
		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hwnd);

		private readonly DispatcherTimer balloon_close_timer;

		public TaskbarIcon()
		{
			balloon_close_timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher);
			balloon_close_timer.Tick += delegate { CloseBalloon(); };
			// an icon declared in resources is never loaded in a visual tree: create it in the tray now
			ForceCreate(false);
		}

		public new PopupActivationMode MenuActivation
		{
			get { return (PopupActivationMode)base.MenuActivation; }
			set { base.MenuActivation = (H.NotifyIcon.Core.PopupActivationMode)value; }
		}

		/// <summary>
		/// Shows balloon in the tray, closed after timeout milliseconds (open until closed when null).
		/// </summary>
		public new void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
		{
			ShowCustomBalloon(balloon, animation, timeout, false);
		}

		/// <summary>
		/// As the three-argument form; with activate the balloon's window also takes the foreground (and the keyboard).
		/// </summary>
		public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout, bool activate)
		{
			balloon_close_timer.Stop();
			base.ShowCustomBalloon(balloon, animation, null);
			if (timeout.HasValue)
				RestartBalloonCloseTimer(timeout.Value);
			if (activate && CustomBalloon != null && CustomBalloon.Child != null)
			{
				var source = PresentationSource.FromVisual(CustomBalloon.Child) as HwndSource;
				if (source != null)
					SetForegroundWindow(source.Handle);
			}
		}

		/// <summary>
		/// Closes the open balloon after timeout milliseconds from now.
		/// </summary>
		public void RestartBalloonCloseTimer(int timeout)
		{
			if (IsDisposed)
				return;
			balloon_close_timer.Stop();
			balloon_close_timer.Interval = TimeSpan.FromMilliseconds(timeout);
			balloon_close_timer.Start();
		}

		/// <summary>
		/// Keeps the open balloon open until it is closed.
		/// </summary>
		public new void ResetBalloonCloseTimer()
		{
			balloon_close_timer.Stop();
			base.ResetBalloonCloseTimer();
		}

		public new void CloseBalloon()
		{
			balloon_close_timer.Stop();
			base.CloseBalloon();
		}

		/// <summary>
		/// Hides the system balloon tip (notification) shown for the icon.
		/// </summary>
		public void HideBalloonTip()
		{
			ClearNotifications();
		}
	}
}
