/*
 * Checks whether this process owns the foreground window, and brings another process's main window
 * to the front, through user32.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DRARITEC
{
	public class WindowUtils
	{
        #region Windows native API

        [DllImport("user32.dll", CharSet=CharSet.Auto, ExactSpelling=true)]
		private static extern IntPtr  GetForegroundWindow();

	    [DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern int  GetWindowThreadProcessId(IntPtr handle, out int processId);

	    [DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern bool SetForegroundWindow(IntPtr handle);

        #endregion
     
        #region static public methods

        /// <summary>
        /// True only when the process that owns the foreground window has this process's id; when
        /// there is no foreground window the result is false.
        /// </summary>
        public static bool IsApplicationActivated()
		{
			IntPtr hWnd = GetForegroundWindow();
			if (hWnd == IntPtr.Zero){
				return false;
			}
			
			int pId = Process.GetCurrentProcess().Id;
			
			int id;
			GetWindowThreadProcessId(hWnd, out id);
			
			return id==pId;
		}

		public static void ActivateApplication(Process p)
		{
			if (p==null) {
				throw new ArgumentNullException("p", "Parameter p cannot be null");
			}

			IntPtr hWnd;
			// Reading MainWindowHandle can throw, for example once the process has exited; this is
			// logged and treated as having no window.
			try {
				hWnd = p.MainWindowHandle;
			} catch (Exception e) {
				Log.Debug("Failed to retrieve main window handle for process {0}. Reason: {1}", p.ProcessName, e);
				hWnd = IntPtr.Zero;	
			}

			// A process with no main window is left alone and raises no error; only a refused
			// SetForegroundWindow throws.
			if (hWnd!=IntPtr.Zero){
				if (!SetForegroundWindow(hWnd)) {
					throw new InvalidOperationException(string.Format("Unable to bring the main window of process {0} in the foreground", p.ProcessName));
				}
			}
		}

        #endregion
    }
}
