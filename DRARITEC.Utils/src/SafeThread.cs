using System;
using System.Threading;

namespace DRARITEC
{
    /// <summary>
    /// Wraps a Thread whose body reruns the start delegate after exceptions and, in subclasses, for
    /// each ThreadIteration that returns true.
    /// </summary>
    public class SafeThread
    {
        private Thread thread;

        /// <summary>
        /// Out primary gateway to actual .NET Thread
        /// </summary>
        public Thread Thread
        {
            get { return thread; }
        }

        /// <summary>
        /// Whether to restart the thread 
        /// on unhandled exception automatically
        /// </summary>
        public bool RestartOnException = true;

        /// <summary>
        /// Delay for restart for the thread
        /// </summary>
        public int RestartOnExceptionDelay = 100;

        /// <summary>
        /// We don't call the real Thread constructor, so we need to initialize it in another way
        /// </summary>
        private SafeThread(Thread thread)
        {
            this.thread = thread;
        }

        /// <summary>
        /// Our constructors, all initializing .NET's thread 
        /// with the same parameters where applicable
        /// and all including the whole thread function,
        /// so it can be restarted
        /// </summary>
        public SafeThread(ThreadStart start, string name=null)
        {
            // start runs once per pass. After a normal return or a fatal error, the loop continues
            // only if ThreadIteration returns true; a restart sets first again and skips that
            // check.
            thread = new Thread(()=>
            {
                bool first = true;
                // Restart loop
                while (first || ThreadIteration())
                {
                    first = false;
                    try
                    {
                        // Run the thread function
                        start();
                    }
                    // Do nothing when being aborted ("terminated")
                    catch (ThreadAbortException){ 
                        // The runtime re-raises ThreadAbortException at the end of this catch, so
                        // the thread ends here in any case. Aborts during ThreadIteration fall
                        // outside this try and are not logged.
                        ThreadAborted();
                        break;
                    }
                    catch (Exception err)
                    {
                        // On exception, decide what to do
                        if (RestartOnException)
                        {
                            // RestartOnException and RestartOnExceptionDelay are read at each
                            // failure, so changes take effect on the next exception.
                            RespawnError(err);
                            // Delay a little
                            if (RestartOnExceptionDelay>0) 
                                Thread.Sleep(RestartOnExceptionDelay);
                            // Set the "first" flag again, 
                            // so the loop would build the thread anew in the same thread
                            first = true;
                        }
                        else
                        {
                            // With the base ThreadIteration returning false, the thread then ends;
                            // a subclass returning true keeps calling start.
                            FatalError(err);
                        }
                    }
                }
            });
            if (name != null)
            {
                // Give it a name if we have one
                thread.Name = name;
            }
        }

        /// <summary>
        /// These are exactly the same as above,
        /// but for ParameterizedThreadStart, not ThreadStart
        /// </summary>
        public SafeThread(ParameterizedThreadStart start, string name=null)
        {
            thread = new Thread(new ParameterizedThreadStart(
                delegate(object obj)
                {
                    bool first = true;
                    // Restart loop
                    while (first || ThreadIteration())
                    {
                        first = false;
                        try
                        {
                            // Run the thread function...
                            start(obj);
                        }
                        // Swallow ThreadAbortExceptions (on app exit)
                        catch (ThreadAbortException)
                        { 
                            ThreadAborted();
                            break;
                        }
                        catch (Exception err)
                        {
                            // On exception, decide what to do
                            if (RestartOnException)
                            {
                                RespawnError(err);
                                // Delay a little
                                if (RestartOnExceptionDelay>0) 
                                    Thread.Sleep(RestartOnExceptionDelay);
                                // Set the "first" flag again, 
                                // so the loop would build the thread anew in the same thread
                                first = true;
                            }
                            else
                            {
                                FatalError(err);
                            }
                        }
                    }
                }
            ));

            if (name != null)
            {
                // Give it a name if we have one
                Name = name;
            }
        }

        #region Trivial mappings until we can get them via inheritance :(
        public virtual string Name
        {
            get { return thread.Name; }
            // A Thread's name can be set only once; a second set throws InvalidOperationException.
            set { thread.Name = value; }
        }
        public bool IsBackground
        {
            get { return thread.IsBackground; }
            set { thread.IsBackground = value; }
        }
        public void Start() { thread.Start(); }
        public void Abort() { thread.Abort(); }
        public void Join() { thread.Join(); }
        public void Join(int millisecondsTimeout) { thread.Join(millisecondsTimeout); }

        #endregion

        /// <summary>
        /// Called between passes on the worker thread, where true runs start again. The base
        /// returns false, so start runs once apart from restarts.
        /// </summary>
        protected virtual bool ThreadIteration()
        {
            return false;
        }

        private void RespawnError(Exception ex)
        {
            Log.Error("Error occured in thread {0}, it will be respawned in {1} ms : {2}\n{3}",
                thread.Name, RestartOnExceptionDelay, ex, ex.StackTrace);
        }

        private void FatalError(Exception ex)
        {
            Log.Error("Fatal error occured in thread {0} : {1}", 
                thread.Name, ex);
        }

        private void ThreadAborted()
        {
            Log.Info("Thread {0} aborted",
                thread.Name);
        }
    }
}
