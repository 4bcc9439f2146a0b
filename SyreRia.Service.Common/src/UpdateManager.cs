/*
 * Runs a background loop once a second that looks for a newer installer, at most hourly and again
 * five minutes after a failed attempt. It tries an optional extra server, then the box host, then
 * a public server chosen by release target. The first host that reports an update and downloads it
 * sets has_update. Once an update is pending, what happens depends on UserCount: with no users it
 * installs after the process has run 15 minutes, with several users it warns them and installs,
 * and with exactly one it only reports the update so that client can request /InstallUpdate.
 * Installing hands off to the installer and stops the whole service.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using SyreRia.Common;

using DRARITEC;
using DRARITEC.WebService;

namespace SyreRia.Service.Common
{
    public class UpdateManager : SubService
    {
        /// <summary>
        /// Measured from process start, so an update found early with no users waits until the
        /// process has been running this long; with a start at 10:00 and nobody connected, the
        /// install happens on the first pass after 10:15.
        /// </summary>
        private const double StartInstallDelay = 15;  // in minutes

        private Thread thread = null;
        private ManualResetEvent terminate = new ManualResetEvent(false);
        /// <summary>
        /// Written by the update thread and cleared by InstallUpdate, which may run on a request
        /// thread.
        /// </summary>
        private bool has_update = false;
        private DateTime process_start_time;

        public UpdateManager(Service parent_service)
            : base(parent_service)
        {
            process_start_time = Process.GetCurrentProcess().StartTime;
        }

        /// <summary>
        /// File version of the executing assembly as four dot-separated numbers, sent in every
        /// /UserStatus reply.
        /// </summary>
        private string Version
        {
            get
            {
                var version = InstallUtils.GetVersionInfo(UpdateCheckVersionAssembly);
                return string.Format("{0}.{1}.{2}.{3}", 
                    version.FileMajorPart, 
                    version.FileMinorPart, 
                    version.FileBuildPart,
                    version.FilePrivatePart);
            }
        }

        private string UpdateCheckVersionAssembly
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        private void Execute()
        {
            DateTime next_check = DateTime.MinValue;
            string os = "Windows";
            string assembly_path = UpdateCheckVersionAssembly;
            string installer_path = SyreRia.Common.Update.GetDownloadPath();

            // Check if update has already been downloaded (in a previous session)            
            try
            {
                // An installer left from a previous run counts as pending only when the version
                // comparison result is positive, which the log treats as the installer being
                // newer.
                if (File.Exists(installer_path))
                {
                    if (InstallUtils.CompareAssembliesVersion(assembly_path, installer_path) > 0)
                    {
                        Log.Info("A new version of the SyreRia has been previously downloaded");
                        has_update = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error checking for an already downloaded update: {0}", ex);
            }
            
            while (!terminate.WaitOne(1000))
            {
                if (DateTime.Now > next_check)
                {
                    // Wait until dns is retrieved
                    string box_dns = ParentService.Dns;
                    // next_check is not advanced here, so the loop retries every second until a
                    // user has reported a DNS.
                    if (string.IsNullOrEmpty(box_dns))
                    {
                        continue;
                    }

                    try
                    {
                        List<string> update_hosts = new List<string>(3);
                        List<string> update_paths = new List<string>(3);
                        List<bool> update_log_errors = new List<bool>(3);

                        // Get current installed version string
                        string service_host_name = string.Format("{0}.mybox.example", box_dns);
                        string local_version_string = null;
                        // Without the box's version string no host can be checked, so a failure is
                        // rethrown and the outer catch schedules a retry in five minutes.
                        try
                        {
                            using (AdvancedWebClient client = NetworkUtils.GetWebClient())
                            {
                                string url = NetworkUtils.GetWebServerUrl(CommonConfig.WebProtocol + service_host_name + @"/BRAVEVAN.SyreRia/GetServiceVersion");
                                local_version_string = client.DownloadString(url);
                            }
                            // Remove build number as it isn't used to check for updates
                            local_version_string = InstallUtils.RemoveBuildFromVersionString(local_version_string);
                        }
                        catch (Exception e)
                        {
                            throw new ExceptionFmt("Failed to retrieve KiBox services version string: {0}", e);
                        }

                        // First, check addition update server...
                        if (!string.IsNullOrEmpty(ServiceConfig.AdditionalUpdateServer))
                        {
                            Log.Warning("Additional update servers have been specified");
                            update_hosts.Add(ServiceConfig.AdditionalUpdateServer);
                            update_paths.Add(ServiceConfig.AdditionalUpdatePath);
                            update_log_errors.Add(true);
                        }

                        // Then, add official KiBox update server
                        update_hosts.Add(service_host_name);
                        update_paths.Add(os);
                        update_log_errors.Add(true);

                        // A failure here is swallowed and leaves the target empty, which only
                        // drops the public server from the list.
                        string release_target = string.Empty;
                        try
                        {
                            using (AdvancedWebClient client = NetworkUtils.GetWebClient())
                            {
                                string url = NetworkUtils.GetWebServerUrl(CommonConfig.WebProtocol + service_host_name + @"/BRAVEVANCommon/GetReleaseTarget");
                                release_target = client.DownloadString(url);
                            }
                        }
                        catch
                        {
                        }
                        if (string.IsNullOrEmpty(release_target))
                        {
                            Log.Warning("No release target detected, skipping public server version check");
                        }
                        else
                        {
                            update_hosts.Add("downloads.vendor.example");
                            update_paths.Add(String.Format("{0}/{1}", os, release_target.ToLowerInvariant()));
                            update_log_errors.Add(true);
                        }

                        // Hosts are tried in list order. A null or false result moves on to the
                        // next host, and so does a failed download. The loop stops at the first
                        // successful download.
                        for (int i=0; i<update_hosts.Count; i++)
                        {
                            // Check if an update is available
                            bool? result = SyreRia.Common.Update.CheckForUpdate(update_hosts[i], update_paths[i], update_log_errors[i], assembly_path, local_version_string);
                            if (result == null)
                            {
                                continue;
                            }
                            if (false == result)
                            {
                                continue;
                            }

                            // Download update
                            if (SyreRia.Common.Update.Download(update_hosts[i], update_paths[i]))
                            {
                                Log.Info("The new version of the SyreRia has been successfully downloaded");
                                has_update = true;
                                break;
                            }
                        }

                        // Reached even when no host had an update, so the next full check is an
                        // hour away.
                        next_check = DateTime.Now.AddMinutes(60);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Error checking for update: {0}", ex);
                        next_check = DateTime.Now.AddMinutes(5);
                    }
                }

                if (has_update)
                {
                    // With exactly one user, neither branch runs; that user sees "Update: True" in
                    // its status reply and decides when to call /InstallUpdate.
                    if ((ParentService.UserCount == 0) && (DateTime.Now.Subtract(process_start_time).TotalMinutes >= StartInstallDelay))
                    {
                            Log.Info("No user connected, installing update...");
                            InstallUpdate();
                            // After InstallUpdate, has_update is false, so skipping the rest of
                            // this pass changes nothing.
                            continue;
                    }

                    if (ParentService.UserCount > 1)
                    {
                        Log.Info("More than one user connected, dispatching the UpdatePending event waiting {0}s", Constants.UpdatePendingDelay);
                        ParentService.DispatchEvent(SyreRia.Common.NotifyEvent.UpdatePending, string.Empty);
                        Log.Info("Installing update...");
                        // Waits two seconds beyond the announced delay; with a delay of 30 s the
                        // thread sleeps 32 s, and Stop's Join also waits through this sleep.
                        Thread.Sleep(Constants.UpdatePendingDelay * 1000 + 2000);
                        InstallUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Throws when already running; the terminate event is reset so a stopped manager can be
        /// started again.
        /// </summary>
        public override void Start()
        {
            if (this.thread != null)
                throw new Exception("UpdateManager already started");

            this.terminate.Reset();
            this.thread = new Thread(new ThreadStart(Execute));
            this.thread.Name = "UpdateManagerThread";

            this.thread.Start();
            ParentService.RegisterWebHttpGetHandler("/InstallUpdate", this.HttpGetInstallUpdate);
        }

        /// <summary>
        /// Stop blocks until the update thread leaves its loop, which happens within about a second
        /// unless the thread is sleeping or checking hosts.
        /// </summary>
        public override void Stop()
        {
            if (this.thread == null)
                throw new Exception("UpdateManager not started");

            this.terminate.Set();
            this.thread.Join();
            this.thread = null;

            ParentService.UnregisterWebHttpGetHandler("/InstallUpdate");
        }

        public override void HandleUserStatus(User user, HttpResponseStream response)
        {
            base.HandleUserStatus(user, response);

            // The update is offered to a client only when it is the sole user; with more users the
            // update thread installs on its own.
            response.WriteLine("Update: {0}", has_update && ParentService.UserCount == 1);
            response.WriteLine("Version: {0}", Version);
        }

        // Synchronized: a request and the update thread cannot both take the pending update
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void InstallUpdate()
        {
            // Clearing the flag first means a second call, from either thread, finds nothing
            // pending and only logs an error.
            if (has_update)
            {
                has_update = false;

                // The installer runs on a pool thread while the service is told to terminate.
                ThreadPool.QueueUserWorkItem(delegate (object o)
                {
                    SyreRia.Common.Update.InstallUpdate();
                }
                );

                Log.Info("Stopping service to install update");
                Server.GlobalTerminate.Set();
            }
            else
            {
                Log.Error("No update to install");
            }
        }

        public void HttpGetInstallUpdate(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
        {
            Log.Info("Install update request received");
            InstallUpdate();
        }
    }
}
