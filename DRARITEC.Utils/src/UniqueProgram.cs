using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace DRARITEC
{
	/// <summary>
	/// Detects another running copy by process name alone, so an unrelated program with the same
	/// name also counts.
	/// </summary>
	public class UniqueProgram
	{
        public static bool AlreadyLaunched
        {
            get { return isAlreadyLaunched(); }
        }

        static private bool isAlreadyLaunched()
        {
            // get current process
            Process currentProcess = Process.GetCurrentProcess();

            // Loop all processes with the same name than us, and a different process ID, to find something
            // already running
            foreach (Process p in Process.GetProcesses())
                if (p.Id != currentProcess.Id && currentProcess.ProcessName.Equals(NameOf(p)))
                {
                    // Found it
                    return true;
                }

            // If we reach there, our process is the only instance
            return false;
        }

        // A process that ends during the scan has no name left to read (Mono then throws): it is not another copy.
        static string NameOf(Process p)
        {
            try { return p.ProcessName; }
            catch (InvalidOperationException) { return null; }
        }
	}
}
