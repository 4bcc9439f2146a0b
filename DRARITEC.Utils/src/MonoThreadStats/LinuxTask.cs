/*
 * Wraps one Linux thread under its process's task directory and turns its sched statistics into a
 * CPU share. Each Sample divides the growth of se.sum_exec_runtime by the wall-clock milliseconds
 * elapsed since the previous sample.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace DRARITEC.MonoThreadStats
{
	public class LinuxTask
	{
		public LinuxProcess Process;

		public int TaskId;
		public int ManagedThreadId;
		public string ManagedThreadName;

		string TaskPath;
		long LastSampleTime;
		public double CPUUsage;
		public double ExecRunTime = -1;

		public LinuxTask (LinuxProcess process, int task_id)
		{
			Process = process;
			TaskId = task_id;
			TaskPath = Process.ProcPath + "/task/" + TaskId;
		}

		public string Description
		{
			get
			{
				// ManagedThreadId stays 0 when no managed id was assigned, and the thread is then
				// listed by its OS thread id.
				if (ManagedThreadId != 0)
					return string.Format ("Managed {0} {1}", ManagedThreadId, ManagedThreadName);
				else
					return string.Format ("Unmanaged pid {0}", TaskId);
			}
		}

		public bool Exists
		{
			get { return File.Exists (TaskPath + "/sched"); }
		}

		Dictionary<string, double> Sched
		{
			get
			{
				// Keeps only "se." lines. The key is the text before the first space, and the
				// value is the text after the last space, parsed with invariant culture.
				return (from line in File.ReadAllLines (TaskPath + "/sched")
					where line.StartsWith ("se.")
					select new {
				name = line.Remove (line.IndexOf (' ')),
						value = double.Parse (line.Substring (line.LastIndexOf (' ')), System.Globalization.CultureInfo.InvariantCulture)
					}).ToDictionary (a => a.name, a => a.value);	
			}
		}

		public override string ToString ()
		{
			return string.Format ("TID={0}, ExecTime={1}", TaskId, Sched ["se.sum_exec_runtime"]);
		}

		internal void Sample ()
		{
			var last_time = LastSampleTime;
			var sched = Sched;
			LastSampleTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
			var time_diff = (LastSampleTime - last_time);
			var last_exec = ExecRunTime;
			ExecRunTime = sched ["se.sum_exec_runtime"];
			// The first sample only records the baseline. Example: if the runtime grows by 250
			// over 1000 ms, CPUUsage is 0.25.
			if (last_time == 0)
				return;
			CPUUsage = (ExecRunTime - last_exec) / time_diff;
		}
	}
}
