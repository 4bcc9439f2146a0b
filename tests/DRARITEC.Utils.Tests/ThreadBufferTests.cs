/*
 * Checks SafeThread restarts, StepThread pacing, StepSleep and DelayMonitor timing, and
 * CircularBuffer's fixed capacity.
 */
using System;
using System.Linq;
using System.Threading;
using DRARITEC;
using Xunit;

namespace DRARITEC.Tests
{
	public class ThreadBufferTests
	{
		[Fact]
		public void SafeThreadRestartsAfterAnExceptionUnlessTold()
		{
			int runs = 0;
			var t = new SafeThread(() => { if (++runs == 1) throw new InvalidOperationException("first"); }, "safe") { RestartOnExceptionDelay = 10 };
			t.Start();
			t.Join();
			// The first pass throws and is restarted after 10 ms. The second pass returns, so the
			// thread ends after two runs.
			Assert.Equal(2, runs);

			runs = 0;
			var once = new SafeThread(_ => { runs++; throw new InvalidOperationException("x"); }) { RestartOnException = false };
			once.Start();
			once.Join();
			Assert.Equal(1, runs);
		}

		[Fact]
		public void StepThreadRunsEachIntervalUntilTerminated()
		{
			int passes = 0;
			var third = new ManualResetEvent(false);
			var step = new StepThread(() => { if (Interlocked.Increment(ref passes) == 3) third.Set(); }, 20);
			step.Start();
			Assert.True(third.WaitOne(5000));
			step.Terminate.Set();
			step.Join();

			var second = new ManualResetEvent(false);
			int n = 0;
			var slow = new StepThread(() => { if (++n == 2) second.Set(); }, 60000);
			slow.Start();
			slow.TriggerImmediate();
			// With a 60 s interval, two passes within 5 s means one ran at start and one ran on
			// the trigger.
			Assert.True(second.WaitOne(5000));
			slow.Terminate.Set();
			slow.Join();
			Assert.Equal(2, n);
		}

		[Fact]
		public void StepSleepAndDelayMonitor()
		{
			var sleep = new StepSleep(10000, "s");
			Assert.InRange(sleep.NextTimeOut(), 9000, 10000);
			sleep.AbortSleep();
			Assert.True(sleep.Sleep());

			using (new DelayMonitor(10000, new TimeoutException())) { }
			var late = new DelayMonitor(0, new TimeoutException());
			Thread.Sleep(20);
			// The 0 ms limit is already passed, so the first Dispose throws the given exception
			// and the second does not.
			Assert.Throws<TimeoutException>(() => late.Dispose());
			late.Dispose();
		}

		[Fact]
		public void CircularBufferWrapsAndIsAllOrNothing()
		{
			var buf = new CircularBuffer(8);
			byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
			byte[] read = new byte[8];
			// Capacity 8: 6 bytes fit, then a write of 3 is refused whole because only 2 are free.
			Assert.Equal(6, buf.Write(data, 0, 6));
			Assert.Equal(0, buf.Write(data, 0, 3));
			Assert.Equal(4, buf.Read(read, 0, 4));
			// Reading 4 freed space, so 5,6,7,8,9 fit and wrap past the end, leaving 7 stored.
			// Reading 8 then gets 0, and reading 7 succeeds.
			Assert.Equal(5, buf.Write(data, 4, 5));
			Assert.Equal(0, buf.Read(read, 0, 8));
			Assert.Equal(7, buf.Read(read, 0, 7));
			Assert.Equal(new byte[] { 5, 6, 5, 6, 7, 8, 9 }, read.Take(7));
			buf.Write(data, 0, 2);
			buf.Clear();
			Assert.Equal(0, buf.Count);
		}
	}
}
