/*
 * Wraps Windows calls that look up well-known account names, run code under other credentials and
 * restart the machine. Each call logs its failure through Log.Error. GetAccountName and
 * Impersonate then rethrow, while Reboot only logs, so callers of Reboot learn of no failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DRARITEC
{
	/// <summary>
	/// Windows system calls: account names, impersonation and reboot.
	/// </summary>
	public static class SystemUtils
	{
		#region Windows native API

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool LogonUser(string user, string domain, string password, int logon_type, int logon_provider, out IntPtr token);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool InitiateSystemShutdownEx(string machine, string message, uint timeout, bool force, bool reboot, uint reason);

		/// <summary>
		/// With this logon type the token carries the given credentials only for outbound network
		/// access, and the process keeps its local identity.
		/// </summary>
		private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
		private const int LOGON32_PROVIDER_WINNT50 = 3;

		#endregion

		public delegate object ImpersonateExecuteDelegate();

		/// <summary>
		/// Returns the account name (DOMAIN\name) of a well known SID.
		/// </summary>
		public static string GetAccountName(WellKnownSidType sid_type)
		{
			try
			{
				return new SecurityIdentifier(sid_type, null).Translate(typeof(NTAccount)).Value;
			}
			catch (Exception e)
			{
				Log.Error("Failed to get account name of {0}: {1}", sid_type, e.Message);
				throw;
			}
		}

		/// <summary>
		/// Runs the delegate under the given credentials and hands its result back.
		/// </summary>
		public static void Impersonate(string domain, string user, string password, ImpersonateExecuteDelegate del, out object result)
		{
			// Starts as zero so the finally block closes the handle only when LogonUser produced
			// one.
			IntPtr token = IntPtr.Zero;
			try
			{
				if (!LogonUser(user, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
				{
					throw new ExceptionFmt("LogonUser failed for {0}\\{1}: error {2}", domain, user, Marshal.GetLastWin32Error());
				}
				// Disposing the context ends the impersonation, so only the delegate runs under
				// the new credentials, even when it throws.
				using (WindowsImpersonationContext context = WindowsIdentity.Impersonate(token))
				{
					result = del();
				}
			}
			catch (Exception e)
			{
				Log.Error("Failed to impersonate {0}\\{1}: {2}", domain, user, e.Message);
				throw;
			}
			finally
			{
				if (token != IntPtr.Zero)
				{
					CloseHandle(token);
				}
			}
		}

		/// <summary>
		/// Restarts the computer at once.
		/// </summary>
		public static void Reboot()
		{
			try
			{
				// A null machine means this computer; a zero timeout with force set restarts at
				// once and closes applications even when they have unsaved changes.
				if (!InitiateSystemShutdownEx(null, null, 0, true, true, 0))
				{
					Log.Error("Failed to reboot: error {0}", Marshal.GetLastWin32Error());
				}
			}
			catch (Exception e)
			{
				Log.Error("Failed to reboot: {0}", e.Message);
			}
		}
	}
}
