/*
 * Manages Windows services through two routes: ServiceController and ManagedInstallerClass for
 * starting, stopping, probing and installer-based setup, and direct advapi32 calls for creating,
 * reconfiguring and deleting services and editing their access control list. The Win32-based
 * helpers follow one pattern: open the service control manager, open or create the service, make
 * one configuration call, then close the service handle and the manager handle, reporting Win32
 * failure as false rather than as an exception. Stop helpers wait for the Stopped state and, on
 * timeout, kill processes whose name matches the service name. Remote variants hand the same work
 * to SystemUtils.Impersonate with the given credentials, using the domain argument as the target
 * machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Security.AccessControl;

using System.Security.Principal;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;

namespace DRARITEC.WinService
{
	public class draritecWinServiceTools
	{
		#region "Constants"
		private const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
		#endregion
		#region "enumerations"

		/// <summary>
		/// AllAccess combines the standard required rights 0xF0000 with the six listed bits 0x3F,
		/// giving 0xF003F.
		/// </summary>
		[Flags]
		public enum ServiceControlManagerType
		{
			Connect = 0x00001,
			CreateService = 0x00002,
			EnumerateService = 0x00004,
			Lock = 0x00008,
			QueryLockStatus = 0x00010,
			ModifyBootStatus = 0x00020,
			AllAccess = STANDARD_RIGHTS_REQUIRED | Connect | CreateService | EnumerateService | Lock | QueryLockStatus | ModifyBootStatus
		}

		/// <summary>
		/// AllAccess adds the nine service bits 0x1FF to the standard required rights, giving
		/// 0xF01FF; the configuration helpers below open services with it, so the caller must hold
		/// every one of these rights on the service.
		/// </summary>
		[Flags]
		public enum ServiceAccessType
		{
			QueryConfig = 0x00001,
			ChangeConfig = 0x00002,
			QueryStatus = 0x00004,
			EnumerateDependents = 0x00008,
			Start = 0x00010,
			Stop = 0x00020,
			PauseContinue = 0x00040,
			Interrogate = 0x00080,
			UserDefinedControl = 0x00100,
			AllAccess = STANDARD_RIGHTS_REQUIRED | QueryConfig | ChangeConfig | QueryStatus | EnumerateDependents | Start | Stop | PauseContinue | Interrogate | UserDefinedControl
		}

		/// <summary>
		/// Values are written directly into the action type of each Win32 failure action entry;
		/// None requests no action.
		/// </summary>
		[Flags]
		public enum ServiceActionType
		{
			None = 0x00000,
			Restart = 0x00001,
			Reboot = 0x00002,
			RunCommand = 0x00003,
		}
		#endregion

		#region Dll Structures

		private struct SECURITY_DESCRIPTOR
		{
			public byte revision;
			public byte size;
			public short control;
			public IntPtr owner;
			public IntPtr group;
			public IntPtr sacl;
			public IntPtr dacl;
		}

		/// <summary>
		/// Laid out as the Win32 action entry: an int-sized action type followed by an int delay,
		/// so each entry marshals to 8 bytes.
		/// </summary>
		public struct SERVICE_ACTION
		{
			public ServiceActionType SCActionType;
			public int Delay;
		}

		/// <summary>
		/// Mirrors the Win32 failure actions structure passed to ChangeServiceConfig2; lpsaActions
		/// must point to unmanaged memory holding cActions SERVICE_ACTION entries.
		/// </summary>
		public struct SERVICE_FAILURE_ACTIONS
		{
			public int dwResetPeriod;
			public string lpRebootMsg;
			public string lpCommand;
			public int cActions;
			public IntPtr lpsaActions;
		};	//struct SERVICE_FAILURE_ACTIONS

		#endregion

		#region "DLL's..."
		[DllImport("advapi32.dll")]
		public static extern IntPtr OpenSCManager(string lpMachineName, string lpSCDB, int scParameter);

		[DllImport("Advapi32.dll")]
		public static extern IntPtr CreateService(IntPtr SC_HANDLE, string lpSvcName, string lpDisplayName,
			int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpPathName,
			string lpLoadOrderGroup, int lpdwTagId, char[] lpDependencies, string lpServiceStartName, string lpPassword);

		[DllImport("advapi32.dll")]
		public static extern void CloseServiceHandle(IntPtr SCHANDLE);

		[DllImport("advapi32.dll")]
		public static extern int StartService(IntPtr SVHANDLE, int dwNumServiceArgs, string lpServiceArgVectors);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, int dwNumServiceArgs);

		[DllImport("advapi32.dll")]
		public static extern int DeleteService(IntPtr SVHANDLE);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern int ChangeServiceConfig(IntPtr hService, uint nServiceType, uint nStartType,
			uint nErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId,
			[In] char[] lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

		[DllImport("advapi32.dll")]
		public static extern int ChangeServiceConfig2(IntPtr SCHANDLE, int dwInfoLevel,
			[MarshalAs(UnmanagedType.Struct)] ref SERVICE_FAILURE_ACTIONS lpInfo);

		[DllImport("kernel32.dll")]
		public static extern int GetLastError();

		/// <summary>
		/// Bound to RtlMoveMemory; the array parameter lets the marshaler pass the SERVICE_ACTION
		/// contents so they can be copied into an unmanaged buffer.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
		public static extern void CopyMemory(IntPtr pDst, SERVICE_ACTION[] pSrc, int ByteLen);

		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool QueryServiceObjectSecurity(IntPtr serviceHandle, SecurityInfos secInfo, ref SECURITY_DESCRIPTOR lpSecDesrBuf, uint bufSize, out uint bufSizeNeeded);

		/// <summary>
		/// Used by AllowUsersToStartStopService, which calls it first with an empty buffer to learn
		/// the size and then again with a buffer of that size.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool QueryServiceObjectSecurity(SafeHandle serviceHandle, SecurityInfos secInfo, byte[] lpSecDesrBuf, uint bufSize, out uint bufSizeNeeded);

		[DllImport("advapi32.dll", SetLastError = true)]
		static extern bool SetServiceObjectSecurity(SafeHandle serviceHandle, SecurityInfos secInfos, byte[] lpSecDesrBuf);

        #endregion


        #region Helper Methods

        public static void StartService(string service_name)
		{
			// Waits at most 20 seconds for the Running state.
			StartService(service_name, 20);
		}	//StartService()

		/// <summary>
		/// timeout_delay is in seconds. A failed Start, or a WaitForStatus that times out, is
		/// rethrown as an ExceptionFmt carrying the service name and the original exception; on
		/// success the method returns only once the service reports Running.
		/// </summary>
		public static void StartService(string service_name, int timeout_delay)
		{
			try
			{
				using (ServiceController sc = new ServiceController(service_name))
				{
					sc.Start();
					sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, timeout_delay));
					Log.Info("Service {0} started.",sc.ServiceName);
				}
			}
			catch (Exception e)
			{
				throw new ExceptionFmt("Unable to start service {0}: {1}", service_name, e);
			}
		}	//StartService()

        

		public static void StopService(string service_name)
		{
			// Waits at most 60 seconds; the overload's success flag is discarded.
			StopService(service_name, 60);
		}	//StopService()

		/// <summary>
		/// Returns true when the service does not exist, when it reaches Stopped within
		/// timeout_delay seconds, or when every process killed after a timeout exits within 60
		/// seconds. Errors other than a timeout propagate to the caller.
		/// </summary>
		public static bool StopService(string service_name, int timeout_delay)
		{
			if (draritecWinServiceTools.IsServiceExist(service_name))
			{
				using (ServiceController sc = new ServiceController(service_name))
				{
					try
					{
						// A service already stopped or stopping gets no second Stop; the wait
						// below still runs, so a StopPending service gets the full timeout.
						if (sc.Status != ServiceControllerStatus.Stopped
							&& sc.Status != ServiceControllerStatus.StopPending)
						{
							sc.Stop();
						}

						sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, timeout_delay));
						Log.Info("Service {0} stopped.", sc.ServiceName);

						return true;
					}
					catch (System.ServiceProcess.TimeoutException)
					{//Timeout on WaitForStatus(), try to "Kill" the process
						bool error = false;
						Log.Info("Service {0} didn't stop.  Attempting to kill it.", sc.ServiceName);

						// Processes are matched by executable name against the service name, so
						// only a process named like the service is found; if none match, the loop
						// does nothing and the method returns true.
						Process[] processes = Process.GetProcessesByName(service_name);
						foreach (Process p in processes)
						{
							try
							{
								// Kill does not wait for the process to end, so WaitForExit
								// confirms it; a failure to kill, or no exit within 60 seconds,
								// makes the result false, but the loop still tries the remaining
								// processes.
								p.Kill();
								if (!p.WaitForExit(60000))
									throw new Exception("Unable to kill process");
							}
							catch
							{
								Log.Error("Couldn't stop the service {0}", sc.ServiceName);
								error = true;
							}
						}
						return !error;
					}
					catch
					{
						throw;
					}
				}
			}

			return true;
		}	//StopService()

		/// <summary>
		/// Installs the given assembly through the installer utility, logging to a fixed file on
		/// drive C rather than to the console; exceptions from InstallHelper reach the caller.
		/// </summary>
		public static void InstallService(string service_assembly)
		{
			ManagedInstallerClass.InstallHelper(new string[] { 	"/LogToConsole=false",
																"/LogFile=c:\\service_install.log", 
																"/ShowCallStack=false",
																service_assembly });
		}	//EOM InstallService()

		/// <summary>
		/// Uninstall counterpart of InstallService; /u selects uninstall and the log goes to the
		/// same file.
		/// </summary>
		public static void UnInstallService(string service_assembly)
		{
			ManagedInstallerClass.InstallHelper(new string[] {  "/LogToConsole=false", 
																"/LogFile=c:\\service_install.log",
																"/ShowCallStack=false", 
																"/u", 
																service_assembly });
		}	//EOM UnInstallService()

		/// <summary>
		/// The ServiceController constructor does not contact the service, so the empty switch
		/// reads Status only to force a query; any exception from that query, such as for an
		/// unknown name, counts as the service not existing.
		/// </summary>
		public static bool IsServiceExist(string service_name)
		{
			try
			{
				using (ServiceController sc = new ServiceController(service_name))
				{
					switch (sc.Status)
					{
						default:
							break;
					}
				}
			}
			catch (Exception)
			{//service does not exist
				return false;
			}
			return true;
		}	//EOM IsServiceExist()

		#region Remote serivce tools

		public static void StartRemoteService(string domain, string user, string password, 
			string service_name)
		{
			StartRemoteService(domain, user, password, service_name, 20);
		}	//StartRemoteService()

		/// <summary>
		/// The domain argument serves both as the impersonation domain and as the machine name for
		/// ServiceController. Failures inside the delegate are wrapped in ExceptionFmt with the
		/// service and machine names; the delegate's null return is not used.
		/// </summary>
		public static void StartRemoteService(string domain, string user, string password, 
			string service_name, int timeout_delay)
		{
			SystemUtils.ImpersonateExecuteDelegate del = delegate()
			{//Impersonate and run!
				try
				{
					using (ServiceController sc = new ServiceController(service_name, domain))
					{
						sc.Start();
						sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, timeout_delay));
						Log.Info("Service {0} started on {1}.", sc.ServiceName, domain);
					}
				}
				catch(Exception e)
				{
					throw new ExceptionFmt("Unable to start service {0} on {1}. Reason: {2}", 
						service_name, domain, e);
				}
				return null;
			};

			object result;
			SystemUtils.Impersonate(domain, user, password, del, out result);
		}	//StartRemoteService()

		public static void StopRemoteService(string domain, string user, string password, 
			string service_name)
		{
			StopRemoteService(domain, user, password, service_name, 60);
		}	//StopRemoteService()

		public static void StopRemoteService(string domain, string user, string password,
			string service_name, int timeout_delay)
		{		
			// Follows the same steps as StopService against the remote machine and returns true
			// when the service is absent; the bool it returns is not read by this method.
			SystemUtils.ImpersonateExecuteDelegate del_stop = delegate()
			{//Impersonate and run!
				//service exist?
				try
				{
					using (ServiceController sc = new ServiceController(service_name, domain))
					{
						switch (sc.Status)
						{
							default:
								break;
						}
					}
				}
				catch
				{
					return true;
				}

				using (ServiceController sc = new ServiceController(service_name, domain))
				{
					try
					{
						if (sc.Status != ServiceControllerStatus.Stopped
							&& sc.Status != ServiceControllerStatus.StopPending)
						{
							sc.Stop();
						}

						sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, timeout_delay));
						Log.Info("Service {0} stopped on {1}.", sc.ServiceName, domain);

						return true;
					}
					catch (System.ServiceProcess.TimeoutException)
					{//Timeout on WaitForStatus(), try to "Kill" the process
						bool error = false;
						Log.Info("Service {0} didn't stop on {1}.  Attempting to kill it.", sc.ServiceName, domain);

						// Lookup uses the domain argument as the machine name; any process that
						// cannot be killed or does not exit within 60 seconds is logged and makes
						// the result false.
						Process[] processes = Process.GetProcessesByName(service_name, domain);
						foreach (Process p in processes)
						{
							try
							{
								p.Kill();
								if (!p.WaitForExit(60000))
									throw new ExceptionFmt("Unable to kill process on {0}", domain);
							}
							catch
							{
								Log.Error("Couldn't stop the service {0} on {1}", sc.ServiceName, domain);
								error = true;
							}
						}
						return !error;
					}
					catch
					{
						throw;
					}
				}
			};
			object result;
			SystemUtils.Impersonate(domain, user, password, del_stop, out result);
		}	//StopRemoteService()

		public static bool IsRemoteServiceExist(string domain, string user, string password, 
			string service_name)
		{
			object result;
			//service exist?
			SystemUtils.ImpersonateExecuteDelegate del_exists = delegate()
			{//Impersonate and run!
				try
				{
					using (ServiceController sc = new ServiceController(service_name, domain))
					{
						switch (sc.Status)
						{
							default:
								break;
						}
					}
				}
				catch(Exception)
				{
					return false;
				}
				return true;
			};

			SystemUtils.Impersonate(domain, user, password, del_exists, out result);
			// The cast expects result to hold the delegate's bool and throws if it holds null or
			// another type.
			return (bool)result;
		}	//EOM IsRemoteServiceExist()
		#endregion

		/// <summary>
		/// Returns false when the control manager cannot be opened with create rights or when
		/// CreateService fails; no Win32 error code is surfaced. A null dependency array throws
		/// before any handle is opened; an empty one is encoded as a lone terminator.
		/// </summary>
		public static bool InstallServiceEx(string svc_path, string svc_name, string svc_display_name, string[] svc_dependencies, bool interact_with_desktop, StartType start_type)
		{
			if (svc_dependencies == null)
				throw new Exception("InstallServiceEx failed: service dependencies cannot be null");
			try
			{
				IntPtr hSCM = OpenSCManager(null, null, (int)(ServiceControlManagerType.CreateService));
				if (hSCM != IntPtr.Zero)
				{
					// Dependencies are packed into the Win32 multi-string form, each name followed
					// by a null character and one extra null at the end, so {"A","BC"} becomes
					// A\0BC\0\0.
					List<char> dependencies = new List<char>();
					foreach (string svc_dependency in svc_dependencies)
					{
						dependencies.AddRange(svc_dependency.ToCharArray());
						dependencies.Add('\0');
					}
					dependencies.Add('\0');

					// Created as an own-process service, optionally flagged as interactive with
					// the desktop; start_type's numeric value (2, 3 or 4) becomes the start type
					// and svc_path the binary path.
					IntPtr hService = CreateService(hSCM, svc_name, svc_display_name, (int)ServiceAccessType.AllAccess, (int)ServiceType.Win32OwnProcess | (interact_with_desktop ? (int)ServiceType.InteractiveProcess : 0), (int)start_type, 0x1, svc_path, null, 0, dependencies.ToArray(), null, null);
					// The manager handle is closed right after the create call; the service
					// handle, if any, is closed separately below.
					CloseServiceHandle(hSCM);

					if (hService == IntPtr.Zero)
						return false;

					CloseServiceHandle(hService);
					return true;
				}

				return false;
			}
			catch (Exception)
			{
				throw;
			}
		}	//EOM InstallServiceEx()

		/// <summary>
		/// Uses the same open, configure and close sequence as SetServiceStartupType, but only the
		/// dependency list carries a new value.
		/// </summary>
		public static bool SetServiceDependencies(string svc_name, string[] svc_dependencies)
		{
			bool ret = true;

			if (svc_dependencies == null)
				throw new Exception("InstallServiceEx failed: service dependencies cannot be null");

			try
			{
				List<char> dependencies = new List<char>();
				foreach (string svc_dependency in svc_dependencies)
				{
					dependencies.AddRange(svc_dependency.ToCharArray());
					dependencies.Add('\0');
				}
				dependencies.Add('\0');

				IntPtr hSCM = OpenSCManager(null, null, (int)ServiceControlManagerType.AllAccess);
				if (hSCM == IntPtr.Zero)
				{
					ret = false;
				}
				else
				{
					IntPtr hService = OpenService(hSCM, svc_name, (int)ServiceAccessType.AllAccess);
					if (hService == IntPtr.Zero)
					{
						ret = false;
					}
					else
					{
						// A zero return means ChangeServiceConfig failed; the handles are still
						// closed below and false is returned.
						if (draritecWinServiceTools.ChangeServiceConfig(hService, 
							unchecked((uint)(-1)), //nServiceType 
							unchecked((uint)(-1)), //nStartType 
							unchecked((uint)(-1)), //nErrorControl 
							null, //lpBinaryPathName 
							null, //lpLoadOrderGroup
							IntPtr.Zero,//lpdwTagId 
							dependencies.ToArray(),//lpDependencies
							null,//lpServiceStartName
							null,//lpPassword
							null)//lpDisplayName
							== 0)
						{//Error...
							ret = false;
						}

						draritecWinServiceTools.CloseServiceHandle(hService);
					}
					draritecWinServiceTools.CloseServiceHandle(hSCM);
				}

				return ret;
			}
			catch (Exception)
			{
				throw;
			}
		}	//EOM SetServiceDependencies()

		/// <summary>
		/// Only nStartType carries a new value: startup_type's number (2 automatic, 3 manual, 4
		/// disabled), with the same filler arguments as SetServiceDependencies and null
		/// dependencies.
		/// </summary>
		public static bool SetServiceStartupType(string svc_name, StartType startup_type)
		{
			bool ret = true;
			try
			{
				IntPtr hSCM = OpenSCManager(null, null, (int)ServiceControlManagerType.AllAccess);
				if (hSCM == IntPtr.Zero)
				{
					ret = false;
				}
				else
				{
					IntPtr hService = OpenService(hSCM, svc_name, (int)ServiceAccessType.AllAccess);
					if (hService == IntPtr.Zero)
					{
						ret = false;
					}
					else
					{
						if (draritecWinServiceTools.ChangeServiceConfig(hService, 
							unchecked((uint)(-1)), //nServiceType 
							(uint)startup_type, //nStartType 
							unchecked((uint)(-1)), //nErrorControl 
							null, //lpBinaryPathName 
							null, //lpLoadOrderGroup
							IntPtr.Zero,//lpdwTagId 
							null,//lpDependencies
							null,//lpServiceStartName
							null,//lpPassword
							null)//lpDisplayName
							== 0)
						{//Error...
							ret = false;
						}

						draritecWinServiceTools.CloseServiceHandle(hService);
					}
					draritecWinServiceTools.CloseServiceHandle(hSCM);
				}

				return ret;
			}
			catch (Exception)
			{
				throw;
			}
		}	//EOM SetServiceStartupType()

		/// <summary>
		/// Writes the DelayedAutoStart DWORD (1 or 0) under the service's registry key instead of
		/// calling a Win32 API. Any failure returns false, including a missing key: OpenSubKey then
		/// returns null, SetValue throws, and the catch absorbs it.
		/// </summary>
		public static bool SetServiceAutomaticDelayedStartup(string svc_name, bool delayed)
		{
			try
			{
				RegistryKey rk = Registry.LocalMachine.OpenSubKey(
					string.Format(@"SYSTEM\CurrentControlSet\Services\{0}", svc_name),
					true);

				rk.SetValue("DelayedAutoStart", (delayed ? 1 : 0),RegistryValueKind.DWord);
				rk.Close();

				return true;
			}
			catch
			{
				return false;
			}
		}	//EOM SetServiceAutomaticDelayedStartup()

		/// <summary>
		/// Installs three identical failure actions, so the first, second and later failures all
		/// trigger action after delay. The structure itself is marshaled by ref, but the action
		/// array must live in unmanaged memory for ChangeServiceConfig2.
		/// </summary>
		public static bool SetServiceFailureActions(string svc_name, ServiceActionType action, int delay, int reset_period)
		{
			bool ret = true;
			try
			{
				IntPtr hSCM = OpenSCManager(null, null, (int)ServiceControlManagerType.AllAccess);
				if (hSCM == IntPtr.Zero)
				{
					ret = false;
				}
				else
				{
					IntPtr hService = OpenService(hSCM, svc_name, (int)ServiceAccessType.AllAccess);
					if (hService == IntPtr.Zero)
					{
						ret = false;
					}
					else
					{
						SERVICE_FAILURE_ACTIONS sfa;
						SERVICE_ACTION[] saActions = new SERVICE_ACTION[3];
						sfa.dwResetPeriod = reset_period;
						sfa.lpRebootMsg = "";
						sfa.lpCommand = "";
						sfa.cActions = saActions.Length;
						saActions[0].Delay = delay;
						saActions[0].SCActionType = action;
						saActions[1].Delay = delay;
						saActions[1].SCActionType = action;
						saActions[2].Delay = delay;
						saActions[2].SCActionType = action;
						// Each SERVICE_ACTION marshals to 8 bytes, so three entries need 24 bytes;
						// the buffer is freed right after the call, whether or not the call
						// succeeded.
						IntPtr ptr = Marshal.AllocHGlobal((Marshal.SizeOf(new SERVICE_ACTION())) * saActions.Length);
						if (ptr == IntPtr.Zero)
						{
							ret = false;
						}
						else
						{
							CopyMemory(ptr, saActions, (Marshal.SizeOf(new SERVICE_ACTION())) * saActions.Length);
							sfa.lpsaActions = ptr;
							if (ChangeServiceConfig2(hService, 2, ref sfa) == 0)//SERVICE_CONFIG_FAILURE_ACTIONS 
							{//Error...
								ret = false;
							}
							Marshal.FreeHGlobal(ptr);
						}

						draritecWinServiceTools.CloseServiceHandle(hService);
					}
					draritecWinServiceTools.CloseServiceHandle(hSCM);
				}

				return ret;
			}
			catch (Exception)
			{
				throw;
			}
		}	//EOM SetServiceFailureActions()

		/// <summary>
		/// Opens the manager with generic write and the service with only the delete right. Returns
		/// false if either open fails or DeleteService returns zero; a nonzero result means the
		/// service was marked for deletion.
		/// </summary>
		public static bool UnInstallServiceEx(string svc_name)
		{
			int GENERIC_WRITE = 0x40000000;
			IntPtr hSCM = OpenSCManager(null, null, GENERIC_WRITE);
			if (hSCM != IntPtr.Zero)
			{
				const int DELETE = 0x00010000;
				IntPtr hService = OpenService(hSCM, svc_name, DELETE);
				CloseServiceHandle(hSCM);
				if (hService != IntPtr.Zero)
				{
					int result = DeleteService(hService);
					CloseServiceHandle(hService);
					if (result != 0)
						return true;
					else
						return false;
				}
				else
					return false;
			}
			else
				return false;
		}	//EOM UnInstallServiceEx()

		/// <summary>
		/// Values are cast straight to the Win32 start type by InstallServiceEx and
		/// SetServiceStartupType.
		/// </summary>
		public enum StartType
		{
			Automatic = 2,
			Manual = 3,
			Disabled = 4
		}

		/// <summary>
		/// Grants Authenticated Users the rights to start, stop, pause, continue, query and
		/// interrogate the service by adding one allow entry to its existing DACL. Reading Status
		/// before the try makes an unknown service name throw to the caller instead of returning
		/// false. Returns false if reading or writing the security descriptor fails.
		/// </summary>
		public static bool AllowUsersToStartStopService(string svc_name)
		{
			ServiceController sc = new ServiceController(svc_name);
			switch (sc.Status)
			{
				default:
					break;
			}

			try
			{
                byte[] cur_dacl = new byte[0];
				uint buff_size_needed;
                // The first call, with an empty buffer, is expected to fail and report the needed
                // size in buff_size_needed; error 122 or 0 leads to a second call with a buffer of
                // exactly that size, and any other error returns false.
                bool success = QueryServiceObjectSecurity(
					sc.ServiceHandle, SecurityInfos.DiscretionaryAcl, cur_dacl, 0, out buff_size_needed);
				if (!success)
				{
					int lastError = Marshal.GetLastWin32Error();
					// NOTE: ERROR_INSUFFICIENT_BUFFER = 122
					if (lastError == 122 || lastError == 0) 
					{
						//Resize the buffer to the minimum size required
                        cur_dacl = new byte[buff_size_needed];
                        success = QueryServiceObjectSecurity(
							sc.ServiceHandle, SecurityInfos.DiscretionaryAcl, cur_dacl, buff_size_needed, out buff_size_needed);
					}
					else
					{
						return false; 
					}
				}

				if (!success)
					return false;

				//--------------
				//Prepare the DACL to change
				//--------------
				RawSecurityDescriptor psd = new RawSecurityDescriptor(cur_dacl, 0);
				// The bytes from the query form a self-relative descriptor, so
				// RawSecurityDescriptor parses them directly and exposes the DACL for editing.
				RawAcl pacl = psd.DiscretionaryAcl;
				const int SERVICE_START = 0x10;
				const int SERVICE_STOP = 0x20;

				const int ACCESS_TYPE = SERVICE_START | SERVICE_STOP;
				
                // The existing entries are kept, and a new allow entry is added for the
                // Authenticated Users SID.
                DiscretionaryAcl dacl = new DiscretionaryAcl(false, false, pacl);
                SecurityIdentifier authenticated_users_sid = new SecurityIdentifier(
                    WellKnownSidType.AuthenticatedUserSid, null);
                // The mask is QueryConfig 0x1, QueryStatus 0x4, PauseContinue 0x40 and Interrogate
                // 0x80 plus SERVICE_START 0x10 and SERVICE_STOP 0x20, giving 0xF5.
                dacl.AddAccess(AccessControlType.Allow, authenticated_users_sid, (int)(ServiceAccessType.QueryConfig | 
                    ServiceAccessType.QueryStatus | ServiceAccessType.PauseContinue | ServiceAccessType.Interrogate) | ACCESS_TYPE, InheritanceFlags.None, PropagationFlags.None);

				// The edited DACL is serialized and reparsed as a RawAcl, the type the
				// descriptor's DiscretionaryAcl property takes; the whole descriptor is then
				// serialized, and only its DACL is applied, as selected by
				// SecurityInfos.DiscretionaryAcl.
				byte[] dacl_bytes = new byte[dacl.BinaryLength];
				dacl.GetBinaryForm(dacl_bytes, 0);
				psd.DiscretionaryAcl = new RawAcl(dacl_bytes, 0);

				byte[] final_security_descriptor = new byte[psd.BinaryLength];
				psd.GetBinaryForm(final_security_descriptor, 0);
				//--------------
				
				success = SetServiceObjectSecurity(
					sc.ServiceHandle, SecurityInfos.DiscretionaryAcl, final_security_descriptor);
				
				if (!success)
					return false;

				return true;
			}
			finally
			{
				// sc is closed on every path out of the try, including the early false returns.
				if (sc != null)
				{
					sc.Close();
				}
			}
		}//EOM AllowUsersToStartStopService()

		#endregion
	}	//class draritecWinServiceTools
}	//namespace DRARITEC.WinService
