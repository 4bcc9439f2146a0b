/*
 * Provides installation helpers: the path of the reboot marker file that the service reads at
 * startup, and cleanup of older version folders and setup logs stored beside the installation.
 */
using System;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;

using DRARITEC;
using SyreRia.Common;

namespace SyreRia.Service.Common
{
    public class Utils
    {
        public static string RebootRequiredFilePath()
        {
            // Places the marker one directory above the path returned by
            // GetInstallationPath(true).
            return Path.Combine(InstallUtils.GetInstallationPath(true), "..", ".reboot_required");
        }

        public static void CleanPreviousVersions()
        {
            var current_info = InstallUtils.GetVersionInfo();

            try
            {
                foreach (var dir in Directory.GetDirectories(Path.GetDirectoryName(InstallUtils.GetInstallationPath(false))))
                {
                    var parts = Path.GetFileName(dir).Split('.');
                    if (parts.Length == 4)
                    {
                        if (int.TryParse(parts[0], out int major) && (int.TryParse(parts[1], out int minor)) && (int.TryParse(parts[2], out int build)) && (int.TryParse(parts[3], out int revision))) 
                        {
                            if (major < current_info.FileMajorPart ||
                                (major == current_info.FileMajorPart && minor < current_info.FileMinorPart))
                            {
                                try
                                {
                                    Directory.Delete(dir, true);
                                    Log.Info("Cleaned old directory '{0}'", dir);
                                }
                                catch (Exception e)
                                {
                                    Log.Warning("Failed to delete old directory '{0}': {1}", dir, e);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to clean up previous SyreRia directories: {0}", e);
            }

            try
            {
                foreach (var log in Directory.GetFiles(Path.GetDirectoryName(InstallUtils.GetInstallationPath(false)), "SyreRia.Setup-*.log"))
                {
                    // Skips the 14-character "SyreRia.Setup-" prefix, so
                    // "SyreRia.Setup-3.1.0.5.log" splits into five parts ending with "log", and
                    // the first four are parsed as the version.
                    var parts = Path.GetFileName(log).Substring(14).Split('.');
                    if (parts.Length == 5)
                    {
                        if (int.TryParse(parts[0], out int major) && (int.TryParse(parts[1], out int minor)) && (int.TryParse(parts[2], out int build)) && (int.TryParse(parts[3], out int revision)))
                        {
                            if (major < current_info.FileMajorPart ||
                                (major == current_info.FileMajorPart && minor < current_info.FileMinorPart))
                            {
                                try
                                {
                                    File.Delete(log);
                                    Log.Info("Cleaned old setup log file '{0}'", log);
                                }
                                catch (Exception e)
                                {
                                    Log.Warning("Failed to delete old setup log file '{0}': {1}", log, e);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to clean up previous SyreRia setup log files: {0}", e);
            }
        }
    }
}
