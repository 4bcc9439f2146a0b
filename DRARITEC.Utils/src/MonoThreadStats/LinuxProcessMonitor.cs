/*
 * Reads a text file that maps Linux thread ids to managed thread ids and names into a shared
 * per-process map, then prints CPU figures for each thread. LoadInfoFile must run before
 * DumpUsage, which samples each process and prints one line per task.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace DRARITEC.MonoThreadStats
{
	public class LinuxProcessMonitor
	{
		Dictionary<int, LinuxProcess> Processes = new Dictionary<int, LinuxProcess> ();

		public LinuxProcessMonitor ()
		{
		}

		public void LoadInfoFile (string info_file_name)
		{
			if (!File.Exists (info_file_name))
				return;
			var text_data = File.ReadAllLines (info_file_name);
			foreach (var item in text_data)
			{
				// Each line has the form pid:tid:managed-id:name. A name containing a colon is cut
				// at that colon, and a short line or a non-numeric id throws and stops the load.
				var chunks = item.Split (new [] { ':' });
				var pid = int.Parse (chunks [0]);
				var tid = int.Parse (chunks [1]);
				var managed_id = int.Parse (chunks [2]);
				var thread_name = chunks [3];
				LinuxProcess process;
				try {
					process = Processes [pid];
				} catch (KeyNotFoundException) {
					process = new LinuxProcess (pid);
					Processes [pid] = process;
				}

				LinuxTask task;
				try {
					task = process.LinuxTasks [tid];
				} catch (KeyNotFoundException) {
					task = new LinuxTask (process, tid);
				}

				task.ManagedThreadId = managed_id;
				task.ManagedThreadName = thread_name;
				// A repeated pid:tid pair reuses the task and overwrites its managed id and name.
				process.LinuxTasks [tid] = task;
			}
		}

		public void DumpUsage ()
		{
			foreach (var process in Processes.Values)
			{
				process.Sample ();
				foreach (var task in process.LinuxTasks.Values)
				{
					// CPUUsage is a fraction, printed times 100 as a percentage.
					Console.WriteLine ("Task {0} : CPU {1:f2} % {2}", task.Description, task.CPUUsage * 100, task.ExecRunTime);
				}
			}
		}
	}
}
