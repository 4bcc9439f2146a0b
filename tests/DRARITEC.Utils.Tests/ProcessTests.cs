/*
 * Checks Linux-specific process helpers. A SafeThread started with LinuxStart writes a
 * pid:tid:managed-id:name line to the export file, which LinuxProcessMonitor reads back to report
 * usage. The process summary must still format under a comma-decimal culture. UniqueProgram must
 * notice a second process with the same name while other processes start and end.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DRARITEC;
using DRARITEC.MonoThreadStats;
using Xunit;

namespace DRARITEC.Tests
{
	public class ProcessTests
	{
		[Fact]
		public void LinuxStartRegistersTheThreadTaskForTheMonitor()
		{
			string export = Path.GetTempFileName();
			var release = new ManualResetEvent(false);
			// The thread blocks on release until the finally block sets it, so it stays alive and
			// idle while it is inspected.
			var thread = new SafeThread(() => release.WaitOne(), "probe");
			TextWriter out_writer = Console.Out;
			LinuxProcess.CurrentProcess.ProcessExportFileName = export;
			var tasks = LinuxProcess.CurrentProcess.LinuxTasks;
			try
			{
				thread.LinuxStart();
				// Sample and LinuxStart lock this dictionary, so it stays the same object.
				Assert.Same(tasks, LinuxProcess.CurrentProcess.LinuxTasks);
				// The export line splits into pid, Linux thread id, managed thread id and name, so
				// parts[1] is the TID shown by ToString.
				string[] parts = File.ReadAllLines(export).Single(l => l.EndsWith(":probe")).Split(':');
				Assert.Equal(Process.GetCurrentProcess().Id.ToString(), parts[0]);
				Assert.Equal(thread.Thread.ManagedThreadId.ToString(), parts[2]);
				Assert.Contains("TID=" + parts[1] + ", ExecTime=", LinuxProcess.CurrentProcess.ToString());

				var output = new StringWriter();
				Console.SetOut(output);
				// Console output is redirected because DumpUsage writes its report there. The
				// blocked thread shows 0.00 % CPU.
				var monitor = new LinuxProcessMonitor();
				monitor.LoadInfoFile(export);
				monitor.DumpUsage();
				Assert.Contains("Task Managed " + parts[2] + " probe : CPU 0.00 %", output.ToString());
			}
			finally
			{
				Console.SetOut(out_writer);
				LinuxProcess.CurrentProcess.ProcessExportFileName = null;
				release.Set();
				// The event is released first and the thread joined afterwards, since otherwise
				// the join would wait forever.
				thread.Join();
				File.Delete(export);
			}
		}

		[Fact]
		public void TaskRunTimesReadUnderACommaDecimalCulture()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// fr-FR uses a comma as its decimal separator, and ToString must still produce the
			// task summary.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
			try
			{
				Assert.Contains(", ExecTime=", LinuxProcess.CurrentProcess.ToString());
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void AnotherProcessWithTheSameNameCounts()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			// A copy of /bin/sleep under this process's name looks like a second instance of the
			// program for 30 seconds.
			string twin = Path.Combine(dir, Process.GetCurrentProcess().ProcessName);
			File.Copy("/bin/sleep", twin);
			Process child = Process.Start(new ProcessStartInfo(twin, "30") { UseShellExecute = false });
			// Short-lived processes end while the scan runs.
			var churn = new Thread(() => { for (int i = 0; i < 100; i++) Process.Start(new ProcessStartInfo("/bin/true") { UseShellExecute = false }).WaitForExit(); });
			churn.Start();
			try
			{
				// AlreadyLaunched is queried over and over while the churn thread runs, and it
				// must stay true even when a listed process ends mid-scan.
				while (churn.IsAlive)
					Assert.True(UniqueProgram.AlreadyLaunched);
			}
			finally
			{
				churn.Join();
				// The copy is killed and awaited before the folder holding its executable is
				// deleted.
				child.Kill();
				child.WaitForExit();
				Directory.Delete(dir, true);
			}
		}
	}
}
