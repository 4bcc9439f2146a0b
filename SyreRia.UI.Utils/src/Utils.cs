/*
 * Helpers for a console utility: a timestamped log written to both the console and a file under
 * the application data folder, plus routines that bring down running SyreRia.UI.Windows processes.
 * All logging methods share one static StreamWriter, so InitializeLog should run before AddToLog
 * and FinalizeLog after the last entry; if the file never opens, lines go to the console only.
 * StopUI asks the UI to close through a window message, then waits and kills stragglers, while
 * CheckStopUI only polls for a fixed time and kills whatever remains.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using SyreRia.Common;

namespace SyreRia.UI.Utils
{
    public static class Utils
    {
        /***************************************************************************************************/
        #region Disk logging

        private static StreamWriter log;

        public static void InitializeLog(string log_filename)
        {
            var log_filepath = Path.Combine(InstallUtils.AppDataPath, log_filename);

            #region Attempt to delete the old log file if it is too big.

            try
            {
                if (File.Exists(log_filepath))
                {
                    var fi = new FileInfo(log_filepath);

                    // Files over 10 MB (10,485,760 bytes) are removed so the append below starts a
                    // fresh file; any failure to check or delete is swallowed and logging
                    // continues into the old file.
                    if (fi.Length > (10 * 1024 * 1024))
                        File.Delete(log_filepath);
                }
            }
            catch
            { }

            #endregion

            #region Open a new log file (in append mode).

            try
            {
                // Append mode keeps entries from earlier runs and creates the file if it does not
                // exist.
                log = new StreamWriter(log_filepath, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to open log file '{0}': {1}", log_filepath, e);
            }
            
            #endregion
        }

        public static void FinalizeLog()
        {
            if (log != null)
                log.Close();
        }

        public static void AddToLog(string fmt, params object[] args)
        {
            // The timestamp is prefixed to fmt itself, and the combined text is then used as the
            // format string, so placeholders in fmt are filled from args and a literal brace in
            // fmt must be doubled.
            var line = string.Format("{0} {1}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), fmt);
            
            line = string.Format(line, args);

            Console.WriteLine(line);

            if (log != null)
                log.WriteLine(line);
        }

        #endregion
        /***************************************************************************************************/
        /***************************************************************************************************/
        #region Contribute to Termination of The UI

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        public static void StopUI(bool stop_loader)
        {
            AddToLog("Stopping UI...");

            try
            {
                var processes = Process.GetProcessesByName("SyreRia.UI.Windows");

                AddToLog("Detected {0} running instance(s) of {1} (bin)", processes.Length, "SyreRia.UI");

                foreach (var process in processes)
                {
                    try
                    {
                        // The window is looked up by its title rather than through the process
                        // object, and WM_CLOSE lets the UI shut itself down before any kill is
                        // attempted.
                        var window_handle = FindWindow(null, string.Format("{0}.Interop.Window", "SyreRia.UI"));

                        if (window_handle != IntPtr.Zero)
                            SendMessage(window_handle, 0x0010 /* WM_CLOSE */, 0, 0);
                    }
                    catch (Exception e)
                    {
                        AddToLog("Failed to close UI application: {0}", e);
                    }
                }

                // The list is fetched again so that only instances still running after WM_CLOSE
                // are waited on.
                processes = Process.GetProcessesByName("SyreRia.UI.Windows");

                AddToLog("Detected {0} remaining instance(s) of {1} (bin)", processes.Length, "SyreRia.UI");

                foreach (var process in processes)
                {
                    try
                    {
                        // Each remaining instance gets up to 30 seconds before being killed, and
                        // the waits run one after another, so several stuck instances add up to 30
                        // seconds each.
                        if (process.WaitForExit(30 * 1000) == false)
                        {
                            AddToLog("Failed to close UI application properly, killing it");
                            process.Kill();
                        }
                    }
                    catch (Exception e)
                    {
                        AddToLog("Failed to close UI application: {0}", e);
                    }
                }
            }
            catch (Exception e)
            {
                AddToLog("Failed to get list of running UI applications: {0}", e);
            }
        }

        public static void CheckStopUI()
        {
            AddToLog("Checking UI stop...");

            // Up to 12 passes 5000 ms apart, about one minute in total, before any remaining
            // processes are killed.
            const int check_count = 12;
            const int check_interval = 5000;
            Process[] processes = new Process[0];

            for (var i = 1; i <= check_count; i++)
            {
                processes = Process.GetProcessesByName("SyreRia.UI.Windows");

                AddToLog("Detected {0} remaining instance(s) of {1} (bin) during pass #{2}", processes.Length, "SyreRia.UI", i);

                if (processes.Length == 0)
                    return;

                System.Threading.Thread.Sleep(check_interval);
            }

            if (processes.Length > 0)
            {
                AddToLog("Killing them...");

                foreach (var process in processes)
                {
                    try
                    {
                        // The list comes from the last pass, taken before its sleep, so processes
                        // that have exited since then are skipped.
                        if (process.HasExited == false)
                            process.Kill();
                    }
                    catch (Exception e)
                    {
                        AddToLog("Failed to kill process {0}: {1}", process.Id, e);
                    }
                }
            }
        }

        #endregion
        /***************************************************************************************************/
    }
}
