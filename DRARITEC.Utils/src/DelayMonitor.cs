/*
 * Times a using block and reacts when it overruns. Both public constructors chain to the private
 * one, which records the start time and a deadline of start plus timeout. Dispose compares the
 * current time with that deadline. On overrun it logs the stored message and then throws the
 * stored exception, doing whichever of the two is set.
 */
using System;

namespace DRARITEC
{
    public class DelayMonitor : IDisposable
    {
        TimeSpan timeout;                
        string timeout_message;
        Exception timeout_exception;
        DateTime monitor_start;
        DateTime monitor_end;

        /// <summary>
        /// Both constructors chain here, so the clock starts when the monitor is created at the top
        /// of the using block, not when it is disposed.
        /// </summary>
        private DelayMonitor(TimeSpan timeout)
        {
            this.timeout = timeout;
            monitor_start = DateTime.Now;
            monitor_end = monitor_start + timeout;                       
        }

        public DelayMonitor(int timeout_ms, string timeout_message):this(TimeSpan.FromMilliseconds(timeout_ms))
        {
            this.timeout_message = timeout_message;
        }

        public DelayMonitor(int timeout_ms, Exception timeout_exception) : this(TimeSpan.FromMilliseconds(timeout_ms))
        {
            this.timeout_exception = timeout_exception;
        }
       
        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // disposedValue is set in the finally even when the timeout exception is thrown,
                // so a second Dispose neither logs nor throws again.
                try
                {
                    if (disposing)
                    {
                        // Trace end of execution                        
                        DateTime now = DateTime.Now;
                        if (now > monitor_end)
                        {
                            // The message is a format string where {0} is the configured timeout
                            // and {1} the elapsed time; a block taking 120 ms against an 80 ms
                            // limit logs about 120 ms for {1}.
                            if (!string.IsNullOrEmpty(timeout_message))
                                Log.Error(timeout_message, timeout, now - monitor_start);
                            if (timeout_exception != null) throw timeout_exception;
                        }                        
                    }
                }
                finally { disposedValue = true; }
            }
        }        

        private bool disposedValue = false;

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion        
    }
}
