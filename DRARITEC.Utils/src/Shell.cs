/*
 * Runs an external command with redirected standard input, output and error, collecting each
 * non-empty output line into lists, logging it and raising an event. Start resets the collections,
 * launches the process, begins asynchronous reading and then calls Wait, which enforces the time
 * limit by killing the process and throwing. The static helpers create a Shell, run it with a
 * given or default 30 s wait and close the process afterwards. CreateSymbolicLink runs ln -s on
 * Unix and Mac platforms and copies the file elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DRARITEC
{
    public class Shell
    {
        private Process process;

        public string LastOutput;
        public List<string> StandardOutput;
        public List<string> ErrorOutput;

        /// <summary>
        /// Stays -1 until a Wait call sees the process exit within its time limit.
        /// </summary>
        private int exit_code = -1;

        public delegate void ShellOutputDelegate(string message);

        public Shell(string working_dir, string cmd, string args_fmt, params object[] args)
        {
            process = new Process();
            // The argument string is built with string.Format, so literal braces in args_fmt must
            // be doubled.
            process.StartInfo = new ProcessStartInfo(cmd, string.Format(args_fmt, args));
            // Shell execute is turned off because the redirection set below is only allowed
            // without it.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WorkingDirectory = working_dir;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
            process.StartInfo.RedirectStandardError = true;
            process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);
            process.StartInfo.RedirectStandardInput = true;
        }
		
		public Process Process { get { return process; } }

        public int Start(int wait)
        {
            Log.Debug("Shell execute: {0} {1}", process.StartInfo.FileName, process.StartInfo.Arguments);

            StandardOutput = new List<string>();
            ErrorOutput = new List<string>();
            LastOutput = string.Empty;

            process.Start();
            Thread.Sleep(100); // Give it a little time to output "File Not Found" messages to us
            // Asynchronous reading starts only after Start has created the output lists, since the
            // handlers append to them.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            return Wait(wait);
        }

        public int Wait(int wait)
        {
            // A negative wait returns 0 right away and leaves the process running; ExitCode then
            // stays -1.
            if (wait < 0) { return 0; }
            if (!process.WaitForExit(wait))
            {
                // On timeout the process is killed and a TimeoutException is thrown in both cases;
                // the inner one only reports that the kill took longer than 15 s.
                process.Kill();
                if (!process.WaitForExit(15000))
                {
                    throw new TimeoutException("Shell cmd time-out, kill did not succeeded after 15secs");
                }
                throw new TimeoutException("Shell cmd timed-out");
            }
            exit_code = process.ExitCode;
            return exit_code;
        }

        public void WriteStdIn(string[] lines)
        {
            // Closing the writer in finally ends the child's input after the lines, so this can be
            // used once per run and only after Start.
            StreamWriter stdin = process.StandardInput;
            try
            {
                foreach (var line in lines)
                {
                    stdin.WriteLine(line);
                }
            }
            finally
            {
                stdin.Close();
            }
        }

        void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Null marks the end of the stream and empty lines are dropped, so blank lines never
            // reach the lists or events; LastOutput is shared with standard output.
            if (!string.IsNullOrEmpty(e.Data))
            {
                LastOutput = e.Data;
                ErrorOutput.Add(e.Data);
                string sender_process_name;
                try
                {
                    sender_process_name = sender is Process ? (sender as Process).ProcessName : "Unknown process";
                }
                catch { sender_process_name = "N/A"; }
                Log.Error(sender_process_name + "> " + e.Data);

                if (ShellError != null) { ShellError(e.Data); }
            }
        }

        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                LastOutput = e.Data;
                StandardOutput.Add(e.Data);
                string sender_process_name;
                try
                {
                    sender_process_name = (sender as Process != null) ? (sender as Process).ProcessName : "Unknown process";
                }
                catch { sender_process_name = "N/A"; }
                Log.Debug(sender_process_name + "> " + e.Data);

                if (ShellOutput != null) { ShellOutput(e.Data); }
            }
        }

        public int ExitCode { get { return exit_code; } }

        public event ShellOutputDelegate ShellOutput;
        public event ShellOutputDelegate ShellError;

        public static int ShellCmdWithResult(string working_dir, string cmd, string args_fmt, params object[] args)
        {
            return ShellCmdWithResult(working_dir, 30000, cmd, args_fmt, args);
        }
        public static int ShellCmdWithResult(string working_dir, int wait, string cmd, string args_fmt, params object[] args)
        {
            Shell sh = new Shell(working_dir, cmd, args_fmt, args);
            try
            {
                return sh.Start(wait);
            }
            finally
            {
                // Closing releases the process resources even when Start throws on timeout.
                sh.Process.Close();
            }
        }

        public static void ShellCmd(string working_dir, bool wait, string cmd, string args_fmt, params object[] args)
        {
            Shell sh = new Shell(working_dir, cmd, args_fmt, args);
            if (wait)
            {
                try
                {
                    sh.Start(30000);
                }
                finally
                {
                    sh.Process.Close();
                }
            }
            else
            {
                // With wait false the process is started and left running without Close, so its
                // output keeps being logged until it exits.
                sh.Start(-1);
            }
        }
        
        public static void ShellCmd(string working_dir, int wait, string cmd, string args_fmt, params object[] args)
        {
            Shell sh = new Shell(working_dir, cmd, args_fmt, args);
            try
            {
                sh.Start(wait);
            }
            finally
            {
                sh.Process.Close();
            }
        }

        private static string EscapeQuotedArgument(string value)
        {
            // Backslash-escapes embedded double quotes so each path stays inside its quoted
            // argument in the ln command line.
            return value == null ? null : value.Replace("\"", "\\\"");
        }

        public static void CreateSymbolicLink(string source_path, string link_path)
        {
            DRARITEC.Log.Debug("Creating symbolic link from {0} to {1}", source_path, link_path);

            // Only Unix and MacOSX platforms run ln -s; the exit code of ln is not returned, and
            // its error lines reach the log through the error handler.
            if (Environment.OSVersion.Platform != PlatformID.Unix && Environment.OSVersion.Platform != PlatformID.MacOSX)
            {
                // Macs / Linux will understand that -_-!
                DRARITEC.Log.Warning("Symbolic links are not supported on this platform, copying '{0}' to '{1}'", 
                    source_path,
                    link_path);

                File.Copy(
                    source_path,
                    link_path);
            }
            else
            {
                // otherwise create a real symlink
                Shell.ShellCmd(
                    string.Empty,
                    true,
                    "ln", "-s \"{0}\" \"{1}\"",
                    EscapeQuotedArgument(source_path),
                    EscapeQuotedArgument(link_path));
            }
        }
    }
}
