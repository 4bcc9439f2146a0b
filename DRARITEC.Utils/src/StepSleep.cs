using System;
using System.Threading;

namespace DRARITEC
{
    public class StepSleep
    {
        /// <summary>
        /// Deadline of the latest scheduled tick, in ms; Ticks are 100 ns, hence the division by
        /// TimeSpan.TicksPerMillisecond.
        /// </summary>
        private long last_ticks_ms;
        private int interval_ms;
        private bool skip_lost_iterations;

        public StepSleep(int interval_ms, string name)
            : this(interval_ms)
        {
            Name = name;
        }

        public string Name = string.Empty;

        internal ManualResetEvent time_out = new ManualResetEvent(false);

        public StepSleep(int interval_ms)
        {
            this.interval_ms = interval_ms;
            Resync();
        }

        /// <summary>
        /// To be called after a long operation that has caused the thread to skip or loose iterations
        /// </summary>
        public void Resync()
        {
            last_ticks_ms = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }

        public int Interval { get { return interval_ms; } set { interval_ms = value; } }

        public bool SkipLostIterations { get { return skip_lost_iterations; } set { skip_lost_iterations = value; } }

        /// <summary>
        /// Calculate the number of milliseconds till next timeout
        /// taking into account the interval and the last timeout 
        /// returned. This way the loop can compensate for lost
        /// time usign this method to calculate the next sleep time.
        /// </summary>
        public int NextTimeOut()
        {
            // Each call advances the deadline by one interval, or by the lost multiple when
            // skipping. With interval 100, a call 5 ms after the previous deadline waits 95 ms.
            if (interval_ms > 0)
            {
                int delta_ms = (int)(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - last_ticks_ms);
                if (delta_ms >= 0)
                {
                    int next_interval = interval_ms;
                    if (SkipLostIterations)
                    {
                        int lost_iterations = delta_ms / interval_ms;
                        if (lost_iterations > 0)
                        {
                            // Intervals of 10 ms or less log nothing, here and below.
                            if (interval_ms > 10)
                            {
                                Log.Warning(Name + ": lost {0} iterations", lost_iterations);
                            }
                            // With interval 100 and delta 350, 3 iterations are lost, the deadline
                            // moves 300 ms, and the call returns 0 once instead of three times.
                            next_interval = interval_ms * lost_iterations;
                        }
                    }
                    last_ticks_ms += next_interval;
                    if (delta_ms < next_interval)
                    {
                        return next_interval - delta_ms;
                    }
                }
                else
                {
                    // When called before the previous deadline, as after a forced wake, it waits
                    // out the remainder without advancing the deadline.
                    return -delta_ms;
                }

                if (interval_ms > 10)
                {
                    Log.Error(Name + ": wse are late, skip (delta = {0}, interval = {1})", delta_ms, interval_ms);
                }
            }

            return 0;
        }

        public void AbortSleep()
        {
            time_out.Set();
        }

        /// <summary>
        /// Sleep the thread until the interval has passed
        /// or the timer was forced
        /// </summary>
        public bool Sleep()
        {
            // A forced wake resets the event and keeps the deadline set by NextTimeOut, so the
            // next Sleep waits only the rest of it. An AbortSleep before Sleep makes the next
            // Sleep return true at once.
            bool forced = time_out.WaitOne(NextTimeOut());
            if (forced)
            {
                time_out.Reset();
            }
            return forced;
        }
    }
}
