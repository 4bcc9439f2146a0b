using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace DRARITEC.MonoThreadStats
{
    public class LinuxProcess
    {
        // 		The /proc/[pid]/stat and /proc/[pid]/statm tree are
        //		poorly formatted and change significantly between kernel
        //		versions, and are mainly provided for use by
        //		analysis/investigation tools targetting Linux
        //		distributions and specific kernel versions.

        public int ProcessId;
        public string ProcPath; // path of /proc/[pid]
                                // mapping linux thread Id (pid) => task holding the ManagedThreadId and name
        public Dictionary<int, LinuxTask> LinuxTasks = new Dictionary<int, LinuxTask>();
        public string ProcessExportFileName;
        /// <summary>
        /// Created in the static constructor for the running process.
        /// </summary>
        public static LinuxProcess CurrentProcess;

        static LinuxProcess()
        {
            // instance describing our own process
            CurrentProcess = new LinuxProcess();
        }

        public LinuxProcess()
            : this(Process.GetCurrentProcess().Id)
        {
        }

        public LinuxProcess(int process_id)
        {
            ProcessId = process_id;
            ProcPath = "/proc/" + process_id;
        }

        public IEnumerable<LinuxTask> GetTasks()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                return new LinuxTask[] { };

            // Each subdirectory of /proc/[pid]/task is named by a thread id.
            return from tid in Directory.EnumerateDirectories(ProcPath + @"/task")
                   select new LinuxTask(this, int.Parse(Path.GetFileName(tid)));
        }

        private void UpdateTasks(IEnumerable<int> tasks_id)
        {
            Dictionary<int, LinuxTask> tasks = new Dictionary<int, LinuxTask>();

            lock (LinuxTasks)
            {

                // Known tasks keep their recorded managed id and name; ids not seen before get a
                // new task with neither set.
                foreach (int tid in tasks_id)
                    try
                    {
                        tasks[tid] = LinuxTasks[tid];
                    }
                    catch (KeyNotFoundException)
                    {
                        tasks[tid] = new LinuxTask(this, tid);
                    }
            }

            // The dictionary is also the lock, which the caller holds: refill it, never replace it.
            LinuxTasks.Clear();
            foreach (KeyValuePair<int, LinuxTask> task in tasks)
                LinuxTasks[task.Key] = task.Value;

            // One line per task, as pid:tid:managedId:managedName.
            if (!string.IsNullOrEmpty(ProcessExportFileName))
                File.WriteAllLines(ProcessExportFileName, (from mt in LinuxTasks
                                                           select string.Format("{0}:{1}:{2}:{3}", ProcessId, mt.Key, mt.Value.ManagedThreadId, mt.Value.ManagedThreadName)).ToArray());
        }

        public void Sample()
        {
            lock (LinuxTasks)
            {
                // Iterates over a copy so entries can be removed inside the loop.
                foreach (LinuxTask task in LinuxTasks.Values.ToArray())
                {
                    if (!task.Exists)
                        LinuxTasks.Remove(task.TaskId);
                    else
                        task.Sample();
                }
            }
        }

        public override string ToString()
        {
            return string.Join("\n", (from t in GetTasks() select t.ToString()));
        }

        // Start function to be used at the start of a managed thread
        public void LinuxStart(Thread managed_thread)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                managed_thread.Start();
                return;
            }

            lock (LinuxTasks)
            {

                int[] existing_tasks = (from t in GetTasks() select t.TaskId).ToArray();

                // start the thread, so that a new task appears
                managed_thread.Start();

                int[] new_tasks = (from t in GetTasks() select t.TaskId).ToArray();

                // hopefully new_tasks minus existing_tasks contains the new TID of interest
                int new_tid = new_tasks.Except(existing_tasks).Single();
                // extra step: register thread to TID
                LinuxTask new_task = new LinuxTask(CurrentProcess, new_tid);
                new_task.ManagedThreadId = managed_thread.ManagedThreadId;
                new_task.ManagedThreadName = managed_thread.Name;
                LinuxTasks[new_tid] = new_task;
                UpdateTasks(new_tasks);

                Console.WriteLine("registered Managed thread {0}/{1} as task {2}",
                    managed_thread.Name, managed_thread.ManagedThreadId, new_tid);
            }
        }
    }
}
