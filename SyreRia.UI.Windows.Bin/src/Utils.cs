/*
 * Static helpers for the tray icon and for launching the install utility. The three taskbar-icon
 * methods do nothing when AppInstance.TaskbarIcon is null. Otherwise they run their work on the
 * icon's dispatcher and log any exception instead of rethrowing it. StartInstallUtils starts
 * SyreRia.InstallUtils.exe from the assembly directory with elevation requested.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Diagnostics;
using System.Xml.Serialization;

namespace SyreRia.UI.Windows
{
    public static class Utils
    {

        public static void HideTaskbarIcon()
        {
            if (AppInstance.TaskbarIcon != null)
            {
                // Dispatcher.Invoke blocks the caller until the action has finished on the icon's
                // UI thread, so these helpers can be called from any thread.
                AppInstance.TaskbarIcon.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        // IsDisposed is checked before each balloon call, but not before setting
                        // Visibility; an exception at any step is caught and logged below.
                        if (!AppInstance.TaskbarIcon.IsDisposed) AppInstance.TaskbarIcon.CloseBalloon();
                        if (!AppInstance.TaskbarIcon.IsDisposed) AppInstance.TaskbarIcon.HideBalloonTip();
                        AppInstance.TaskbarIcon.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    catch (Exception e)
                    {
                        DRARITEC.Log.Error("Failed to hide taskbar icon. Reason: {0}", e);
                    }
                }));
            }
        }

        public static void EnableTaskbarIcon()
        {
            if (AppInstance.TaskbarIcon != null)
            {
                AppInstance.TaskbarIcon.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        // RightClick brings the context menu back on right-click.
                        // DisableTaskbarIcon sets None instead, which keeps the icon visible but
                        // opens no menu.
                        AppInstance.TaskbarIcon.MenuActivation = Hardcodet.Wpf.TaskbarNotification.PopupActivationMode.RightClick;
                    }
                    catch (Exception e)
                    {
                        DRARITEC.Log.Error("Failed to disable taskbar icon. Reason: {0}", e);
                    }
                }));
            }
        }


        public static void DisableTaskbarIcon()
        {
            if (AppInstance.TaskbarIcon != null)
            {
                AppInstance.TaskbarIcon.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        AppInstance.TaskbarIcon.MenuActivation = Hardcodet.Wpf.TaskbarNotification.PopupActivationMode.None;
                    }
                    catch (Exception e)
                    {
                        DRARITEC.Log.Error("Failed to disable taskbar icon. Reason: {0}", e);
                    }
                }));
            }
        }


        /// <summary>
        /// command is passed unchanged as the process arguments. The "runas" verb asks Windows to
        /// elevate, which may show a UAC prompt; if the user declines, Start throws Win32Exception.
        /// </summary>
        public static void StartInstallUtils(string command)
        {
            // Start SyreRia IU.
            string path = Path.Combine(global::SyreRia.Common.InstallUtils.AssemblyDirectory, "SyreRia.InstallUtils.exe");
            Process p = new Process();
            p.StartInfo = new ProcessStartInfo(path, command);
            p.StartInfo.Verb = "runas"; // run elevated
            // The method returns as soon as the process starts and does not wait for it to exit.
            p.Start();
        }
    }
}
