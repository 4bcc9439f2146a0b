/*
 * Lists and creates Windows network shares through Netapi32. NetApi32 declares the native calls,
 * error codes, flags and the two record layouts. WindowsShare.EnumShares reads level-2 records
 * from NetShareEnum into name and path arrays, and IsShare searches those arrays. CreateShare
 * builds a level-502 record with a security descriptor that grants full control, passes it to
 * NetShareAdd and returns the native status.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DRARITEC
{
    public class NetApi32
    {
        /// <summary>
        /// Status codes returned by the share calls; the named errors are offsets from NERR_BASE,
        /// so NERR_DuplicateShare is 2100 + 18 = 2118.
        /// </summary>
        public enum NetError : int
        {
            NERR_Success = 0,
            NERR_BASE = 2100,
            NERR_UnknownDevDir = (NERR_BASE + 16),
            NERR_DuplicateShare = (NERR_BASE + 18),
            NERR_BufTooSmall = (NERR_BASE + 23),
        }

        /// <summary>
        /// Permission bits that are combined by addition; ACCESS_ALL is 1 + 2 + 4 + 8 + 16 + 32 +
        /// 64 = 127, every bit except ACCESS_GROUP.
        /// </summary>
        public enum SharePermissions : int
        {
            ACCESS_NONE = 0,
            ACCESS_READ = 1,
            ACCESS_WRITE = 2,
            ACCESS_CREATE = 4,
            ACCESS_EXEC = 8,
            ACCESS_DELETE = 16,
            ACCESS_ATRIB = 32,
            ACCESS_PERM = 64,
            ACCESS_ALL = (ACCESS_READ + ACCESS_WRITE + ACCESS_CREATE + ACCESS_EXEC + ACCESS_DELETE + ACCESS_ATRIB + ACCESS_PERM),
            ACCESS_GROUP = 32768,
        }

        /// <summary>
        /// The low values are the base share kinds and the two high values are flag bits; all of
        /// them fit in 32 bits, so they can be cast into the uint type fields of the records.
        /// </summary>
        public enum SHARE_TYPE : ulong
        {
            STYPE_DISKTREE = 0,
            STYPE_PRINTQ = 1,
            STYPE_DEVICE = 2,
            STYPE_IPC = 3,
            STYPE_TEMPORARY = 0x40000000ul,
            STYPE_SPECIAL = 0x80000000ul,
        }

        /// <summary>
        /// Sequential layout with LPWStr strings, so the order and types of the fields must match
        /// the native level-2 record that EnumShares steps through by this structure's size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_2
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string shi2_netname;
            public uint shi2_type;
            [MarshalAs(UnmanagedType.LPWStr)] public string shi2_remark;
            public int shi2_permissions;
            public int shi2_max_uses;
            public int shi2_current_uses;
            [MarshalAs(UnmanagedType.LPWStr)] public string shi2_path;
            [MarshalAs(UnmanagedType.LPWStr)] public string shi2_passwd;
        }

        /// <summary>
        /// Level-502 record for NetShareAdd; the password and security descriptor are raw pointers,
        /// and the descriptor points at unmanaged memory that CreateShare allocates and frees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_502
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string shi502_netname;
            public uint shi502_type;
            [MarshalAs(UnmanagedType.LPWStr)] public string shi502_remark;
            public int shi502_permissions;
            public int shi502_max_uses;
            public int shi502_current_uses;
            [MarshalAs(UnmanagedType.LPWStr)] public string shi502_path;
            public IntPtr shi502_passwd;
            public int shi502_reserved;
            public IntPtr shi502_security_descriptor;
        }

        [DllImport("Netapi32.dll")]
        public static extern int NetShareAdd(
            [MarshalAs(UnmanagedType.LPWStr)] string strServer,
            int dwLevel,
            System.IntPtr buf,
            System.IntPtr parm_err);

        [DllImport("Netapi32.dll", SetLastError = true)]
        public static extern uint NetShareCheck(
            [MarshalAs(UnmanagedType.LPWStr)] string servername,
            [MarshalAs(UnmanagedType.LPWStr)] string device,
            out SHARE_TYPE type);

        /// <summary>
        /// Allocates the result buffer itself and returns it in bufPtr; that buffer is released
        /// with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetShareEnum(
            string ServerName,
            int level,
            ref IntPtr bufPtr,
            uint prefmaxlen,
            ref int entriesread,
            ref int totalentries,
            ref int resume_handle);

        [DllImport("Netapi32.dll", SetLastError = true)]
        public static extern int NetApiBufferFree(IntPtr Buffer);
    }

    public class WindowsShare
    {
        /// <summary>
        /// Checks if specified share exists.
        /// </summary>
        /// <param name="strServer"></param>
        /// <param name="strSharePath"></param>
        /// <param name="strShareName"></param>
        /// <returns></returns>
        public static bool IsShare(
            string strServer,
            string strSharePath,
            string strShareName)
        {
            string[]    names;
            string[]    paths;
            
            // The comparison uses upper-invariant forms of both name and path, and both must match
            // at the same index; an enumeration that failed leaves the arrays empty, so the result
            // is false.
            WindowsShare.EnumShares(strServer, out names, out paths);
            
            strShareName    = strShareName.ToUpperInvariant();
            strSharePath    = strSharePath.ToUpperInvariant();
            
            for (int i = 0; i < names.Length; ++ i)
            {
                if (names[i].ToUpperInvariant() == strShareName &&
                    paths[i].ToUpperInvariant() == strSharePath)
                {
                    return true;
                }
            }
            
            return false;
        }
        
        
        /// <summary>
        /// Enumerates shares.
        /// </summary>
        /// <param name="strServer"></param>
        /// <param name="names"></param>
        /// <param name="paths"></param>
        public static void EnumShares(string strServer, out string[] names, out string[] paths)
        {
            List<string>    NAMES   = new List<string>();
            List<string>    PATHS   = new List<string>();
            
            try
            {
                // Level 2 selects SHARE_INFO_2 records, the structure marshalled in the loop
                // below.
                int level               = 2;
                uint prefmaxlen         = 368880;
                int entriesread         = 0;
                int totalentries        = 0;
                int resume_handle       = 0;
                IntPtr pNode            = IntPtr.Zero;
                // entriesread reports how many records were placed in pNode; when it is zero the
                // loop is skipped.
                NetApi32.NetShareEnum(strServer, level, ref pNode, prefmaxlen, ref entriesread, ref totalentries, ref resume_handle);

                // Enum shares..
                IntPtr pTmpBuf = pNode;
                int Size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NetApi32.SHARE_INFO_2));
                
                for (int idx = 0; idx < entriesread; ++ idx)
                {
                    NetApi32.SHARE_INFO_2 _tmp = (NetApi32.SHARE_INFO_2)System.Runtime.InteropServices.Marshal.PtrToStructure(pTmpBuf, typeof(NetApi32.SHARE_INFO_2));
                    NAMES.Add(_tmp.shi2_netname);
                    PATHS.Add(_tmp.shi2_path);
                    // Records are laid out one after another, so the next one starts Size bytes
                    // later; ToInt64 keeps the sum correct in both 32-bit and 64-bit processes.
                    pTmpBuf = new IntPtr(pTmpBuf.ToInt64() + Size);
                }

                NetApi32.NetApiBufferFree(pNode);
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown, so callers get whatever entries were
                // collected before the exception, possibly none.
                Log.Error("Failed to enum shares on server '{0}': {1}", strServer, e);
            }
            
            names = NAMES.ToArray();
            paths = PATHS.ToArray();
        }


        /// <summary>
        /// Creates a share.
        /// </summary>
        /// <param name="strServer"></param>
        /// <param name="strPath"></param>
        /// <param name="strShareName"></param>
        /// <param name="strShareDesc"></param>
        /// <returns></returns>
        public static NetApi32.NetError CreateShare(
            string strServer,
            string strPath,
            string strShareName,
            string strShareDesc,
            bool bAdmin)
        {
            // Builds the record NetShareAdd expects at level 502 and passes it through unmanaged
            // memory; both unmanaged blocks are released after the call, and the native status is
            // returned.
            NetApi32.SHARE_INFO_502 shinfo = new NetApi32.SHARE_INFO_502();
            shinfo.shi502_netname   = strShareName;
            shinfo.shi502_type      = (uint)NetApi32.SHARE_TYPE.STYPE_DISKTREE;
            
            // An administrative share gets the special type and a trailing dollar sign, so Data
            // becomes Data$.
            if (bAdmin)
            {
                shinfo.shi502_type      = (uint)NetApi32.SHARE_TYPE.STYPE_SPECIAL;
                shinfo.shi502_netname   += '$';
            }
            
            shinfo.shi502_permissions   = (int)NetApi32.SharePermissions.ACCESS_ALL;
            shinfo.shi502_path          = strPath;
            shinfo.shi502_passwd        = IntPtr.Zero;
            shinfo.shi502_remark        = strShareDesc;
            shinfo.shi502_max_uses      = -1; // Unlimited number of users..

            // Add everyone network full control
            // http://code.msdn.microsoft.com/Sharing-a-Folder-on-a-dd0eddea/sourcecode?fileId=18019&pathId=1651450093
            DirectorySecurity shareSecurity  = new DirectorySecurity();
            // Account names for the World and Network well-known SIDs, used as the identities in
            // the access rules below.
            string sidEveryone = SystemUtils.GetAccountName(WellKnownSidType.WorldSid);
            string sidNetwork  = SystemUtils.GetAccountName(WellKnownSidType.NetworkSid);
            // Each identity gets two full-control rules: one on the shared folder itself, and an
            // inherit-only one that applies to its subfolders and files.
            shareSecurity.AddAccessRule(new FileSystemAccessRule(sidEveryone,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            shareSecurity.AddAccessRule(new FileSystemAccessRule(sidEveryone,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.InheritOnly,
                AccessControlType.Allow));
            shareSecurity.AddAccessRule(new FileSystemAccessRule(sidNetwork,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            shareSecurity.AddAccessRule(new FileSystemAccessRule(sidNetwork,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.InheritOnly,
                AccessControlType.Allow));
            var securityDescriptor = shareSecurity.GetSecurityDescriptorBinaryForm();
            // SizeOf of a byte is 1, so memsize is the descriptor length in bytes; a 100-byte
            // descriptor takes 100 bytes.
            int memsize = System.Runtime.InteropServices.Marshal.SizeOf(securityDescriptor[0]) * securityDescriptor.Length;
            shinfo.shi502_security_descriptor = System.Runtime.InteropServices.Marshal.AllocHGlobal(memsize);
            // The binary form is produced again for the copy; it holds the same rules, so it has
            // the same length as the buffer.
            System.Runtime.InteropServices.Marshal.Copy(shareSecurity.GetSecurityDescriptorBinaryForm(), 0, shinfo.shi502_security_descriptor, shareSecurity.GetSecurityDescriptorBinaryForm().Length);

            // Prefix server with \\ windows convention
            string strServerBS = strServer;
            // A non-empty name without a leading backslash gets the double-backslash prefix, so
            // srv becomes \\srv; a name that already starts with a backslash, or an empty one, is
            // passed as given.
            if (strServer.Length > 0)
            {
                strServerBS = strServer;
                if (strServer[0] != '\\') strServerBS = @"\\" + strServer;
            }
            
            // -- Create the share --

            // Allocate (extern) a new block of memory, return ptr.
            IntPtr s1_ptr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(System.Runtime.InteropServices.Marshal.SizeOf(shinfo));
            // Copy the structure to the (extern) block of memory
            System.Runtime.InteropServices.Marshal.StructureToPtr(shinfo, s1_ptr, false);
            // Call the api with the pointer to the block of memory
            int nRetVal = NetApi32.NetShareAdd(strServerBS, 502, s1_ptr, IntPtr.Zero);
            // Free the (extern) memory..
            System.Runtime.InteropServices.Marshal.DestroyStructure(s1_ptr, typeof(NetApi32.SHARE_INFO_502));
            // The CoTaskMem block is freed after DestroyStructure has released the strings
            // marshalled into it. The descriptor is freed only now because NetShareAdd reads it
            // during the call.
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(s1_ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(shinfo.shi502_security_descriptor);

            // Codes that are not in the enum still pass through as their numeric value.
            return (NetApi32.NetError)nRetVal;
        }
    }
}
