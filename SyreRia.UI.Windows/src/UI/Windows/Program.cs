/*
 * Starts the WPF launcher. It refuses to keep running elevated, runs from a copy of itself under
 * the user's application data folder, checks that a crypto algorithm can be created, and then
 * hands control to the installed UI assembly. Startup leaves through Environment.Exit at several
 * points, each failure with its own exit code, and each blocking failure first shows a localized
 * message box. InstallUtils supplies the elevation check, the copy and installation folders, and
 * the reflective call into the installed assembly.
 */
using SyreRia.UI.Windows.Resources;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;

namespace SyreRia.UI.Windows
{
    public partial class App : Application
    {
        /// <summary>
        /// Relaunches the launcher with /RestartedDueToElevation and ends this process. The new
        /// instance is started by a Task Scheduler task named "Torritec SyreRia", replaced on each
        /// call, instead of as a child of this process; if any step of that fails, Process.Start is
        /// used. The finally block exits with code 0 on both paths, so this method never returns to
        /// its caller.
        /// </summary>
        private static void Restart()
        {
            try
            {
                using (var task_service = new Microsoft.Win32.TaskScheduler.TaskService())
                {
                    var task_name = "Torritec SyreRia";

                    var task = task_service.FindTask(task_name, true);
                    if (task != null)
                        task_service.RootFolder.DeleteTask(task_name);

                    var task_definition = task_service.NewTask();
                    task_definition.Actions.Add(new Microsoft.Win32.TaskScheduler.ExecAction(DRARITEC.Utils.AppBase, "/RestartedDueToElevation"));

                    var task_registered = task_service.RootFolder.RegisterTaskDefinition(task_name, task_definition);
                    task_registered.Run();
                }

                return;
            }
            catch
            {
                Process.Start(new ProcessStartInfo() { FileName = DRARITEC.Utils.AppBase, Arguments = "/RestartedDueToElevation" });
            }
            finally
            {
                System.Environment.Exit(0);
            }
        }

        /// <summary>
        /// Overwrites any existing target. The file name may include a subfolder such as fr/...,
        /// and that folder must already exist in the target for File.Copy to succeed.
        /// </summary>
        private void CopyFile(string source_directory, string target_directory, string file)
        {
            File.Copy(Path.Combine(source_directory, file), Path.Combine(target_directory, file), true);
        }

        /// <summary>
        /// Exit codes are 0 after a restart or relaunch, 1 when the log cannot be initialised, 2
        /// when the copy step fails, 3 for other start failures, 4 when still elevated after a
        /// restart, 5 under a FIPS policy, and 10 to 15 for SyreRiaException codes 0 to 5.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Set before any message box is shown, so Messages returns strings for the current
            // thread's culture.
            Messages.Culture = Thread.CurrentThread.CurrentCulture;

