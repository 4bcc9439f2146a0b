/*
 * Checks a web server for a newer SyreRia installer, downloads it and launches it. CheckForUpdate
 * reads a version file from the server and allows an update only when the remote version is newer
 * and in the same major.minor release as the platform services version. Download saves the
 * installer to the path given by GetDownloadPath, and InstallUpdate later starts that same file. A
 * caller is expected to check, download and then install, in that order.
 */
using System;
using System.IO;
using System.Web;
using System.Net;
using System.Diagnostics;
using DRARITEC;

namespace SyreRia.Common
{
    public class Update
    {
        /// <summary>
        /// Download writes to this fixed temp-folder path and InstallUpdate reads from it, so each
        /// download replaces the previous one.
        /// </summary>
        public static string GetDownloadPath()
        {
            return Path.Combine(Path.GetTempPath(), "SyreRia_Setup.exe");
        }

        public static bool InstallUpdate()
        {
            try
            {
                // Returns as soon as the installer process has started; it does not wait for the
                // installation to finish. The "/S" argument is passed to the installer unchanged.
                Process.Start(GetDownloadPath(), "/S");
                return true;
            }
            catch(Exception e)
            {
                Log.Error("Error installing update: {0}", e);
                return false;
            }
        }
        
        /// <summary>
        /// Returns three states: true when an update may be installed automatically, false when
        /// there is none or it must be skipped, and null when the version check itself failed.
        /// </summary>
        public static bool? CheckForUpdate(string remote_server, string remote_path, bool log_errors, string assembly_path, string lorletia_services_version)
        {
            try
            {
                using(AdvancedWebClient client = new AdvancedWebClient())
                {
                    client.TimeOut = Constants.WebClientTimeOut;
                    string version_url = NetworkUtils.GetWebServerUrl(string.Format("http://{0}/SyreRia/{1}{2}SyreRia_Setup.version", remote_server, remote_path, string.IsNullOrEmpty(remote_path) ? string.Empty : "/"));
                    Log.Debug("Downloading version info from '{0}'", version_url);
                    // Surrounding spaces and line breaks are removed so that a trailing newline in
                    // the version file does not affect the comparison.
                    string remote_version = client.DownloadString(version_url).Trim(' ', '\r', '\n');
                    // A positive comparison means the server holds a version newer than the local
                    // assembly; zero or negative falls through to false.
                    if(InstallUtils.CompareAssemblyVersion(assembly_path, remote_version) > 0)
                    {
                        string log = string.Format("A new version ({0}) of the SyreRia is available on the server '{1}' (path='{2}')", remote_version, remote_server, remote_path);
                        try
                        {
                            // New platform releases are requested to be manually installed
                            bool install_new_release = true;
                            int[] lorletia_version = InstallUtils.ParseVersionString(lorletia_services_version, 2);
                            int[] syreria_version = InstallUtils.ParseVersionString(remote_version, 2);
                            if(lorletia_version[0] == syreria_version[0] && lorletia_version[1] == syreria_version[1])
                            {
                                install_new_release = false; // Same platform release: auto update allowed
                            }

                            if(install_new_release)
                            {
                                Log.Info("{0} but skipping it as it is a new release", log);
                                return false;
                            }

                            Log.Info("{0}", log);
                            return true;
                        }
                        catch(Exception ex)
                        {
                            Log.Warning("{0} but an error occured while checking if it is a new release: {1}", log, ex);
                            return false;
                        }
                    }
                    return false;
                }
            }
            catch(WebException ex)
            {
                if(log_errors)
                {
                    Log.Error("Error checking SyreRia version from server '{0}' (path='{1}'): {2}", remote_server, remote_path, ex.Message);
                }
                return null;
            }
            catch(Exception e)
            {
                if(log_errors)
                {
                    Log.Error("Error checking SyreRia version from server '{0}' (path='{1}'): {2}", remote_server, remote_path, e);
                }
                return null;
            }
        }

        public static bool Download(string remote_server, string remote_path)
        {
            // The installer URL is built the same way as the version URL, so both files must sit
            // in the same server folder.
            string remote_installer_path = NetworkUtils.GetWebServerUrl(string.Format("http://{0}/SyreRia/{1}{2}SyreRia_Setup.exe", remote_server, remote_path, string.IsNullOrEmpty(remote_path) ? string.Empty : "/"));
            Log.Debug("Downloading setup from '{0}'", remote_installer_path);
            string local_installer_path = GetDownloadPath();
            try
            {
                using(AdvancedWebClient client = new AdvancedWebClient())
                {
                    client.TimeOut = Constants.DownloadTimeOut;
                    client.DownloadFile(remote_installer_path, local_installer_path);
                }
            }
            catch(Exception e)
            {
                Log.Error("Error downloading setup from '{0}': {1}", remote_installer_path, e);
                // Removes a partly written installer so that InstallUpdate cannot later start an
                // incomplete file.
                if(File.Exists(local_installer_path))
                {
                    // A failed delete is ignored so the method still reports the download failure
                    // by returning false.
                    try { File.Delete(local_installer_path); } catch {}
                }
                return false;
            }
            return true;
        }
    }
}
