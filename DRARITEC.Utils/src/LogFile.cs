/*
 * Writes log lines to a text file and rolls the file over when it grows too large. Assigning
 * LogFileName closes the current writer through the Writer property, creates the folder and opens
 * the new file for appending. Assigning null only closes the writer, and that is all Close and
 * disposal do. Write serializes callers on the instance lock and writes one line, then calls
 * Flush. On every 201st call, Flush compares the file size with LogRollSize and shifts the old
 * copies up one number. LogItem is a serializable record of one log entry.
 */
using System;
using System.IO;

namespace DRARITEC
{
    [Serializable]
    public class LogItem
    {
        public DateTime TimeStamp;
        public lt      LogType;
        public int     ManagedThreadId;
        public string  Text;

        public LogItem() { }

        public LogItem(DateTime time_stamp,lt log_type,int managed_thread_id,string text)
        {
            this.TimeStamp  = time_stamp;
            this.LogType    = log_type;
            this.ManagedThreadId = managed_thread_id;
            // Null characters become dots so the text stays printable. A null text throws here,
            // because Replace is called on it.
            this.Text       = text.Replace('\0', '.');
        }

        public override string ToString()
        {
            // The output looks like "[7] <timestamp> : text"; LogType is not included.
            return "[" + ManagedThreadId.ToString() + "] " + TimeStamp.ToString() + " : " + Text;
        }
    }

    [Serializable]    
    public class LogFile : MarshallableObj, IDisposable
    {        
        protected string log_file_name;
        protected StreamWriter writer;

        protected int log_file_roll;

        public uint LogRollSize { get; set; }

        public LogFile()
        {
            LogFileName = Path.ChangeExtension(Utils.AppBase, ".log");
            // The configured size is multiplied by 1024 because Flush compares it with the file
            // length in bytes, so a value of 512 rolls files larger than 524288 bytes.
            LogRollSize = (uint)(LogConfig.LogRollSize * 1024);
        }

        public LogFile(string file_name)
        {
            LogFileName = file_name;
            LogRollSize = (uint)(LogConfig.LogRollSize * 1024);
        }

        protected override void Destroy(bool disposing)
        {
            Close();
        }

        /// <summary>
        /// Destination file for the log
        /// </summary>
        /// 
        public string LogFileName
        {            
            get { return log_file_name; }
            set
            {
                lock (this)
                {
                    log_file_name = value;
                    // Assigning through Writer closes the previous file before the new name is
                    // opened; with a null name nothing more happens.
                    Writer = null;
                    if (log_file_name != null)
                    {
                        // Create directory if it doesn't exist                        
                        string log_path = Path.GetDirectoryName(Path.GetFullPath(log_file_name));
                        if (!Directory.Exists(log_path))
                        {
                            Log.Warning("Create Folder : {0}", log_path);
                            Directory.CreateDirectory(log_path);
                        }
                        try
                        {
                            Writer = new StreamWriter(log_file_name, true);
                        }
                        catch (Exception e)
                        {
                            // If appending fails, the file is recreated empty (append false). If
                            // that also fails, the exception leaves the setter.
                            Log.Error("Unable to open log file {0} in append mode. Trying in creation mode: {1}", log_file_name, e);
                            Writer = new StreamWriter(log_file_name, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Seleted writer for diagnostic, set to null to disable writting to files
        /// </summary>
        public StreamWriter Writer
        {
            get { return writer; }
            set
            {
                lock (this)
                {
                    if (writer != null)
                    {
                        try
                        {
                            // Errors while closing the old writer are ignored, so replacing or
                            // clearing the writer does not fail because of it.
                            if (writer.BaseStream.CanWrite) writer.Close();
                        }
                        catch { }
                    }

                    writer = value;
                    // AutoFlush pushes each WriteLine out of the writer's buffer without an
                    // explicit flush call.
                    if (writer != null) writer.AutoFlush = true;
                }
            }
        }

        public void Close()
        {
            LogFileName = null;
        }

        public virtual void Flush()
        {
            if (writer == null) return;
            // The size check runs only once every 201 calls. log_file_roll counts 1..201, and at
            // 201 it resets to 0 before the FileInfo lookup.
            log_file_roll++;
            if (log_file_roll > 200)
            {
                log_file_roll = 0;
                var result_file = new FileInfo(log_file_name);
                if (result_file.Length > LogRollSize)
                {
                    // The writer is closed first so the file is not held open while it is renamed.
                    Writer = null; // Stop logging
                    try
                    {
                        // File too big, discard oldest file(s)                   
                        if (File.Exists(log_file_name + ".5"))
                            File.Delete(log_file_name + ".5");
                        // Shifting from 4 down to 1 frees each target name before it is used: .4
                        // becomes .5, then .3 becomes .4, down to .1 becoming .2. This keeps at
                        // most five old files.
                        for (int i = 4; i >= 1; i--)
                        {
                            string file = log_file_name + "." + i;
                            if(File.Exists(file))
                                File.Move(file, log_file_name + "." + (i + 1));
                        }
                        File.Move(log_file_name, log_file_name + ".1");
                    }
                    finally
                    {
                        // Logging goes on, in the current file if it could not be moved
                        Writer = new StreamWriter(log_file_name, true);
                    }
                }
            }
        }

        public void Write(object log_line)
        {
            // Every failure, including one thrown while rolling, is swallowed so logging never
            // throws to the caller; the line may then be lost.
            try
            {
                // Flush runs inside this lock too, so a roll cannot interleave with another
                // thread's line.
                lock (this) // Do not write log in parallel to file                
                {
                    if (writer != null)
                    {
                        writer.WriteLine(log_line);
                        // A Flush taking more than 80 ms is logged with its elapsed time in place
                        // of {1}. No exception is configured, so nothing is thrown.
                        using (new DelayMonitor(80, "Timeout for block LogFile.Flush: {1}"))
                        {
                            Flush();
                        }
                    }
                }
            }
            catch { }
        }        

        public void WriteLine(string fmt, params object[] args)
        {
            Write(String.Format(fmt, args));
        }

        #region IDisposable Members

        void IDisposable.Dispose()
        {
            // The explicit interface implementation routes disposal through Destroy, which ends in
            // Close.
            Destroy(true);
        }

        #endregion
    }

}
