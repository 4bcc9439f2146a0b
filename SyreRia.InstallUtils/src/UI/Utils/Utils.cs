/*
 * Provides the shared logging used by the install tool and routines that close running UI
 * processes. The log is one static writer: InitializeLog opens it in append mode, AddToLog writes
 * each timestamped message to the console and, when the file is open, to the file, and FinalizeLog
 * closes it. StopUI first asks the UI to close through a window message, then kills whatever is
 * still running after a wait. CheckStopUI only polls for a while and then kills what remains.
 */
using System;
using SyreRia.Common;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;

namespace SyreRia.UI.Utils
{
    public static class Utils
    {
        #region Logs management
        /// <summary>
        /// Stays null until InitializeLog succeeds. While it is null, AddToLog writes to the
        /// console only.
        /// </summary>
        private static StreamWriter log;

        public static void InitializeLog(string log_filename)
        {
            string log_path = Path.Combine(SyreRia.Common.InstallUtils.AppDataPath, log_filename);
            try
            {
                // Delete too big log files
                if (File.Exists(log_path) && (new FileInfo(log_path)).Length > 10 * 1024 * 1024) // bigger than 10M, remove it
                {
                    File.Delete(log_path);
                }
            }
            catch
            { }

            try
            {
                // StreamWriter buffers its output, so lines reach disk when the buffer fills or
                // when FinalizeLog closes the writer.
                log = new StreamWriter(log_path, true); // append
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Failed to open log file '{0}': {1}", log_path, ex);
            }
        }

        public static void FinalizeLog()
        {
            if (log != null)
            {
                log.Close();
            }
        }

        public static void AddToLog(string fmt, params object[] args)
        {
            // fmt is first placed after the timestamp, then the whole string is formatted with
            // args. Braces in fmt are therefore placeholders, and literal braces must be doubled.
            string msg = string.Format(string.Format("{0} {1}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), fmt), args);

            Console.WriteLine(msg);

            if (log == null)
            {
                return;
            }

            log.WriteLine(msg);
        }
        #endregion

        // Import FindWindow and SendMessage
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Sends WM_CLOSE once for each detected process, then reads the process list again. Each
        /// remaining process gets 30 seconds to exit before it is killed.
        /// </summary>
        public static void StopUI(bool stop_loader)
        {
            AddToLog("Stopping UI...");

            try
            {
                Process[] running_processes;

                // Check in bin
                running_processes = Process.GetProcessesByName("SyreRia.UI.Windows"); // no '.exe'
                AddToLog("Detected {0} running instance(s) of {1} (bin)", running_processes.Length, "SyreRia.UI");

                // Try to close them
                foreach (var process in running_processes)
                {
                    try
                    {
                        // ask UI applications to exit
                        IntPtr hWnd = FindWindow(null, string.Format("{0}.Interop.Window", "SyreRia.UI"));
                        if (hWnd != IntPtr.Zero)
                        {
                            // SendMessage returns only after the window has processed the message.
                            SendMessage(hWnd, WM_CLOSE, 0, 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        AddToLog("Failed to close UI application: {0}", ex);
                    }
                }

                // Check in bin
                running_processes = Process.GetProcessesByName("SyreRia.UI.Windows"); // no '.exe'
                AddToLog("Detected {0} remaining instance(s) of {1} (bin)", running_processes.Length, "SyreRia.UI");

                // Wait for them
                foreach (var process in running_processes)
                {
                    try
                    {
                        if (!process.WaitForExit(30 * 1000)) // 30s
                        {
                            // Force close
                            AddToLog("Failed to close UI application properly, killing it");

                            process.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        AddToLog("Failed to close UI application: {0}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                AddToLog("Failed to get list of running UI applications: {0}", ex);
            }
        }

        public static void CheckStopUI()
        {
            AddToLog("Checking UI stop...");

            Process[] running_processes = new Process[0];
            // Polls up to 12 times and returns as soon as no process is found. It sleeps 5 seconds
            // after each pass that still finds processes, so the wait lasts at most 60 seconds.
            // After that, the last snapshot is killed, skipping processes that have already
            // exited.
            for (int pass = 1; pass <= 12; pass++)
            {
                // Check in bin
                running_processes = Process.GetProcessesByName("SyreRia.UI.Windows"); // no '.exe'
                AddToLog("Detected {0} remaining instance(s) of {1} (bin) during pass #{2}", running_processes.Length, "SyreRia.UI", pass);

                if (running_processes.Length == 0)
                {
                    return;
                }

                // Wait 5s between passes (60s in total)
                Thread.Sleep(5 * 1000);
            }

            if (running_processes.Length > 0)
            {
                AddToLog("Killing them...");

                foreach (var process in running_processes)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        AddToLog("Failed to kill process {0}: {1}", process.Id, ex);
                    }
                }
            }
        }
    }
}
