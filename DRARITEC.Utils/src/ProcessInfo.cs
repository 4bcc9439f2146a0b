using System;
using System.IO;
using System.Linq;
using System.Management;

namespace DRARITEC
{
	/// <summary>
	/// Information about running processes
	/// </summary>
	public static class ProcessInfo
	{
		/// <summary>
		/// True when the process runs under the current user
		/// </summary>
		public static bool IsCurrentUserProcess(int pid)
		{
			if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				return GetUnixUid("/proc/" + pid) == GetUnixUid("/proc/self");
			}
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId = " + pid))
			{
				foreach (ManagementObject process in searcher.Get())
				{
					string[] owner = new string[2];
					if (Convert.ToInt32(process.InvokeMethod("GetOwner", owner)) == 0)
					{
						return string.Equals(owner[0], Environment.UserName, StringComparison.OrdinalIgnoreCase);
					}
				}
			}
			return false;
		}

		// Real user id from the "Uid:" line of /proc/[pid]/status
		private static string GetUnixUid(string proc_path)
		{
			return File.ReadAllLines(Path.Combine(proc_path, "status")).First(line => line.StartsWith("Uid:")).Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
		}
	}
}
