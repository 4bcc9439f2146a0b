/*
 * Runs one installer maintenance command, chosen by the first command-line argument: it installs,
 * removes, starts, stops or repairs the Windows service, registers or removes a TAPI provider,
 * closes the UI, or decrypts a string. Main opens the log before dispatching and closes it in a
 * finally block, so every helper writes into the same file through Utils.AddToLog. Each service
 * helper catches and logs its own exceptions, so composite commands such as /RepairService still
 * run every step when an earlier one fails. The TAPI commands share state through an id file in
 * the installation path: install writes the provider id and uninstall reads it back.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using DRARITEC.WinService;
using SyreRia.UI.Utils;

namespace SyreRia.InstallUtils
{
    internal class Program
    {
        // Import TAPI provider management
        [DllImport("tapi32.dll")]
        private static extern int lineAddProvider(string filename, IntPtr hwnd, ref uint permanent_provider_id);
        /// <summary>
        /// lineAddProvider returns 0 on success and fills permanent_provider_id. lineRemoveProvider
        /// accepts only that id, which is why /InstallTAPI saves it to a file.
        /// </summary>
        [DllImport("tapi32.dll")]
        private static extern int lineRemoveProvider(uint permanent_provider_id, IntPtr hwnd);

        /// <summary>
        /// Does nothing if the service already exists. Otherwise it tries four candidate locations
        /// for the service executable, in order, and installs from the first one that exists. An
        /// empty service_path marks a failed location, so each later block runs only when all
        /// earlier ones failed. If no location exists, only the per-location log lines are written.
        /// </summary>
        private static void InstallService()
        {
            try
            {
                if (!draritecWinServiceTools.IsServiceExist("SyreRia Service"))
                {
                    // Look next to the current executable
                    string service_path = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName)), "Service", "SyreRia.Service.exe");
                    if (!File.Exists(service_path))
                    {
                        Utils.AddToLog("Cannot find service executable '{0}' (using current executable path)", service_path);
                        // Resetting to empty is what lets the next fallback block run.
                        service_path = string.Empty;
                    }

                    // Look in installation path
                    if (string.IsNullOrEmpty(service_path))
                    {
                        // An empty result means no installation path was found, so the path stays
                        // empty and the Program Files fallbacks below run.
                        service_path = SyreRia.Common.InstallUtils.GetInstallationPath(true);
                        if (string.IsNullOrEmpty(service_path))
                        {
                            Utils.AddToLog("Cannot find service executable '{0}' (using installation path, no registry entry)", service_path);
                        }
                        else
                        {
                            // The Service folder sits beside the installation folder, not inside
                            // it. This is the same layout RepairServiceFiles uses.
                            service_path = Path.Combine(Path.GetDirectoryName(service_path), "Service", "SyreRia.Service.exe");
                            if (!File.Exists(service_path))
                            {
                                Utils.AddToLog("Cannot find service executable '{0}' (using installation path)", service_path);
                                service_path = string.Empty;
                            }
                        }
                    }

                    // Look in program files
                    if (string.IsNullOrEmpty(service_path))
                    {
                        // ProgramFiles resolves according to the bitness of the running process,
                        // so the next block also checks ProgramFilesX86 explicitly.
                        service_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Torritec", "SyreRia", "Service", "SyreRia.Service.exe");
                        if (!File.Exists(service_path))
                        {
                            Utils.AddToLog("Cannot find service executable '{0}' (using hard-coded program files path)", service_path);
                            service_path = string.Empty;
                        }
                    }

                    // Look in x86 program files
                    if (string.IsNullOrEmpty(service_path))
                    {
                        service_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Torritec", "SyreRia", "Service", "SyreRia.Service.exe");
                        if (!File.Exists(service_path))
                        {
                            Utils.AddToLog("Cannot find service executable '{0}' (using hard-coded x86 program files path)", service_path);
                            service_path = string.Empty;
                        }
                    }

                    if (!string.IsNullOrEmpty(service_path))
                    {
                        Utils.AddToLog("Installing service with executable path '{0}'", service_path);
                        // Registers the service under the name SyreRia.Service with display name
                        // SyreRia Service and automatic start. The existence checks elsewhere pass
                        // the display name, while install, failure actions and uninstall pass the
                        // dotted name.
                        draritecWinServiceTools.InstallServiceEx(service_path, "SyreRia.Service", "SyreRia Service", new string[0], false, draritecWinServiceTools.StartType.Automatic);
                        // Sets restart as the failure action. The numeric arguments evaluate to
                        // 60000 and 86400.
                        draritecWinServiceTools.SetServiceFailureActions("SyreRia.Service", draritecWinServiceTools.ServiceActionType.Restart, 60 * 1000, 24 * 60 * 60);

                        // Delayed start and the user start/stop rights are optional. A false
                        // result is only logged, and the installation itself is not undone.
                        if (!draritecWinServiceTools.SetServiceAutomaticDelayedStartup("SyreRia.Service", true))
                        {
                            Utils.AddToLog("Failed to enable delayed automatic start of the service");
                        }

                        if (!draritecWinServiceTools.AllowUsersToStartStopService("SyreRia Service"))
                        {
                            Utils.AddToLog("Failed to enable start/stop right for users");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.AddToLog("Failed to install service: {0}", ex);
            }
        }

        /// <summary>
        /// Removes the service registration if it is present. Both callers stop the service first
        /// (see /UninstallService and /RepairService).
        /// </summary>
        private static void UninstallService()
        {
            try
            {
                if (draritecWinServiceTools.IsServiceExist("SyreRia Service"))
                {
                    if (!draritecWinServiceTools.UnInstallServiceEx("SyreRia.Service"))
                    {
                        Utils.AddToLog("Failed to uninstall service");
                    }
                }
                else
                {
                    Utils.AddToLog("Service doesn't exit");
                }
            }
            catch (Exception ex)
            {
                Utils.AddToLog("Failed to uninstall service: {0}", ex);
            }
        }

        /// <summary>
        /// Starts the service only when it exists. Unlike StopService, it does not log when the
        /// service is absent.
        /// </summary>
        private static void StartService()
        {
            try
            {
                if (draritecWinServiceTools.IsServiceExist("SyreRia Service"))
                {
                    draritecWinServiceTools.StartService("SyreRia Service");
                }
            }
            catch (Exception ex)
            {
                Utils.AddToLog("Failed to start service: {0}", ex);
            }
        }

        /// <summary>
        /// Requests a normal stop, then in a separate try kills any process still named
        /// SyreRia.Service. Leftover processes are therefore handled even when the stop request
        /// threw or the service is not registered.
        /// </summary>
        private static void StopService()
        {
            try
            {
                if (draritecWinServiceTools.IsServiceExist("SyreRia Service"))
                {
                    draritecWinServiceTools.StopService("SyreRia Service");
                }
                else
                {
                    Utils.AddToLog("Service doesn't exit");
                }
            }
            catch (Exception ex)
            {
                Utils.AddToLog("Failed to stop service: {0}", ex);
            }

            // Force close remaining service processes
            try
            {
                Process[] running_processes = Process.GetProcessesByName("SyreRia.Service");
                // Kills one process at a time and re-reads the process list once that process has
                // exited, so the loop ends only when none remain. A failed Kill is ignored because
                // WaitForExit decides the outcome. If a process is still alive after 60 seconds,
                // the throw ends the loop and is logged below.
                while (running_processes.Length != 0)
                {
                    try
                    {
                        running_processes[0].Kill();
                    }
                    catch
                    { }

                    if (running_processes[0].WaitForExit(60 * 1000))
                    {
                        running_processes = Process.GetProcessesByName("SyreRia.Service");
                    }
                    else
                    {
                        throw new Exception(string.Format("Cannot close {0} service.", "SyreRia Service"));
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.AddToLog("Failed to force close service: {0}", ex);
            }
        }

        /// <summary>
        /// When CompareAssemblyVersion returns a positive value, replaces the contents of the
        /// Service folder (beside the installation folder) with a copy of the installation's
        /// Service.Loader folder. The service executable is deleted here, so this must run while
        /// the service is stopped and unregistered.
        /// </summary>
        private static void RepairServiceFiles()
        {
            try
            {
                string install_path = SyreRia.Common.InstallUtils.GetInstallationPath(true);
                // The last segment of the installation path is the value the service executable's
                // version is compared against.
                string install_name = Path.GetFileName(install_path);
                string parent_path = Path.GetDirectoryName(install_path);
                string service_path = Path.Combine(parent_path, "Service");

                if (SyreRia.Common.InstallUtils.CompareAssemblyVersion(Path.Combine(service_path, string.Format("{0}.exe", "SyreRia.Service")), install_name) > 0)
                {
                    Utils.AddToLog("Service loader has not the correct version, re-installing it");

                    // Clean service folder
                    foreach (string file in Directory.GetFiles(service_path))
                    {
                        File.Delete(file);
                    }
                    foreach (string dir in Directory.GetDirectories(service_path))
                    {
                        Directory.Delete(dir, true);
                    }

                    // Copy service loader files
                    string loader_path = Path.Combine(install_path, "Service.Loader");
                    // Recreates the directory tree first so every File.Copy below has an existing
                    // target folder. Each path is mapped by replacing the loader_path prefix with
                    // service_path. File.Copy is called without overwrite, which works because the
                    // folder was emptied above.
                    foreach (string dir in Directory.GetDirectories(loader_path, "*", SearchOption.AllDirectories))
                    {
                        Directory.CreateDirectory(dir.Replace(loader_path, service_path));
                    }
                    foreach (string file in Directory.GetFiles(loader_path, "*.*", SearchOption.AllDirectories))
                    {
                        File.Copy(file, file.Replace(loader_path, service_path));
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.AddToLog("Failed to repair service files: {0}", ex);
            }
        }

        /// <summary>
        /// Only the first argument selects the command, and each branch returns. A second argument
        /// is read only by /RecoverPassword. With no arguments, the usage text is logged.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                // Must run before any AddToLog so messages reach the file. The finally block
                // closes the log even when an exception escapes.
                Utils.InitializeLog("SyreRia.Install.Utils.log");

                if (args.Length != 0)
                {
                    if (args[0] == "/StartService")
                    {
                        Utils.AddToLog("Starting service...");
                        StartService();
                        return;
                    }

                    if (args[0] == "/StopService")
                    {
                        Utils.AddToLog("Stopping service...");
                        try
                        {
                            if (draritecWinServiceTools.IsServiceExist("SyreRia Service"))
                            {
                                // Unlike StopService(), this passes 120 to the stop call. It also
                                // skips the force-kill loop entirely when the service is not
                                // registered. Any failure is logged and the command ends.
                                draritecWinServiceTools.StopService("SyreRia Service", 120);

                                Process[] running_processes = Process.GetProcessesByName("SyreRia.Service");
                                while (running_processes.Length != 0)
                                {
                                    try
                                    {
                                        running_processes[0].Kill();
                                    }
                                    catch
                                    { }

                                    if (running_processes[0].WaitForExit(60 * 1000))
                                    {
                                        running_processes = Process.GetProcessesByName("SyreRia.Service");
                                    }
                                    else
                                    {
                                        throw new Exception("Cannot stop service.");
                                    }
                                }
                            }
                            return;
                        }
                        catch (Exception ex)
                        {
                            Utils.AddToLog("Failed to stop service: {0}", ex);
                            return;
                        }
                    }

                    if (args[0] == "/InstallService")
                    {
                        Utils.AddToLog("Installing service...");
                        InstallService();
                        return;
                    }

                    if (args[0] == "/UninstallService")
                    {
                        Utils.AddToLog("Uninstalling service...");
                        // Stopping first means uninstall works on a stopped service with no
                        // leftover processes.
                        StopService();
                        UninstallService();
                        return;
                    }

                    if (args[0] == "/RepairService")
                    {
                        Utils.AddToLog("Repairing service...");
                        // The order matters. Stopping and uninstalling release the service
                        // executable so RepairServiceFiles can delete and replace it. The service
                        // is then registered again and started from the new files.
                        StopService();
                        UninstallService();
                        RepairServiceFiles();
                        InstallService();
                        StartService();
                        return;
                    }

                    if (args[0] == "/InstallTAPI")
                    {
                        Utils.AddToLog("Installing TAPI driver...");
                        // The provider file is expected in the system folder. If it is absent,
                        // that is logged and nothing is registered.
                        string tsp_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "TalsavikTSP.tsp");
                        if (File.Exists(tsp_path))
                        {
                            uint provider_id = 0;
                            int result = lineAddProvider(tsp_path, IntPtr.Zero, ref provider_id);
                            if (result == 0)
                            {
                                Utils.AddToLog("Succesfully installed TAPI driver with permanent driver id {0}", provider_id);
                                // Saved so /UninstallTAPI can pass the same permanent id to
                                // lineRemoveProvider. Without this file, uninstall only reports it
                                // as not found.
                                File.WriteAllText(Path.Combine(SyreRia.Common.InstallUtils.GetInstallationPath(true), "TalsavikTSP.id"), provider_id.ToString());
                                return;
                            }
                            Utils.AddToLog("Error installing TAPI driver: win32 error {0}", result);
                            return;
                        }
                        Utils.AddToLog("File '{0}' not found", tsp_path);
                        return;
                    }

                    if (args[0] == "/UninstallTAPI")
                    {
                        Utils.AddToLog("Uninstalling TAPI driver...");
                        string id_path = Path.Combine(SyreRia.Common.InstallUtils.GetInstallationPath(true), "TalsavikTSP.id");
                        if (File.Exists(id_path))
                        {
                            uint provider_id = 0;
                            // File content that is not numeric or is out of range fails TryParse.
                            // That case is logged and lineRemoveProvider is not called.
                            if (uint.TryParse(File.ReadAllText(id_path), out provider_id))
                            {
                                int result = lineRemoveProvider(provider_id, IntPtr.Zero);
                                if (result == 0)
                                {
                                    Utils.AddToLog("Succesfully uninstalled TAPI driver");
                                    return;
                                }
                                Utils.AddToLog("Error uninstalling TAPI driver: win32 error {0}", result);
                                return;
                            }
                            Utils.AddToLog("Error uninstalling TAPI driver: invalid id in file '{0}", id_path);
                            return;
                        }
                        Utils.AddToLog("File '{0}' not found", id_path);
                        return;
                    }

                    if (args[0] == "/StopUI")
                    {
                        Utils.StopUI(true);
                        return;
                    }

                    // Without a second argument this branch is skipped, and the argument is
                    // reported as unsupported.
                    if (args[0] == "/RecoverPassword" && args.Length > 1)
                    {
                        Console.WriteLine("Password is: {0}", SyreRia.Common.CryptoUtils.DecryptString(args[1]));
                        return;
                    }

                    Utils.AddToLog("Unsupported command line argument: {0}", args[0]);
                    return;
                }

                // Usage
                Utils.AddToLog("Invalid syntax: SyreRia.InstallUtils.exe <command>");
                Utils.AddToLog("  <command>:");
                Utils.AddToLog("    /StartService");
                Utils.AddToLog("    /StopService");
                Utils.AddToLog("    /InstallService");
                Utils.AddToLog("    /UninstallService");
                Utils.AddToLog("    /RepairService");
                Utils.AddToLog("    /InstallTAPI");
                Utils.AddToLog("    /UninstallTAPI");
                Utils.AddToLog("    /StopUI");
            }
            finally
            {
                Utils.FinalizeLog();
            }
        }
    }
}
