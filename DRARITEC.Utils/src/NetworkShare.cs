/*
 * Wraps the Windows networking API in mpr.dll to attach and detach remote disk resources,
 * optionally mapped to a local device name. Every ConnectDisk overload fills in defaults (empty
 * local name, null credentials, OnlyIfNeeded prompting, no owner window) and ends in
 * ConnectDiskInternal, which calls WNetAddConnection3; ConnectDisk2 makes the same request through
 * WNetUseConnection. Each connect call stores its native result in the static LastErrorCode and
 * returns a NetworkShare only when that result is zero, otherwise it logs and returns null. The
 * returned object keeps the remote and local names so Disconnect can later cancel the connection
 * by whichever name was used.
 */
using System;
using System.Runtime.InteropServices;

namespace DRARITEC
{
    #region DLL imports
    /// <summary>
    /// P/Invoke declarations into mpr.dll; the Add and Use calls report failure through their
    /// returned Win32 error code, not through exceptions.
    /// </summary>
    static class NativeMethods
    {
        /// <summary>
        /// Bit flags passed as dwFlags; values can be OR-ed together, and some names share a value
        /// (for example MAP_LOCAL and CONNECT_INTERACTIVE are both 0x8), so either name sets the
        /// same bit.
        /// </summary>
        [Flags]
        public enum WNetAddConnectionFlags
        {
            MAP_POINT =          0x000000004,
            MAP_LOCAL =          0x000000008,
            UPDATE_PROFILE =     0x000000001,
            CONNECT_INTERACTIVE = 0x000000008,
            CONNECT_PROMPT =     0x000000010,
            CONNECT_REDIRECT =   0x000000080,
            CONNECT_UPDATE_PROFILE = 0x000000001,
            CONNECT_COMMANDLINE  = 0x000000800,
            CONNECT_CMD_SAVECRED = 0x000001000,
            CONNECT_LOCALDRIVE   = 0x000000100,
        }

        /// <summary>
        /// Cancel flags; ZERO passes no option bits to WNetCancelConnection2.
        /// </summary>
        public enum WNetCancelConnectionFlags
        {
            ZERO =               0x000000000
        }

        /// <summary>
        /// Returns 0 on success or a Win32 error code; CharSet.Auto marshals the strings as Unicode
        /// on Windows NT systems.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        public static extern uint WNetAddConnection3(IntPtr hwndOwner, ref NETRESOURCE lpNetResource, string lpPassword, string lpUserName, WNetAddConnectionFlags dwFlags);

        /// <summary>
        /// The fForce argument asks Windows to drop the connection even when files or jobs are
        /// still open on it.
        /// </summary>
        [DllImport("mpr.dll")]
        public static extern int WNetCancelConnection2(string lpName, WNetCancelConnectionFlags dwFlags, bool fForce);

