/*
 * Maps the platform and version reported by Environment.OSVersion onto the Version enum. Any
 * platform other than Win32Windows or Win32NT, and any version number not matched below, yields
 * Unknown.
 */
using System;

namespace DRARITEC
{
    public class OperatingSystem
    {
        /// <summary>
        /// Returns the version of the running operating system
        /// </summary>
        /// <returns>Version</returns>
        public static Version GetVersion()
        {
            System.OperatingSystem env = System.Environment.OSVersion;
            // First let's check if we're still runing a Windows platform
            Version version = Version.Unknown;
            // The outer switch separates the 9x family from the NT family; each inner switch only
            // assigns a value when its case matches, so other minors or majors keep Unknown.
            switch (env.Platform)
            {
                case PlatformID.Win32Windows:
                    switch (env.Version.Minor)
                    {
                        case 0:
                            version = Version.Windows95;
                            break;
                        case 10:
                            if (env.Version.Revision.ToString() == "2222A")
                                version = Version.Windows98SE;
                            else
                                version = Version.Windows98;
                            break;
                        case 90:
                            version = Version.WindowsMillenium;
                            break;
                    }
                    break;
                case PlatformID.Win32NT:
                    switch (env.Version.Major)
                    {
                        case 3:
                            version = Version.WindowsNT3_51;
                            break;
                        case 4:
                            version = Version.WindowsNT4_00;
                            break;
                        case 5:
                            if (env.Version.Minor == 0)
                                version = Version.Windows2000;
                            else
                                version = Version.WindowsXP;
                            break;
                        // Major 6 is split by minor: 6.0 is Vista, 6.1 is Seven, and every other
                        // minor, such as 6.2 or 6.3, maps to Windows8; majors above 6 stay
                        // Unknown.
                        case 6:
                            if (env.Version.Minor == 0)
                                version = Version.WindowsVista;
                            else if (env.Version.Minor == 1)
                                version = Version.WindowsSeven;
                            else
                                version = Version.Windows8;
                            break;
                    }
                    break;
            }
            return version;
        }

        #region Nested type: Version
        /// <summary>
        /// Declared in release order; GetVersion returns Unknown when nothing matches.
        /// </summary>
        public enum Version
        {
            Unknown,
            Windows95,
            Windows98,
            Windows98SE,
            WindowsMillenium,
            WindowsNT3_51,
            WindowsNT4_00,
            Windows2000,
            WindowsXP,
            WindowsVista,
            WindowsSeven,
            Windows8
        } ;

        #endregion
    };
}
