/*
 * Locates the installed product, reads and compares file versions, checks whether the user is
 * elevated, and calls a method in another assembly by reflection. Folder paths and the
 * installation path and version are cached in static fields, filled on first read from special
 * folders or the uninstall registry key. Version strings go through ParseVersionString into
 * CompareVersion, which the assembly comparison methods feed with four-part strings built from
 * FileVersionInfo. ExecuteAssemblyMethod turns each loading or invocation failure, and each
 * nonzero result of the invoked method, into an exception, most of them a SyreRiaException
 * carrying a numeric code.
 */
using DRARITEC;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;

namespace SyreRia.Common
{
    public class InstallUtils
    {
        private static string app_data_common_path;
        public static string AppDataCommonPath
        {
            get
            {
                // Computed once and cached; only an empty value triggers recomputation. The result
                // is <common application data>\Torritec\SyreRia.
                if (string.IsNullOrEmpty(app_data_common_path))
                    app_data_common_path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritec"), "SyreRia");
                return app_data_common_path;
            }
        }

        private static string app_data_path;
        public static string AppDataPath
        {
            get
            {
                // This is the per-user roaming counterpart, <application data>\Torritec\SyreRia.
                // Program copies the launcher into its Bin subfolder.
                if (string.IsNullOrEmpty(app_data_path))
                    app_data_path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torritec"), "SyreRia");
                return app_data_path;
            }
        }

        /// <summary>
        /// Uses the calling assembly, so the result is the folder of whichever assembly's code
        /// reads this property, which need not be the one holding InstallUtils. The value is not
        /// cached.
        /// </summary>
        public static string AssemblyDirectory => Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);

        private static string installation_path;
        /// <summary>
        /// Resolves the install folder once and caches it, and force_update forces a fresh read.
        /// The uninstall registry entry is tried first. Without it, the highest version-named
        /// subfolder under &lt;Program Files (x86)&gt;\Torritec\SyreRia is taken. When both fail,
        /// the result is null or empty, and the next call tries again.
        /// </summary>
        public static string GetInstallationPath(bool force_update = false)
        {
            if (force_update || string.IsNullOrEmpty(installation_path))
            {
                // Registry.GetValue returns the given null default when the key or value is
                // absent, which sends control to the folder guess below.
                installation_path = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Torritec SyreRia", "UninstallString", null);

                if (string.IsNullOrEmpty(installation_path))
                {
                    DRARITEC.Log.Error("Failed to retrieve installation path from registry");

                    // Syreria versions numbering might be: 1.8.242 (build 13472), 1.8.24277
                    try
                    {
                        string possible_installation_path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Torritec"), "SyreRia");

                        // Subfolders are tried in descending order of version. The first whose name
                        // has exactly four dot-separated parts is taken, e.g. "1.8.242.13472".
                        foreach (var directory in Directory.GetDirectories(possible_installation_path).OrderByDescending(p => Version.TryParse(Path.GetFileName(p), out Version v) ? v : new Version()).ToArray())
                        {
                            var file_name = Path.GetFileName(directory);
                            var fields = file_name.Split('.');

                            if (fields.Length == 4)
                            {
                                foreach (var field in fields)
                                    int.TryParse(field, out int n);

                                installation_path = directory;
                                break;
                            }
                        }

                        // Reached with an empty path when no subfolder has a four-part name; a
                        // missing base folder instead makes GetDirectories throw, which the catch
                        // below logs.
                        if (string.IsNullOrEmpty(installation_path))
                        {
                            DRARITEC.Log.Error("Failed to guess installation path from folder content");
                        }
                        else
                        {
                            DRARITEC.Log.Info("Guessed installation path from folder content: {0}", installation_path);
                        }
                    }
                    catch (Exception ex)
                    {
                        DRARITEC.Log.Error("Failed to guess installation path from folder content: {0}", ex);
                    }
                }
                else
                {
                    installation_path = Path.GetDirectoryName(installation_path);
                }
            }

            return installation_path;
        }

        private static string installation_version;
        /// <summary>
        /// Joins the uninstall entry's DisplayVersion and Revision with a dot, e.g. "1.8.242" and
        /// "13472" give "1.8.242.13472". The result is stored only when both values are non-null.
        /// Otherwise null is returned and the registry is read again on the next access.
        /// </summary>
        public static string InstallationVersion
        {
            get
            {
                if (string.IsNullOrEmpty(installation_version))
                {
                    var major_minor_version = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Torritec SyreRia", "DisplayVersion", null);
                    if (string.IsNullOrEmpty(major_minor_version))
                        DRARITEC.Log.Error("Failed to retrieve installation version from registry");

                    var build_version = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Torritec SyreRia", "Revision", null);
                    if (string.IsNullOrEmpty(build_version))
                        DRARITEC.Log.Error("Failed to retrieve installation revision from registry");

                    if (major_minor_version != null && build_version != null)
                        installation_version = string.Format("{0}.{1}", major_minor_version, build_version);
                }
                return installation_version;
            }
        }