        /// <summary>
        /// Same request as WNetAddConnection3 plus optional output of the access name; SetLastError
        /// keeps the native last-error value for Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static uint WNetUseConnection(
              IntPtr hwndOwner, 
              ref NETRESOURCE lpNetResource,
              string lpPassword, 
              string lpUserID,
              WNetAddConnectionFlags dwFlags, 
              string lpAccessName, 
              int lpBufferSize,
              string lpResult);
    }
    #endregion //DLL imports
    #region DLL structures

    #endregion //DLL structures

    /// <summary>
    /// Handle to one successful connection; it holds only the two names and no native handle, so
    /// Disconnect works purely by name.
    /// </summary>
    public class NetworkShare
    {
        private string _remoteName;
        private string _localName;

        public enum PromptMode { None, Always, OnlyIfNeeded };

        public NetworkShare(string remoteName, string localName)
        {
            _remoteName = remoteName;
            _localName = localName;
        }

        public const uint NoError = 0;
        public const uint ErrorSessionCredentialConflict = 1219;
        /// <summary>
        /// Static and shared by every instance and thread: it holds whatever the most recent
        /// connect call returned, so read it right after the call it belongs to.
        /// </summary>
        public static uint LastErrorCode { get ; set ; }

        /// <summary>
        /// Connect to network share
        /// </summary>
        /// <param name="remoteName">Network share UNC name</param>
        /// <param name="localName">Network share local mount point (Ex D:, E:, Z:) </param>
        /// <param name="user">Network share username (or null)</param>
        /// <param name="pass">Network share password (or null)</param>
        /// <param name="flags">flags</param>
        /// <param name="hwndOwner">Owner (or NULL)</param>
        /// <returns>NetworkShare to manipulate open connection</returns>
        private static NetworkShare ConnectDiskInternal(
            string remoteName, 
            string localName, 
            string user, 
            string pass, 
            NativeMethods.WNetAddConnectionFlags flags,
            IntPtr hwndOwner)
        {
            NetworkShare ns = null;

            // The catch handles exceptions raised by interop itself, such as mpr.dll or the entry
            // point not being found, and turns them into a logged null result.
            try
            {
                NETRESOURCE nr = new NETRESOURCE();
                nr.dwType = NETRESOURCE.Type.RESOURCETYPE_DISK;
                nr.lpRemoteName = remoteName;
                nr.lpLocalName = localName;

                // The native call gets the password before the user name, matching the
                // WNetAddConnection3 parameter order rather than this method's.
                LastErrorCode = NativeMethods.WNetAddConnection3(
                    hwndOwner,
                    ref nr,
                    pass,
                    user,
                    flags);

                // Only a zero result creates the handle; any other code is logged and left in
                // LastErrorCode for the caller to inspect.
                if (LastErrorCode == NoError)
                {
                    ns = new NetworkShare(remoteName, localName);
                }
                else
                {
                    DRARITEC.Log.Error(
                        "[NetworkShare] Failed to add connection to network share {0} on {1}. Error code: {2}",
                        remoteName,
                        localName,
                        LastErrorCode);

                    ns = null;
                }
            }
            catch (System.Exception e)
            {
                DRARITEC.Log.Error(
                    "[NetworkShare] Failed to add connection to network share {0} on {1}. Reason: {2}",
                    remoteName,
                    localName,
                    e);

                ns = null;
            }

            return ns;
        }

        /// <summary>
        /// Shortest overload: OnlyIfNeeded prompting, no owner window, no local name and null user
        /// and password, so the request carries no explicit credentials.
        /// </summary>
        public static NetworkShare ConnectDisk(string remoteName) { return ConnectDisk(remoteName, PromptMode.OnlyIfNeeded); }
        public static NetworkShare ConnectDisk(string remoteName, 
            IntPtr hwndOwner) { return ConnectDisk(remoteName, PromptMode.OnlyIfNeeded, hwndOwner); }

        public static NetworkShare ConnectDisk(
            string remoteName,
            PromptMode mode) { return ConnectDisk(remoteName, mode, IntPtr.Zero); }

        public static NetworkShare ConnectDisk(
            string remoteName,
            PromptMode mode,
            IntPtr hwndOwner)
        {
            NativeMethods.WNetAddConnectionFlags flags = GetWNetAddConnectionFlagsFromPromptMode(mode);

            // An empty local name requests a connection to the share without binding it to a drive
            // letter; Disconnect then cancels it by the remote name.
            return ConnectDiskInternal(
                remoteName,
                string.Empty,
                null,
                null,
                flags,
                hwndOwner);
        }

        public static NetworkShare ConnectDisk(
            string remoteName,
            string user,
            string pass) { return ConnectDisk(remoteName, user, pass, PromptMode.OnlyIfNeeded); }

        /// <summary>
        /// Same as the overload below with an empty local name and OnlyIfNeeded prompting, but
        /// keeps the given owner window for any credential dialog.
        /// </summary>
        public static NetworkShare ConnectDisk(
            string remoteName,
            string user,
            string pass,
            IntPtr hwndOwner) { return ConnectDisk(remoteName, string.Empty, user, pass, PromptMode.OnlyIfNeeded, hwndOwner); }

        public static NetworkShare ConnectDisk(
            string remoteName,
            string user,
            string pass,
            PromptMode mode) { return ConnectDisk(remoteName, string.Empty, user, pass, mode, IntPtr.Zero); }


        public static NetworkShare ConnectDisk(
            string remoteName,
            string localName,
            string user,
            string pass,
            PromptMode mode) { return ConnectDisk(remoteName, localName, user, pass, mode, IntPtr.Zero); }

        public static NetworkShare ConnectDisk(
            string remoteName,
            string localName,
            string user,
            string pass,
            PromptMode mode,
            IntPtr hwndOwner)
        {

            NativeMethods.WNetAddConnectionFlags flags = GetWNetAddConnectionFlagsFromPromptMode(mode);

            return ConnectDiskInternal(
                remoteName,
                localName,
                user,
                pass,
                flags,
                hwndOwner);
        }

        /// <summary>
        /// Alternative connect path through WNetUseConnection; it always passes a zero owner window
        /// and no access-name buffer, and sets LastErrorCode and logs exactly like
        /// ConnectDiskInternal.
        /// </summary>
        public static NetworkShare ConnectDisk2(
            string remoteName,
            string localName,
            string user,
            string pass,
            PromptMode mode)
        {
            NetworkShare ns = null;

            try
            {
                NativeMethods.WNetAddConnectionFlags flags = GetWNetAddConnectionFlagsFromPromptMode(mode);

                NETRESOURCE nr = new NETRESOURCE();
                nr.dwType = NETRESOURCE.Type.RESOURCETYPE_DISK;
                nr.lpRemoteName = remoteName;
                nr.lpLocalName = localName;

                // Null access name with size 0 means the API returns no name for the connection.
                LastErrorCode = NativeMethods.WNetUseConnection(
                    IntPtr.Zero, 
                    ref nr,
                    pass, 
                    user,
                    flags, 
                    null, 
                    0, 
                    null);

                if (LastErrorCode == NoError)
                {
                    ns = new NetworkShare(remoteName, localName);
                }
                else
                {
                    DRARITEC.Log.Error(
                        "[NetworkShare] Failed to add connection to network share {0} on {1}. Error code: {2}",
                        remoteName,
                        localName,
                        LastErrorCode);

                    ns = null;
                }
            }
            catch (System.Exception e)
            {
                DRARITEC.Log.Error(
                    "[NetworkShare] Failed to add connection to network share {0} on {1}. Reason: {2}",
                    remoteName,
                    localName,
                    e);

                ns = null;
            }

            return ns;
        }

        public void Disconnect() { Disconnect(false); }
        /// <summary>
        /// Cancels by local name when one was given, otherwise by remote name; the native result is
        /// ignored and any exception is swallowed, so a failed disconnect is silent.
        /// </summary>
        public void Disconnect(bool force)
        {
            try
            {
                NativeMethods.WNetCancelConnection2(
                    (string.IsNullOrEmpty(_localName) ? _remoteName : _localName),
                    NativeMethods.WNetCancelConnectionFlags.ZERO,
                    force);
            }
            catch { }
        }

        /// <summary>
        /// Cancels any connection by raw name, local device or remote path, with the same silent
        /// handling of failures.
        /// </summary>
        public static void Disconnect(string name, bool force)
        {
            try
            {
                NativeMethods.WNetCancelConnection2(
                    name,
                    NativeMethods.WNetCancelConnectionFlags.ZERO,
                    force);
            }
            catch { }
        }

        /// <summary>
        /// None gives no flags, so no dialog can appear; OnlyIfNeeded sets CONNECT_INTERACTIVE so
        /// Windows may ask for credentials; Always adds CONNECT_PROMPT to force the prompt.
        /// </summary>
        static NativeMethods.WNetAddConnectionFlags GetWNetAddConnectionFlagsFromPromptMode(PromptMode mode)
        {
            NativeMethods.WNetAddConnectionFlags flags;
            if (mode == PromptMode.OnlyIfNeeded)
                flags = NativeMethods.WNetAddConnectionFlags.CONNECT_INTERACTIVE;
            else if (mode == PromptMode.Always)
                flags = NativeMethods.WNetAddConnectionFlags.CONNECT_INTERACTIVE | NativeMethods.WNetAddConnectionFlags.CONNECT_PROMPT;
            else
                flags = (NativeMethods.WNetAddConnectionFlags)0;

            return flags;
        }
    }
}