            if (Common.InstallUtils.IsUserElevated())
            {
                // if /SkipAdminCheck is in the startup arguments we bypass the user check as this is only needed for the BootstrapGetApplicationInfo for customers
                if (!e.Args.Any(p => p == "/SkipAdminCheck"))
                {
                    // The flag shows this instance came from Restart and is still elevated, so it
                    // stops here rather than restarting again.
                    if (e.Args.Any(p => p == "/RestartedDueToElevation"))
                    {
                        DRARITEC.SysLog.Error("SyreRia cannot be run as administrator");
                        MessageBox.Show(Messages.SyreRiaCannotBeRunAsAdministrator, Messages.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                        Environment.Exit(4);
                    }
                    else
                    {
                        DRARITEC.SysLog.Information("SyreRia started as administrator, restarting it");
                        Restart();
                    }
                }
            }

            try
            {
                var target_directory = Path.Combine(Common.InstallUtils.AppDataPath, "Bin");
                var target_directory_localization = Path.Combine(target_directory, "fr");
                var source_directory = Common.InstallUtils.AssemblyDirectory;
                if (!Directory.Exists(target_directory))
                    Directory.CreateDirectory(target_directory);
                if (!Directory.Exists(target_directory_localization))
                    Directory.CreateDirectory(target_directory_localization);
                // When the running file is the copy, both paths are equal and startup goes on.
                // Otherwise the copy is refreshed, with existing files overwritten, then started
                // with the same arguments, and this instance exits.
                if (target_directory != source_directory)
                {
                    CopyFile(source_directory, target_directory, "SyreRia.UI.Windows.exe");
                    CopyFile(source_directory, target_directory, "SyreRia.UI.Windows.exe.config");
                    CopyFile(source_directory, target_directory, "DRARITEC.Utils.dll");
                    CopyFile(source_directory, target_directory, "Microsoft.Win32.TaskScheduler.dll");
                    CopyFile(source_directory, target_directory, "Nini.dll");

                    CopyFile(source_directory, target_directory, @"fr/SyreRia.UI.Windows.resources.dll");

                    // Each argument is wrapped in double quotes so arguments containing spaces
                    // reach the copy intact.
                    Process.Start(Path.Combine(target_directory, "SyreRia.UI.Windows.exe"), string.Join(" ", e.Args.Select(p => "\"" + p + "\"")));
                    Environment.Exit(0);
                }
            }
            catch
            {
                // Any failure creating folders, copying files or launching the copy ends startup
                // with exit code 2.
                DRARITEC.SysLog.Error("Failed to initialize SyreRia");
                MessageBox.Show(Messages.FailedToInitializeSyreRiaPleaseRebootComputerOrContact, Messages.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                Environment.Exit(2);
            }

            // check for proper crypto
            string message = "*";

            // The first character of message encodes the outcome: '*' for success, '!' for a FIPS
            // failure that stops startup, and anything else for an unexpected error that is only
            // logged as a warning before startup continues.
            try
            {
                // Creating RijndaelManaged throws InvalidOperationException when the Windows FIPS
                // policy is enforced, which is what this probe detects.
                var algorithm = new RijndaelManaged();

                message = string.Format("*Successfully created crypto algorithm '{0}'", algorithm.GetType().Name);
            }
            catch (InvalidOperationException ex)
            {
                // exception: {"This implementation is not part of the Windows Platform FIPS validated cryptographic algorithms."}
                if (ex.Message != null && ex.Message.Contains("FIPS"))
                    message = "!Failed to start SyreRia: FIPS policy seems to be enabled";
                else
                    message = string.Format("Unexpected error checking crypto algorithm: {0}", ex);
            }
            catch (Exception ex)
            {
                message = string.Format("Unexpected error checking crypto algorithm: {0}", ex);
            }

            if (message[0] != '*')
            {
                if (message[0] == '!')
                {
                    DRARITEC.SysLog.Error(message.Substring(1));
                    MessageBox.Show(Messages.FailedToStartSyreRiaFIPSPolicy, Messages.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                    Environment.Exit(5);
                }
                else
                {
                    DRARITEC.SysLog.Warning(message);
                }
            }

            try
            {
                // Loads <installation path>\UI\SyreRia.UI.Windows.Bin.dll and calls
                // SyreRia.UI.Windows.AppInstance.Start, passing the launcher's arguments as one
                // string array. If the installation path is null, Path.Combine throws and the last
                // catch exits with 3.
                Common.InstallUtils.ExecuteAssemblyMethod(Path.Combine(Common.InstallUtils.GetInstallationPath(), "UI", "SyreRia.UI.Windows.Bin.dll"), "SyreRia.UI.Windows.AppInstance", "Start", new object[] { e.Args });
            }
            catch (Common.SyreRiaLogInitializationException)
            {
                DRARITEC.SysLog.Error("Failed to start SyreRia (already running ?)");
                MessageBox.Show(Messages.FailedToStartSyreRiaApplicationIsProbablyAlreadyRunning, Messages.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                Environment.Exit(1);
            }
            catch (Common.SyreRiaException ex)
            {
                DRARITEC.SysLog.Error("Failed to start SyreRia, error code={0} (re-install ?)", ex.Code);
                MessageBox.Show(string.Format(Messages.FailedToStartSyreRiaPleaseReInstallOrContactSupportCode, ex.Code), Messages.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                Environment.Exit(10 + ex.Code);
            }
            catch
            {
                DRARITEC.SysLog.Error("Failed to start SyreRia (re-install ?)");
                MessageBox.Show(Messages.FailedToStartSyreRiaPleaseReInstallOrContactSupport, Messages.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                Environment.Exit(3);
            }
        }

        /// <summary>
        /// Runs on application shutdown and only logs it after the base handling.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            DRARITEC.SysLog.Information("Exiting SyreRia");
        }
    }
}
