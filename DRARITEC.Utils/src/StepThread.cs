using System.Threading;

namespace DRARITEC
{
    /// <summary>
    /// A SafeThread that reruns start every Interval ms until Terminate is set. Terminate ends the
    /// loop only after the current start returns.
    /// </summary>
    public class StepThread : SafeThread
    {
        private StepSleep step_sleep;
        private ManualResetEvent terminate = new ManualResetEvent(false);

        public StepThread(ThreadStart start, int interval)
            : base(start)
        {
            // The schedule starts at construction, not at Start. If the two are far apart, call
            // Resync just before Start or the early passes run back to back.
            step_sleep = new StepSleep(interval);
        }

        public StepThread(ParameterizedThreadStart start, int interval)
            : base(start)
        {
            step_sleep = new StepSleep(interval);
        }

        public override string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;
                // Keeps the StepSleep log prefix in step with the thread name.
                step_sleep.Name = value;
            }
        }

        /// <summary>
        /// To stop the thread, set the <see cref="Terminate"/> <see cref="ManualResetEvent"/></summary>
        public ManualResetEvent Terminate { get { return terminate; } }
        /// <summary>
        /// To change the wake-up interval, set the <see cref="Interval"/> property</summary>
        public int Interval
        {
            get
            {
                return step_sleep.Interval;
            }
            set
            {
                step_sleep.Interval = value;
            }
        }
        /// <summary>
        /// To change the behaviour when loosing iterations, set <see cref="SkipLostIterations"/> property</summary>
        public bool SkipLostIterations
        {
            get
            {
                return step_sleep.SkipLostIterations;
            }
            set
            {
                step_sleep.SkipLostIterations = value;
            }
        }

        /// <summary>
        /// Resynchronize the timer to current time
        /// </summary>
        public void Resync()
        {
            step_sleep.Resync();
        }
        /// <summary>
        /// Force the thread to trigger immediately
        /// </summary>
        public void TriggerImmediate()
        {
            step_sleep.AbortSleep();
        }

        protected override bool ThreadIteration()
        {
            // Waits until the next tick, a TriggerImmediate or Terminate; a set Terminate returns false and ends the
            // loop. An Interval of 0 or less gives a zero wait, so passes run back to back.
            int signaled = WaitHandle.WaitAny(new WaitHandle[] { terminate, step_sleep.time_out }, step_sleep.NextTimeOut());
            if (signaled == 1) step_sleep.time_out.Reset();
            return signaled != 0;
        }
    }
}
