/*
 * Shared helpers for the SyreRia applications. They configure HTTPS for outgoing web requests,
 * move or remove data left by earlier installs, unpack zip archives and set up logging from an ini
 * file. They also detect or end other running instances, open URLs in a bundled browser and check
 * OpenVPN TAP driver versions. Most helpers catch their own exceptions and log them instead of
 * throwing, so callers get no error signal apart from a return value where there is one.
 * InitializeHttps changes process-wide settings and affects every later web request, including
 * those made by Update.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.Security;
using DRARITEC;
using System.Linq;

namespace SyreRia.Common
{

    /// <summary>
    /// Groups a BRAVEVAN user record with a password and a drive letter.
    /// </summary>
    public class SyreRiaUserInfo
    {
        public BRAVEVANCommon.BRAVEVANUserInfo BRAVEVANUserInfo { get; set; }
        public string Password { get; set; }
        public string DriveLetter { get; set; }
    }

    public class Utils
    {
        /// <summary>
        /// Accepts a server certificate only when the framework reports no policy errors of any
        /// kind.
        /// </summary>
        private static bool ValidateRemoteCertificate( object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors ssl_policy_errors )
        {
            return ssl_policy_errors == SslPolicyErrors.None;
        }

        public static void InitializeHttps()
        {
            // The OR keeps any protocols already enabled and adds TLS 1.2 and 1.3 to them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            // The handler is added, not assigned, so each call adds it once more.
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
        }

        /// <summary>
        /// Errors are logged and not rethrown, so a failure leaves the old data partly or wholly in
        /// place without stopping startup.
        /// </summary>
        public static void CleanPreviousVersion(ApplicationType application)
        {
            try
            {
                switch(application)
                {
                    case ApplicationType.Service:
                    {
                        string previous_data_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SyreRia");
                        string previous_config_file = Path.Combine(previous_data_path, "SyreRia.Service.xml");
                        if (File.Exists(previous_config_file))
                        {
                            // The configuration is copied before the old folder is deleted; in the
                            // reverse order it would be lost. If the copy throws, the delete is
                            // skipped.
                            File.Copy(previous_config_file, Path.Combine(InstallUtils.AppDataCommonPath, "SyreRia.Service.xml"), true);
                        }
                        if (Directory.Exists(previous_data_path))
                        {
                            Directory.Delete(previous_data_path, true);
                        }
                        break;
                    }
                    case ApplicationType.UI:
                    {
                        string previous_app_data_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyreRia");
                        if (Directory.Exists(previous_app_data_path))
                        {
                            // The UI only removes its per-user folder; no settings are carried
                            // over.
                            Directory.Delete(previous_app_data_path, true);
                        }
                        break;
                    }
                }
            }
            catch(Exception e)
            {
                DRARITEC.Log.Error("Failed to clean previous {0} version: {1}", application, e);
            }
        }

        /// <summary>
        /// Copies the current entry's bytes in 1024-byte blocks until Read returns 0, which on the
        /// zip input stream marks the end of that entry. FileMode.Create overwrites an existing
        /// file.
        /// </summary>
        private static void ExtractZipFile(Stream stream, string target_file)
        {
            byte[] buffer = new byte[1024];
            int n = 0;
            using(FileStream fs = File.Open(target_file, FileMode.Create, FileAccess.ReadWrite))
            {
                while((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fs.Write(buffer, 0, n);
                }
            }
        }
        
        /// <summary>
        /// Reads the entries one after another from a single stream, so each file's data must be
        /// copied before the next entry is requested.
        /// </summary>
        public static void ExtractZipFile(string zip_file_path, string extract_path)
        {
            ZipInputStream s = new ZipInputStream(File.Open(zip_file_path, FileMode.Open, FileAccess.Read));
            try
            {
                ZipEntry e;
                while((e = s.GetNextEntry()) != null)
                {
                    // An entry whose path leads outside the extraction folder is skipped
                    if(!DRARITEC.Utils.IsSubDirectory(Path.Combine(extract_path, e.ToString()), extract_path))
                    {
                        continue;
                    }
                    if(e.IsDirectory)
                    {
                        Directory.CreateDirectory(Path.Combine(extract_path, e.ToString()));
                    }
                    else
                    {
                        string target_file = Path.Combine(extract_path, e.ToString());
                        // Zip files may list files without separate folder entries, so the parent
                        // folder is created first.
                        Directory.CreateDirectory(Path.GetDirectoryName(target_file));
                        ExtractZipFile(s, target_file);
                    }
                }
            }
            finally
            {
                // Closing the zip stream also closes the file opened for it, even when extraction
                // fails partway.
                s.Close();
            }
        }

        /* For log initialization */
        public static string GetLogFile(string app_data_path, string app_name)
        {
            return Path.Combine(app_data_path, string.Format("{0}.log", app_name));
        }

        public static void InitializeLog(string app_data_path, string app_name)
        {
            try
            {
                // Creates the folder before the ini path inside it is used.
                Directory.CreateDirectory(app_data_path);
                NiniMap.ConfigFile = Path.Combine(app_data_path, string.Format("{0}.ini", app_name));

                //Load logs setting
                NiniMap.Load(typeof(LogConfig));
            }
            catch(Exception e)
            {
                Log.Warning("Failed to load {0} configuration: {1}", app_name, e);
            }
            finally
            {
                // Runs even when loading failed. For "C:\Data" and "Svc" the default log file is
                // "C:\Data\Svc.log".
                if(string.IsNullOrEmpty(LogConfig.LogFileName))
                {
                    // Default log file
                    Log.LogFileName = GetLogFile(app_data_path, app_name);
                }
            }

            try
            {
                // Force some settings
                if(!Log.TimeStamp || (Log.LogType & lts.FileLogging) == 0)
                {
                    Log.TimeStamp = true;
                    Log.LogType = lts.FileLogging | lts.EventLogging | lts.Debug;
                    LogConfig.TimeStamp = true;
                    LogConfig.LogType = lts.FileLogging | lts.EventLogging | lts.Debug;
                    NiniMap.Save(typeof(LogConfig));
                }
            }
            catch(Exception e)
            {
                Log.Warning("Failed to update {0} configuration: {1}", app_name, e);
            }
        }
        
        public static bool IsApplicationAlreadyRunning()
        {
            Process current = Process.GetCurrentProcess();
            string name = current.ProcessName;
            // Removes the 7-character ".vshost" suffix, so "SyreRia.UI.vshost" is matched as
            // "SyreRia.UI".
            if(name.EndsWith(".vshost"))
            {
                name = name.Remove(name.Length - 7);
            }
            // Under mono the process name is the runtime's, not the application's, so matching by
            // name would be meaningless and false is returned.
            if(name.ToLowerInvariant().StartsWith("mono"))
            {
                Log.Warning("Cannot check if application is already running when using mono");
                return false;
            }
            foreach(Process process in Process.GetProcessesByName(name))
            {
                if(process.Id != current.Id)
                {
                    // Only another instance in the same logon session counts, so instances in
                    // other user sessions do not block this one.
                    if(process.SessionId == current.SessionId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static void KillExistingInstances(string name)
        {
            Process[] processes = Process.GetProcessesByName(name);
            Log.Info("Detected {0} running instance of {1}", processes.Length, name);
            foreach(Process process in processes)
            {
                // Processes of other users are left running; a failed kill is logged and the loop
                // moves on to the next process.
                if(!DRARITEC.ProcessInfo.IsCurrentUserProcess(process.Id))
                {
                    Log.Info("Skipping termination of process {0} running under other user", process.Id);
                    continue;
                }
                try
                {
                    process.Kill();
                }
                catch(Exception e)
                {
                    Log.Error("Failed to close instance of {0}: {1}", name, e);
                }
            }
        }

        // Open the requested URL in the bundled Pale Moon browser
        public static void OpenUrlWithExternalBrowser(string url)
        {
            try
            {
                // The browser is expected in a "PaleMoon" folder beside the installation folder,
                // one level up. A missing executable is only logged.
                Process.Start(Path.Combine(InstallUtils.GetInstallationPath(false), "..", "PaleMoon", "palemoon.exe"), url);
            }
            catch(Exception e)
            {
                Log.Error("Failed to open browser on '{0}'. Reason: {1}", url, e);
            }
        }

        /// <summary>
        /// Returns true as soon as any string is at least 9.0.0.9. An empty array gives false.
        /// </summary>
        public static bool CheckOpenVPNDriversVersion(string[] versions)
        {
            foreach(string v in versions)
            {
                try
                {
                    int[] version = v.Split('.').Select(value => int.Parse(value.Trim())).ToArray();
                    // Strings with fewer than four parts are skipped, so "10.0" does not count
                    // even though its major is above 9.
                    if(version.Length >= 4)
                    {
                        if((version[0] > 9) || (version[0] == 9 && (version[1] > 0 || version[2] > 0 || version[3] >= 9)))
                        {
                            return true;
                        }
                    }
                }
                catch(Exception e)
                {
                    // A part that is not a number is logged and the next string is tried.
                    Log.Error("Failed to check OpenVPN TAP network adapter version '{0}': {1}", v, e);
                }
            }
            return false;
        }
    }
}
