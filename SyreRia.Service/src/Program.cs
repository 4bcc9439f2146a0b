/*
 * Hosts the SyreRia service process. Main loads configuration, refuses to start a second instance,
 * sets up logging, cleanup and HTTPS, then passes control to RunApplicationOrService. Both the
 * application path and the service-start path end up in Background. Background runs the Run method
 * of a type loaded from a DLL under the install path, with the server console open around that
 * call. A service stop sets Server.GlobalTerminate, waits up to five seconds for the background
 * thread, and aborts it if it is still running.
 */
using DRARITEC;
using DRARITEC.WinService;
using SyreRia.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Utils = SyreRia.Common.Utils;


namespace SyreRia.Service
{
    class Program : WindowsServiceApplication
    {      
        /// <summary>
        /// Background thread.
        /// </summary>
        private Thread BackgroundThread;

        /// <summary>
        /// Background.
        /// </summary>
        private void Background() 
        {
            try
            {
                Log.Info("[SyreRia.Service] Starting application...");
                Server.InitConsole();
                // Server.StopConsole runs only if this call returns normally; a throw skips
                // straight to the catch blocks.
                InstallUtils.ExecuteAssemblyMethod(Path.Combine(InstallUtils.GetInstallationPath(false), "Service", "SyreRia.Service.Windows.dll"), 
                                                                                             @"SyreRia.Service.Windows.Service", @"Run", null);                               
                Server.StopConsole();
            }
            catch (ThreadAbortException)
            {
                // An abort from RunAsServiceStop lands here and is logged as debug, not as an
                // error. The runtime re-raises ThreadAbortException after this catch, so the
                // "Stopping" log below is skipped on that path.
                Log.Debug("SyreRia service background thread aborted");
            }
            catch (Exception error)
            {
                Log.Error("SyreRia service background thread error: {0}", error);
                // Any other failure ends the whole process with exit code -1, not just this
                // thread.
                Environment.Exit(-1);
            }
            finally
            {
                // Clearing the field lets a later RunAsServiceStop see that the thread has already
                // ended and skip the join.
                this.BackgroundThread = null;
            }
            Log.Info("[SyreRia.Service] Stopping application...");
        }

        /// <summary>
        /// Application entry point.
        /// </summary>
        /// <param name="args">Application arguments.</param>
        private static int Main(string[] args)
        {
            CommonConfig.Load();
            ServiceConfig.Load();

            // This check runs before the log is initialised, which is why the refusal goes to the
            // Windows event log.
            if (Utils.IsApplicationAlreadyRunning())
            {
                EventLog.WriteEntry("SyreRia.Service", "Application is already started", EventLogEntryType.Error);
                return -1;
            }

            Utils.InitializeLog(InstallUtils.AppDataCommonPath, "SyreRia.Service");
            Utils.CleanPreviousVersion(ApplicationType.Service);
            Utils.InitializeHttps();

            new Program().RunApplicationOrService("SyreRia Service", args);
            return 0;
        }

        /// <summary>
        /// Run as application.
        /// </summary>
        protected override void RunAsApplication()
        {
            try
            {
                // Run
                Background();
            }
            catch (Exception error)
            {
                Log.Error("Failed to run {0} as application: {1}", "SyreRia Service", error);
            }
        }
     
        /// <summary>
        /// Run as service start.
        /// </summary>
        protected override void RunAsServiceStart()
        {
            try
            {
                // Reset terminator
                Server.GlobalTerminate.Reset();

                // Create and start background thread
                this.BackgroundThread = new Thread(Background);
                this.BackgroundThread.Start();
            }
            catch (Exception error)
            {
                Log.Error("Failed to start {0} service: {1}", "SyreRia Service", error);
                // The error is rethrown so the caller of this hook also sees that the start
                // failed.
                throw;
            }
        }

        /// <summary>
        /// Run as service stop.
        /// </summary>
        protected override void RunAsServiceStop()
        {
            try
            {
                // Set terminator
                Server.GlobalTerminate.Set();

                // Wait for background thread to complete; read once, as the thread clears the field when it ends
                Thread background_thread = this.BackgroundThread;
                // The field is null when Background has finished or the service was never started,
                // and then there is nothing to wait for.
                if (background_thread != null)
                {
                    // Wait with timeout
                    if (!background_thread.Join(5000))
                    {
                        // Background did not terminate gracefully so kill it
                        background_thread.Abort();
                    }
                }
            }
            catch (Exception error)
            {
                Log.Error("Failed to stop {0} service: {1}", "SyreRia Service", error);
                throw;
            }
        }
    }
}
