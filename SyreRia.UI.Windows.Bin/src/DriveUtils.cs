/*
 * Lists the disk resources Windows reports as connected through the mpr.dll networking API and
 * turns them into DriveDescription records. It also works out which drive letters, from a given
 * start letter up to 'Z', can be offered. GetDrives calls WNetResources, which opens an
 * enumeration, reads it out in 16K batches and then closes it. For each entry with a remote path,
 * GetDrives asks WNetGetUser for the connecting account. The letter helpers stand apart:
 * GetDriveLetters only walks the alphabet range, while GetAvailableDriveLetters also drops letters
 * that DriveInfo reports as in use.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace SyreRia.UI.Windows
{
    /// <summary>
    /// Result record built by GetDrives; entries without a remote name get only LocalPath filled
    /// in.
    /// </summary>
    internal class DriveDescription
    {
        public string LocalPath { get; set; }
        /// <summary>
        /// Null when the enumerated entry has no remote name.
        /// </summary>
        public string RemotePath { get; set; }
        /// <summary>
        /// Null unless WNetGetUser returned 0 for the local name.
        /// </summary>
        public string RemoteUserName { get; set; }
    }

    internal class DriveUtils
    {
        #region PInvoke
        /// <remarks>http://www.pinvoke.net/default.aspx/mpr/WNetGetConnection.html </remarks>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetGetConnection(
            [MarshalAs(UnmanagedType.LPTStr)] string localName,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName,
            ref int length);

        /// <remarks>API return error codes http://support.microsoft.com/kb/138364/en-us </remarks>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetEnumResource(IntPtr hEnum, ref int lpcCount, IntPtr lpBuffer, ref int lpBufferSize);

        /// <remarks>http://www.pinvoke.net/default.aspx/mpr/WNetOpenEnum.html </remarks>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetOpenEnum(
            RESOURCE_SCOPE dwScope,
            RESOURCE_TYPE dwType,
            RESOURCE_USAGE dwUsage,
            [In, MarshalAs(UnmanagedType.AsAny)] object lpNetResource,
            out IntPtr lphEnum);

        /// <remarks>http://www.pinvoke.net/default.aspx/mpr/WNetCloseEnum.html</remarks>
        /// <returns>0 (NO_ERROR) if successful. Call GetLastError() for error code otherwise</returns>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCloseEnum(IntPtr hEnum);

        /// <remarks>https://msdn.microsoft.com/en-us/library/windows/desktop/aa385474.aspx</remarks>
        /// <returns>NO_ERROR (0) if successful. Call GetLastError() for details otherwise</returns>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetUser([MarshalAs(UnmanagedType.LPTStr)] string localName, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName, ref int length);

        /// <remarks>http://www.pinvoke.net/default.aspx/Enums.NETRESOURCE</remarks>
        [StructLayout(LayoutKind.Sequential)]
        private struct NetResource
        {
            /// <summary>
            /// Field order and types must match the native NETRESOURCE layout, because entries are
            /// read straight out of the enumeration buffer with Marshal.PtrToStructure and the
            /// buffer is walked in steps of Marshal.SizeOf of this struct.
            /// </summary>
            public RESOURCE_SCOPE dwScope;
            public RESOURCE_TYPE dwType;
            public RESOURCE_DISPLAYTYPE dwDisplayType;
            public RESOURCE_USAGE dwUsage;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpLocalName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpRemoteName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpComment;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpProvider;
        }

        /// <remarks>http://www.pinvoke.net/default.aspx/Enums/NetResourceScope.html </remarks>
        private enum RESOURCE_SCOPE : uint
        {
            RESOURCE_CONNECTED = 0x00000001,
            RESOURCE_GLOBALNET = 0x00000002,
            RESOURCE_REMEMBERED = 0x00000003,
            RESOURCE_RECENT = 0x00000004,
            RESOURCE_CONTEXT = 0x00000005
        }

        /// <remarks>http://www.pinvoke.net/default.aspx/Enums.ResourceType</remarks>
        private enum RESOURCE_TYPE : uint
        {
            RESOURCETYPE_ANY = 0x00000000,
            RESOURCETYPE_DISK = 0x00000001,
            RESOURCETYPE_PRINT = 0x00000002,
            RESOURCETYPE_RESERVED = 0x00000008,
        }

        /// <remarks>http://www.pinvoke.net/default.aspx/Enums/NetResourceDisplayType.html </remarks>
        private enum RESOURCE_DISPLAYTYPE : uint
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
            RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
            RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
            RESOURCEDISPLAYTYPE_TREE = 0x0000000A,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000B
        }

        /// <remarks>http://www.pinvoke.net/default.aspx/Enums.ResourceUsage</remarks>
        [Flags]
        private enum RESOURCE_USAGE : uint
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010,
            /// <summary>
            /// Evaluates to 0x13, so NOLOCALDEVICE and SIBLING are not part of this combination.
            /// </summary>
            RESOURCEUSAGE_ALL = RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED, // these flags are for short-hand, not listed in MSDN
        }
        #endregion

        /// <summary>
        /// Collects connected disk resources below the given container, or from the top level when
        /// resource is null. Returns null if WNetOpenEnum fails; any exception during enumeration
        /// is swallowed and the entries gathered up to that point are returned.
        /// </summary>
        private static List<NetResource> WNetResources(object resource)
        {
            var net_resources = new List<NetResource>();

            int result; // 0 if NO_ERROR 

            // call WNetEnumResource until we drain it's get all the handles
            IntPtr enum_handle;
            enum_handle = default(IntPtr);

            try
            {
                // RESOURCE_CONNECTED limits the enumeration to current connections, and
                // RESOURCETYPE_DISK leaves out printers.
                result = WNetOpenEnum(RESOURCE_SCOPE.RESOURCE_CONNECTED,
                                      RESOURCE_TYPE.RESOURCETYPE_DISK,
                                      RESOURCE_USAGE.RESOURCEUSAGE_ALL,
                                      resource,
                                      out enum_handle);

                if (result != 0) // error
                {
                    return null;
                }

                int buffer_size = 0x4000; // 16K buffer size
                // On return, WNetEnumResource overwrites count with how many entries it actually
                // placed in the buffer, and may change buffer_size.
                int count = -1; // enum all possible entries
                IntPtr buffer = Marshal.AllocHGlobal(buffer_size);

                result = WNetEnumResource(enum_handle, ref count, buffer, ref buffer_size);

                // The loop ends when a call returns a nonzero code and reports no entries, which
                // is how the end of the enumeration shows up.
                while (result == 0 || count > 0)
                {
                    // Entries sit back to back at the start of the buffer, so item advances by the
                    // struct size; for example, three entries are read at offsets 0, s and 2s,
                    // where s is Marshal.SizeOf(NetResource).
                    long item = buffer.ToInt64();

                    for (int i = 0; i < count; i++)
                    {
                        var net_resource = (NetResource)Marshal.PtrToStructure(new IntPtr(item), typeof(NetResource));

                        bool is_container = (net_resource.dwUsage & RESOURCE_USAGE.RESOURCEUSAGE_CONTAINER) == RESOURCE_USAGE.RESOURCEUSAGE_CONTAINER;
                        if (is_container) WNetResources(net_resource); // recursively call method

                        item += Marshal.SizeOf(net_resource);
                        net_resources.Add(net_resource);
                    }

                    // Both values are reset before the next call because the previous call changed
                    // them. The same buffer is reused, which works because PtrToStructure has
                    // already copied each entry's strings into managed strings.
                    count = -1;
                    buffer_size = 0x4000; // 16K buffer size
                    result = WNetEnumResource(enum_handle, ref count, buffer, ref buffer_size);
                }

                Marshal.FreeHGlobal(buffer);

                result = WNetCloseEnum(enum_handle);
            }
            catch (Exception)
            {
            }

            return net_resources;
        }

        private static List<NetResource> WNetResources()
        {
            return WNetResources(null);
        }

        public static DriveDescription[] GetDrives()
        {
            var drives = new List<DriveDescription>();

            try
            {
                // If WNetResources returns null, the foreach throws, the catch below logs a
                // warning, and an empty array is returned.
                foreach (var wnet_resource in WNetResources())
                {
                    if (String.IsNullOrEmpty(wnet_resource.lpRemoteName))
                    {
                        drives.Add(new DriveDescription()
                        {
                            LocalPath = wnet_resource.lpLocalName
                        });
                    }
                    else
                    {
                        string remote_user_name = null;
                        {
                            // capacity is passed by reference and matches the StringBuilder size.
                            // Any nonzero return, including the case where the name does not fit,
                            // leaves the user name null.
                            int capacity = 255;
                            var sb = new StringBuilder(capacity);
                            if (WNetGetUser(wnet_resource.lpLocalName, sb, ref capacity) == 0)
                            {
                                remote_user_name = sb.ToString();
                            }
                        }

                        drives.Add(new DriveDescription()
                        {
                            LocalPath = wnet_resource.lpLocalName,
                            RemotePath = wnet_resource.lpRemoteName,
                            RemoteUserName = remote_user_name
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                DRARITEC.Log.Warning("Error retrieving existing drives / network mappings: {0}", ex);
            }

            return drives.ToArray();
        }

        /// <summary>
        /// Returns the letters from start_letter through 'Z' except 'U'; for example, 'S' gives S,
        /// T, V, W, X, Y, Z. A start letter past 'Z' gives an empty array.
        /// </summary>
        public static char[] GetDriveLetters(char start_letter)
        {
            var letters = new List<char>();

            for (char l = start_letter; l <= 'Z'; ++l)
            {
                if (l == 'U') continue; // Where 'U' + value is the GDrive mount

                letters.Add(l);
            }

            return letters.ToArray();
        }

        /// <summary>
        /// Same range as GetDriveLetters, minus every letter counted as used; for example, start
        /// 'X' with C, D and X in use gives Y and Z.
        /// </summary>
        public static List<char> GetAvailableDriveLetters(char start_letter, bool include_network_drive_letters)
        {
            // This will return all drives other than the GDrive mount

            var used_drive_letters = new List<char>();

            // System drives:
            foreach (var drive in DriveInfo.GetDrives())
            {
                // When include_network_drive_letters is true, network drives are skipped here, so
                // their letters are not counted as used and can be returned as available.
                if (drive.DriveType == DriveType.Network && include_network_drive_letters) continue;

                // Drive names look like C:\, so after upper-casing, the first character is the
                // drive letter.
                used_drive_letters.Add(drive.Name.ToUpper()[0]); // [0] = the drive letter
            }

            used_drive_letters.Sort();

            var available_drive_letters = new List<char>();

            for (char l = start_letter; l <= 'Z'; ++l)
            {
                if (l == 'U') continue; // Where 'U' + value is the GDrive mount
                if (used_drive_letters.Contains(l)) continue;

                available_drive_letters.Add(l);
            }

            return available_drive_letters;
        }
    }
}
