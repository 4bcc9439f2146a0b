/*
 * Checks the rules Log applies to each message: the prefix stack, level filtering, repeat
 * suppression by %key% markers, argument formatting, format-error reporting and debug history.
 * Further tests cover MonthlyLogFile rotation, both when the file opens and while writing. They
 * also cover the remote log, whose HTTP reply sets the local level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DRARITEC;
using Xunit;

namespace DRARITEC.Tests
{
	public class LogRuleTests
	{
		[Fact]
		public void PrefixesRepeatsArgumentsAndHistory()
		{
			lts saved = Log.LogType;
			var lines = new List<string>();
			int me = Thread.CurrentThread.ManagedThreadId;
			// Log is global, so the callback keeps only this thread's entries and ignores whatever
			// else logs at the same time.
			Log.LogCallbackDelegate callback = (time, type, thread, text) => { if (thread == me) lines.Add(type + ":" + text); };
			Log.OnLog += callback;
			try
			{
				Log.LogType = lts.Warning;
				Log.PushPrefix("A");
				Log.PushPrefix("B");
				// Prefixes join as "A:B: ", a byte array is written as dotted hex and an exception
				// is written as its message.
				Log.Warning("x {0} {1}", new byte[] { 1, 2 }, new InvalidOperationException("bad"));
				Log.PopPrefix();
				Log.PopPrefix();
				// Info is below the Warning level and never reaches the callback.
				Log.Info("hidden");
				Log.Warning("%net%down");
				// A repeated text under the same %net% key is dropped. A new text under that key
				// passes, and the marker is removed from the output.
				Log.Warning("%net%down");
				Log.Warning("%net%up");
				// Two placeholders with one argument do not throw. Instead the call is logged as
				// an Error entry starting with LogFormatError, making four lines in all.
				Log.Warning("{0} {1}", 1);
				Assert.Equal(new[] { "Warning:A:B: x 01.02 bad", "Warning:netdown", "Warning:netup" }, lines.Take(3));
				Assert.StartsWith("Error:LogFormatError: ", lines[3]);
				Assert.Equal(4, lines.Count);

				// With KeepDebugHistory on, a Debug entry lands in History even though the level
				// stays at Warning. Clear empties History first.
				LogConfig.KeepDebugHistory = true;
				Log.Clear();
				Log.Debug("kept {0}", 5);
				Assert.Contains(Log.History, item => item.Text == "kept 5" && item.LogType == lt.Debug);
			}
			finally
			{
				LogConfig.KeepDebugHistory = false;
				Log.Clear();
				Log.OnLog -= callback;
				Log.LogType = saved;
			}
		}

		[Fact]
		public void MonthlyLogFileRollsOverExistingFilesAndDropsOldOnes()
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
			int roll_size = LogConfig.LogRollSize;
			try
			{
				// Two rotated files exist before the log opens, and the second is dated 40 days
				// back.
				File.WriteAllText(file + ".1", "older");
				File.WriteAllText(file + ".2", "ancient");
				File.SetLastWriteTime(file + ".2", DateTime.Now.AddDays(-40));
				// The roll size is saved above and restored in finally, because LogConfig is
				// shared by all tests.
				LogConfig.LogRollSize = 0;
				var log = new MonthlyLogFile(file);
				// Opening the log has already removed the old rotated file.
				Assert.False(File.Exists(file + ".2"));
				for (int i = 0; i <= 200; i++)
					log.Write("line " + i);
				log.Write("after");
				log.Close();
				Assert.Equal("older", File.ReadAllText(file + ".2"));
				Assert.Contains("line 200", File.ReadAllText(file + ".1"));
				Assert.Equal("after", File.ReadAllText(file).Trim());
				Assert.False(File.Exists(file + ".3"));
			}
			finally
			{
				LogConfig.LogRollSize = roll_size;
				foreach (string f in Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + "*"))
					File.Delete(f);
			}
		}

		[Fact]
		public void RemoteLogSendsEntriesAndTakesTheLevelBack()
		{
			lts saved = Log.LogType;
			var received = new ManualResetEvent(false);
			// The local server answers every request with "Debug".
			using (var http = new LocalHttp(ctx =>
			{
				// Entries are sent comma separated, and the comma inside the text is doubled, so
				// this string marks the second warning's arrival.
				if (new StreamReader(ctx.Request.InputStream).ReadToEnd().Contains(",Warning,to remote,, again"))
					received.Set();
				return "Debug";
			}))
			{
				try
				{
					Log.LogType = lts.Warning;
					Log.InitializeRemoteLog(http.Url + "log", 1, 0, 100);
					// The first entry goes out without a time stamp and the second with one.
					Log.TimeStamp = false;
					Log.Warning("first entry without a time stamp");
					Log.TimeStamp = true;
					Log.Warning("to remote, again");
					Assert.True(received.WaitOne(10000));
					Log.StopRemoteLog();
					// After StopRemoteLog the level is Debug, taken from the server's reply.
					Assert.Equal(lts.Debug, Log.LogType);
				}
				finally
				{
					Log.TimeStamp = true;
					Log.StopRemoteLog();
					Log.LogType = saved;
				}
			}
		}
	}
}
