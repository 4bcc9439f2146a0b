/*
 * Checks Log under load and its file outputs: repeat keys from four threads at once, nested task
 * logs on one thread, and level filtering and size rolls in a LogFile. Parallel test runs are
 * turned off for the whole assembly, because these tests and the others change static Log and
 * NiniMap state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DRARITEC;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRARITEC.Tests
{
	public class LogTests
	{
		[Fact]
		public void DiscardKeysFromSeveralThreadsAtOnce()
		{
			lts saved = Log.LogType;
			string run = Guid.NewGuid().ToString("N");
			int logged = 0;
			// Counts entries carrying this run's id with Interlocked, because the callback runs on
			// all four threads.
			Log.LogCallbackDelegate callback = (time, type, thread, text) => { if (text.Contains(run)) Interlocked.Increment(ref logged); };
			Log.OnLog += callback;
			try
			{
				Log.LogType = lts.Warning;
				// Each thread logs 5000 distinct keys, so 4 × 5000 = 20000 entries pass in the
				// first round.
				var threads = Enumerable.Range(0, 4).Select(n => new Thread(() => { for (int i = 0; i < 5000; i++) Log.Warning("%" + run + n + "." + i + "%x"); })).ToList();
				threads.ForEach(t => t.Start());
				threads.ForEach(t => t.Join());
				// The second round repeats every key with the same text, so each entry is dropped
				// and the count stays at 20000. A key lost or doubled under contention would
				// change the count.
				for (int n = 0; n < 4; n++)
					for (int i = 0; i < 5000; i++)
						Log.Warning("%" + run + n + "." + i + "%x");
				Assert.Equal(20000, logged);
			}
			finally
			{
				Log.OnLog -= callback;
				Log.LogType = saved;
			}
		}

		[Fact]
		public void NestedTaskLogsOfOneThreadCloseTheFileAtTheLastStop()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), id = Guid.NewGuid().ToString();
			// Each task id becomes a file name inside a temporary folder.
			Log.TaskLogFilePattern = Path.Combine(dir, "{0}.log");
			try
			{
				// Two starts with the same id on one thread nest, and the file stays open until
				// the second stop.
				Log.StartTaskLog(id, true);
				Log.StartTaskLog(id);
				Log.StopTaskLog();
				Log.StopTaskLog();
				Assert.DoesNotContain(id, Log.ActiveTaskLogFiles);
				// Nothing is written between start and stop, and no file is left at the pattern
				// path. The folder must still exist, because the finally block deletes it without
				// checking.
				Assert.False(File.Exists(Path.Combine(dir, id + ".log")));
			}
			finally
			{
				Log.TaskLogFilePattern = null;
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void WritesEnabledLevelsToItsFileAndRolls()
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
			lts saved = Log.LogType;
			try
			{
				Log.InitializeLogFile(file);
				Log.LogType = lts.Warning;
				Log.Warning("shown {0}", 1);
				Log.Debug("hidden {0}", 2);
				// Setting LogFile to null releases the file so its text can be read.
				Log.LogFile = null;
				string text = File.ReadAllText(file);
				Assert.Contains("shown 1", text);
				Assert.DoesNotContain("hidden 2", text);

				// 202 lines against a roll size of 100 force at least one roll to .1. The live
				// file, written since the last roll, ends up smaller.
				LogFile log_file = new LogFile(file) { LogRollSize = 100 };
				for (int i = 0; i <= 201; i++)
					log_file.Write("line " + i);
				((IDisposable)log_file).Dispose();
				Assert.True(File.Exists(file + ".1"));
				Assert.True(new FileInfo(file).Length < new FileInfo(file + ".1").Length);

				// A rotated name that cannot be replaced stops the roll, not the logging.
				File.Delete(file + ".1");
				// A folder at the .1 name blocks the roll, yet the last line must still reach the
				// main file.
				Directory.CreateDirectory(file + ".1");
				log_file = new LogFile(file) { LogRollSize = 100 };
				for (int i = 0; i <= 201; i++)
					log_file.Write("again " + i);
				((IDisposable)log_file).Dispose();
				Assert.Contains("again 201", File.ReadAllText(file));
			}
			finally
			{
				Log.LogFile = null;
				Log.LogType = saved;
				File.Delete(file);
				// Depending on how the run ended, .1 may be a folder or a file, so both are
				// removed.
				if (Directory.Exists(file + ".1"))
					Directory.Delete(file + ".1");
				File.Delete(file + ".1");
			}
		}
	}
}
