/*
 * Backs a window that shows a service page: it holds the page title and URL, the window's outer
 * size and state, and commands that close, minimize or maximize whatever Window the binding passes
 * in as the command parameter. SetServiceSize is the only way to change Width and Height. It turns
 * a requested content size into a window size by adding fixed chrome margins, falls back to
 * defaults when either dimension is not positive, and treats -1 in either dimension as a request
 * to open maximized by setting State.
 */
using System.Windows;

using DRARITEC;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;

using SyreRia.UI.Common;
using SyreRia.UI.Common.Resources;

namespace SyreRia.UI.Windows
{
    public class ServicesViewModel : ViewModelBase
    {
        private string title = string.Empty;
        private string url = string.Empty;

        /// <summary>
        /// Outer window size; until SetServiceSize runs these stay at 640x480 with no chrome margin
        /// added.
        /// </summary>
        private int width = DefaultWidth;
        private int height = DefaultHeight;

        private const int DefaultWidth = 640;
        private const int DefaultHeight = 480;

        #region Window Commands

        /// <summary>
        /// Created on first read and reused afterwards, so bindings always get the same command
        /// instance.
        /// </summary>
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
        /// The Window comes from the command parameter; a null parameter throws here.
        /// </summary>
        public void OnClose(Window window)
        {
            window.Close();
        }

        private RelayCommand<Window> minimize = null;

        public RelayCommand<Window> Minimize
        {
            get
            {
                if (minimize == null)
                    minimize = new RelayCommand<Window>(OnMinimize);
                return minimize;
            }
        }

        public void OnMinimize(Window window)
        {
            window.WindowState = WindowState.Minimized;
        }

        private RelayCommand<Window> maximize = null;

        public RelayCommand<Window> Maximize
        {
            get
            {
                if (maximize == null)
                    maximize = new RelayCommand<Window>(OnMaximize);
                return maximize;
            }
        }

        /// <summary>
        /// Toggles between Normal and Maximized; any state other than Normal, including Minimized,
        /// goes back to Normal.
        /// </summary>
        public void OnMaximize(Window window)
        {
            if (window.WindowState == WindowState.Normal)
                window.WindowState = WindowState.Maximized;
            else
                window.WindowState = WindowState.Normal;
        }

        #endregion

        private WindowState state = WindowState.Normal;

        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                RaisePropertyChanged("Title");
            }
        }

        public string Url
        {
            get { return url; }
            set
            {
                url = value;
                RaisePropertyChanged("Url");
            }
        }

        public int Width
        {
            get { return width; }
        }

        public int Height
        {
            get { return height; }
        }

        /// <summary>
        /// Raises a change only when the value really differs, so SetServiceSize can assign it on
        /// every call without redundant notifications.
        /// </summary>
        public WindowState State
        {
            get { return state; }
            set
            {
                if (value != state)
                {
                    state = value;
                    RaisePropertyChanged("State");
                }
            }
        }

        public void SetServiceSize(int width, int height)
        {
            // Must be computed before the defaults below overwrite the parameters, because a -1 is
            // replaced by 640 or 480 and would otherwise be lost.
            bool is_maximized = (width == -1 || height == -1);
            // if neither one is set or if set to negative values (not really where set)
            if (width <= 0 || height <= 0)
            {
                // then set these to defaults
                width = ServicesViewModel.DefaultWidth;
                // One bad dimension resets both: SetServiceSize(-1, 600) gives 640x480, then a
                // 688x576 window with State Maximized; SetServiceSize(800, 600) gives an 848x696
                // window in Normal state.
                height = ServicesViewModel.DefaultHeight;
            }
            // add size of chrome - about 48px
            this.width = width + 48;
            // add size of chrome - 72 titlebar + 24 statusbar
            this.height = height + 72 + 24;

            // Raised on every call even when the size did not change, because Width and Height
            // have no setters that could notify.
            RaisePropertyChanged("Width");
            RaisePropertyChanged("Height");

            if (is_maximized)
                State = WindowState.Maximized;
            else
                State = WindowState.Normal;
        }
    }

}
