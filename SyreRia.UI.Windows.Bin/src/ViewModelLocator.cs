/*
 * Holds one shared instance of each of five view models, created lazily on first read of its
 * static property. Each instance property forwards to the static one, so bindings on a locator
 * object and code that uses the statics get the same object. A Clear method calls Cleanup on its
 * view model and drops it, so the next read creates a fresh one. Cleanup clears all five.
 */
using System;

namespace SyreRia.UI.Windows
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Null until first requested or created, and again after the matching Clear.
        /// </summary>
        private static MenuViewModel _menu;
        private static ProgressViewModel _progress;
        private static ServicesViewModel _services;
        private static StatusViewModel _status;
        private static WaitViewModel _wait;

        /// <summary>
        /// Creates the menu view model on first read; after that, each read returns the same
        /// instance.
        /// </summary>
        static public MenuViewModel MenuStatic
        {
            get
            {
                if (_menu == null)
                {
                    CreateMenu();
                }

                return _menu;
            }
        }

        /// <summary>
        /// Instance wrapper so bindings to a locator instance reach the shared static view model.
        /// </summary>
        public MenuViewModel Menu
        {
            get
            {
                return MenuStatic;
            }
        }

        /// <summary>
        /// Calls Cleanup before dropping the reference; does nothing when there is none.
        /// </summary>
        public static void ClearMenu()
        {
            if (_menu != null)
            {
                _menu.Cleanup();
                _menu = null;
            }
        }

        /// <summary>
        /// Does nothing if an instance already exists, so it never replaces a live view model.
        /// </summary>
        public static void CreateMenu()
        {
            if (_menu == null)
            {
                _menu = new MenuViewModel();
            }
        }

        static public ProgressViewModel ProgressStatic
        {
            get
            {
                if (_progress == null)
                {
                    CreateProgress();
                }

                return _progress;
            }
        }

        public ProgressViewModel Progress
        {
            get
            {
                return ProgressStatic;
            }
        }

        /// <summary>
        /// A ProgressWindow already open keeps its DataContext bound to the cleared instance, while
        /// a later ProgressStatic read returns a new one.
        /// </summary>
        public static void ClearProgress()
        {
            if (_progress != null)
            {
                _progress.Cleanup();
                _progress = null;
            }
        }

        public static void CreateProgress()
        {
            if (_progress == null)
            {
                _progress = new ProgressViewModel();
            }
        }

        /// <summary>
        /// Same lazy creation as MenuStatic, for the services view model.
        /// </summary>
        static public ServicesViewModel ServicesStatic
        {
            get
            {
                if (_services == null)
                {
                    CreateServices();
                }

                return _services;
            }
        }

        public ServicesViewModel Services
        {
            get
            {
                return ServicesStatic;
            }
        }

        public static void ClearServices()
        {
            if (_services != null)
            {
                _services.Cleanup();
                _services = null;
            }
        }

        public static void CreateServices()
        {
            if (_services == null)
            {
                _services = new ServicesViewModel();
            }
        }

        /// <summary>
        /// Same lazy creation as MenuStatic, for the status view model.
        /// </summary>
        static public StatusViewModel StatusStatic
        {
            get
            {
                if (_status == null)
                {
                    CreateStatus();
                }

                return _status;
            }
        }

        public StatusViewModel Status
        {
            get
            {
                return StatusStatic;
            }
        }

        public static void ClearStatus()
        {
            if (_status != null)
            {
                _status.Cleanup();
                _status = null;
            }
        }

        public static void CreateStatus()
        {
            if (_status == null)
            {
                _status = new StatusViewModel();
            }
        }

        /// <summary>
        /// Same lazy creation as MenuStatic, for the wait view model.
        /// </summary>
        static public WaitViewModel WaitStatic
        {
            get
            {
                if (_wait == null)
                {
                    CreateWait();
                }

                return _wait;
            }
        }

        public WaitViewModel Wait
        {
            get
            {
                return WaitStatic;
            }
        }

        public static void ClearWait()
        {
            if (_wait != null)
            {
                _wait.Cleanup();
                _wait = null;
            }
        }

        public static void CreateWait()
        {
            if (_wait == null)
            {
                _wait = new WaitViewModel();
            }
        }

        /// <summary>
        /// Every Clear method does nothing when its view model is absent, so this can run at any
        /// time and more than once.
        /// </summary>
        public static void Cleanup()
        {
            ClearWait();
            ClearStatus();
            ClearServices();
            ClearProgress();
            ClearMenu();
        }
    }
}