        public static FileVersionInfo GetVersionInfo(string assembly_path)
        {
            return FileVersionInfo.GetVersionInfo(assembly_path);
        }

        /// <summary>
        /// Reports the file version of the assembly containing InstallUtils, which can differ from
        /// the calling assembly that AssemblyDirectory uses.
        /// </summary>
        public static FileVersionInfo GetVersionInfo()
        {
            return GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Formats three parts of that file version plus an optional build suffix, e.g.
        /// 1.8.242.13472 becomes "1.8.242 (build 13472)", or "1.8.242" when include_build_version
        /// is false.
        /// </summary>
        public static string GetDisplayVersionString(bool include_build_version = true)
        {
            var fvi = GetVersionInfo();

            var version = string.Format("{0}.{1}.{2}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart);
            if (include_build_version)
                version += string.Format(" (build {0})", fvi.FilePrivatePart);

            return version;
        }

        public static string GetFullVersionString(FileVersionInfo fvi)
        {
            return string.Format("{0}.{1}.{2}.{3}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
        }

        /// <summary>
        /// Cuts at the first '(' and keeps what precedes it, so "1.8.242 (build 13472)" gives
        /// "1.8.242 " with its trailing space; strings without '(' come back unchanged.
        /// </summary>
        public static string RemoveBuildFromVersionString(string version_string)
        {
            int index = version_string.IndexOf('(');
            if (index == -1)
                return version_string;
            return version_string.Substring(0, index);
        }

        /// <summary>
        /// Returns the first length dot-separated fields as integers and ignores any extra fields,
        /// so "1.8.242.13472.7" with length 4 gives [1, 8, 242, 13472]. Fewer fields than length,
        /// or a non-integer among the first length, throw ExceptionFmt.
        /// </summary>
        public static int[] ParseVersionString(string version, int length)
        {
            var fields = version.Split('.');
            if (fields.Length < length)
            {
                // Builds the expected pattern for the error message, e.g. length 3 yields
                // "{0}.{1}.{2}"; the doubled braces in the format emit literal braces.
                var s = new List<string>();
                for (int i = 0; i < length; ++i)
                    s.Add(string.Format("{{{0}}}", i));
                throw new ExceptionFmt("{0} is an incorrect version string (must be {1})", version, string.Join(".", s.ToArray()));
            }

            var r = new int[length];
            for (int i = 0; i < length; ++i)
            {
                if (!int.TryParse(fields[i], out r[i]))
                    throw new ExceptionFmt("Failed to parse {0} as integer in version string {1}", fields[i], version);
            }

            return r;
        }

        /// <summary>
        /// IMPORTANT: Before using try to use CompareAssembliesVersion that compares versions with build numbers !
        /// Compare 2 version strings (major, minor, revision and then build)
        /// </summary>
        /// <returns>1 if version2 > verson1, 0 if version1 == version2, -1 if version1 > version2</returns>
        public static int CompareVersion(string version1, string version2)
        {
            var v1 = ParseVersionString(version1, 4);
            var v2 = ParseVersionString(version2, 4);

            if (v2[0] > v1[0])
                return 1;
            else if (v2[0] == v1[0])
            {
                if (v2[1] > v1[1])
                    return 1;
                else if (v2[1] == v1[1])
                {
                    if (v2[2] > v1[2])
                        return 1;
                    else if (v2[2] == v1[2])
                    {
                        if (v2[3] > v1[3])
                            return 1;
                        else if (v2[3] == v1[3])
                            return 0;
                        else
                            return -1;
                    }
                    else
                        return -1;
                }
                else
                    return -1;
            }
            else
                return -1;
        }

        /// <summary>
        /// Compares the file version found at assembly_path with version. A missing file returns 1,
        /// the same answer as version being newer, and a null FileVersionInfo returns -1.
        /// </summary>
        public static int CompareAssemblyVersion(string assembly_path, string version)
        {
            if (File.Exists(assembly_path))
            {
                FileVersionInfo fvi = GetVersionInfo(assembly_path);
                if (fvi != null)
                {
                    return CompareVersion(string.Format("{0}.{1}.{2}.{3}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart), version);
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Compares the two files' full four-part versions through CompareVersion, so 1 means the
        /// second file is newer. If either file is missing the result is 1, and if either version
        /// info is null it is -1, so these cases look the same as real comparison results.
        /// </summary>
        public static int CompareAssembliesVersion(string assembly_path_1, string assembly_path_2)
        {
            if (File.Exists(assembly_path_1) && File.Exists(assembly_path_2))
            {
                FileVersionInfo fvi1 = GetVersionInfo(assembly_path_1);
                FileVersionInfo fvi2 = GetVersionInfo(assembly_path_2);
                if (fvi1 != null && fvi2 != null)
                    return CompareVersion(GetFullVersionString(fvi1), GetFullVersionString(fvi2));
                else
                    return -1;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Checks the assembly holding InstallUtils against version; 1 means version is newer.
        /// </summary>
        public static int CompareCurrentAssemblyVersion(string version)
        {
            return CompareAssemblyVersion(Assembly.GetExecutingAssembly().Location, version);
        }

        /// <summary>
        /// Any failure to get the identity or to check the role is logged and treated as not an
        /// administrator.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception e)
            {
                DRARITEC.Log.Error("Failed to check if user is administrator: {0}", e);
                return false;
            }
        }

        public static bool IsUserElevated()
        {
            // UAC is only consulted when the system is newer than Windows XP and the user is in
            // the Administrators role. Otherwise the user is never treated as elevated.
            if (DRARITEC.OperatingSystem.GetVersion() > DRARITEC.OperatingSystem.Version.WindowsXP && IsUserAdministrator())
            {
                bool UACEnabled = false;
                try
                {
                    var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
                    // A missing EnableLUA value reads as 0, which counts as disabled. A missing
                    // key makes OpenSubKey return null and the next call throw, which the catch
                    // turns into enabled, as does a value that is not an int.
                    UACEnabled = (int)key.GetValue("EnableLUA", 0) != 0;
                }
                catch (Exception e)
                {
                    DRARITEC.Log.Error("Failed to check UAC configuration, assuming it is enabled. Reason: {0}", e);
                    UACEnabled = true;
                }
                return UACEnabled;
            }
            else
                return false;
        }

        /// <summary>
        /// Each failure maps to a SyreRiaException code: 0 file missing, 1 load failed, 2 type
        /// lookup threw, 3 type not found, 4 invocation failed.
        /// </summary>
        public static void ExecuteAssemblyMethod(string assembly_path, string assembly_type, string method_name, object[] method_args)
        {
            if (!File.Exists(assembly_path))
                throw new SyreRiaException(0);

            Assembly assembly;
            try
            {
                assembly = Assembly.LoadFrom(assembly_path);
            }
            catch
            {
                throw new SyreRiaException(1);
            }

            Type type;
            try
            {
                type = assembly.GetType(assembly_type);
            }
            catch
            {
                throw new SyreRiaException(2);
            }

            if (type == null)
                throw new SyreRiaException(3);

            int return_code;
            try
            {
                // The invoked method's result is cast to int, so a non-int or null result lands in
                // this catch as code 4, just like a missing method or an exception thrown inside
                // it.
                return_code = (int)type.InvokeMember(method_name, BindingFlags.InvokeMethod, Type.DefaultBinder, string.Empty, method_args);
            }
            catch
            {
                throw new SyreRiaException(4);
            }

            // Maps the invoked method's result: 0 returns normally, 1 becomes
            // SyreRiaLogInitializationException, 2 becomes code 5, and any other value becomes a
            // plain Exception.
            switch (return_code)
            {
                case 0: // ok
                    return;

                case 1: // log initialization error
                    throw new SyreRiaLogInitializationException();

                case 2: // crypto error
                    throw new SyreRiaException(5);

                default:
                    throw new Exception("Unexpected error starting SyreRia");
            }
        }

        /// <summary>
        /// Copies the files of sourceDirName into destDirName, creating it if needed, and with
        /// copySubDirs recurses into each subfolder. Existing target files are not overwritten:
        /// CopyTo with false throws IOException at the first clash, and files copied before it stay
        /// in place.
        /// </summary>
        public static void CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo source_directory_info = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = source_directory_info.GetDirectories();

            if (!source_directory_info.Exists)
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);

            if (!Directory.Exists(destDirName))
                Directory.CreateDirectory(destDirName);

            FileInfo[] files = source_directory_info.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, false);
            }

            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    CopyDirectory(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
    }

    public class SyreRiaLogInitializationException : Exception
    {
    }

    /// <summary>
    /// ExecuteAssemblyMethod sets codes 0 to 5, and App.OnStartup exits with 10 plus the code.
    /// </summary>
    public class SyreRiaException : Exception
    {
        public int Code { get; private set; }

        public SyreRiaException(int code)
        {
            Code = code;
        }
    }
}
