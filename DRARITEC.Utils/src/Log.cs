/*
 * Static logger shared by the whole process. Calls such as Info and Error go to Add, which turns
 * arguments into strings; AddLogItem then applies duplicate suppression, the prefix, the task
 * identifier and the indent; AddInternal keeps a bounded debug history and, if the level passes
 * the LogType filter, writes the line to the log file, the thread's task log, the OnLog handlers
 * or the colored console, and the remote queue. A background thread sends the remote queue by HTTP
 * at intervals, and the server's reply can change LogType. Most state is static and shared; the
 * lists are locked, but task log state is per thread. InitConsoleColor must run before console
 * colors appear, and TaskLogFilePattern must be set before StartTaskLog creates files.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Management;

namespace DRARITEC
{
#pragma warning disable 0618
   public static class Log
   {
      /// <summary>
      /// Active tests against these flags. Both the LogType setter and the remote server's reply
      /// write them.
      /// </summary>
      private static lts logtype = lts.Information;
      /// <summary>
      /// When false, AddLogItem stamps items with DateTime.MinValue, the log line leaves out the
      /// time, and LogRemoteWrite copies the time of this thread's last queued item.
      /// </summary>
      public static bool TimeStamp = true;

      /// <summary>
      /// Bit values combined by GetConsoleLogItemColor and passed to SetConsoleTextAttribute; that
      /// method uses only the foreground bits.
      /// </summary>
      [Flags]
      private enum CharacterAttributes : int
      {
         FOREGROUND_BLUE = 0x1,
         FOREGROUND_GREEN = 0x2,
         FOREGROUND_RED = 0x4,
         FOREGROUND_INTENSITY = 0x8,
         BACKGROUND_BLUE = 0x10,
         BACKGROUND_GREEN = 0x20,
         BACKGROUND_RED = 0x40,
         BACKGROUND_INTENSITY = 0x80,
         COMMON_LVB_LEADING_BYTE = 0x100,
         COMMON_LVB_TRAILING_BYTE = 0x200,
         COMMON_LVB_GRID_HORIZONTAL = 0x400,
         COMMON_LVB_GRID_LVERTICAL = 0x800,
         COMMON_LVB_GRID_RVERTICAL = 0x1000,
         COMMON_LVB_REVERSE_VIDEO = 0x4000,
         COMMON_LVB_UNDERSCORE = 0x8000
      }

      /// <summary>
      /// Win32 console calls, made only when InitConsoleColor picked Windows mode.
      /// </summary>
      [DllImport("kernel32.dll")]
      private static extern bool SetConsoleTextAttribute(IntPtr hConsoleOutput, CharacterAttributes wAttributes);
      [DllImport("kernel32.dll")]
      private static extern IntPtr GetStdHandle(UInt32 nStdHandle);


      /// <summary>
      /// Filled by AddInternal whenever DebugDumpOnException or KeepDebugHistory is set, even for
      /// levels filtered out. After 301 items the oldest 50 are dropped, so it holds at most 300
      /// items. DumpHistory empties it.
      /// </summary>
      public static List<LogItem> debug_history = new List<LogItem>();

      /// <summary>
      /// Gets or sets the log level flags that are currently written.
      /// </summary>
      public static lts LogType
      {
         get
         {
            return logtype;
         }
         set
         {
            logtype = value;
         }
      }
      /// <summary>
      /// Returns the log item history.
      /// </summary>
      public static IEnumerable<LogItem> History
      {
         get
         {
            // Returns a copied array, so callers can enumerate it while other threads keep
            // logging.
            lock (debug_history) return debug_history.ToArray();
         }
      }

      public static LogFile LogFile
      {
         get
         {
            return log_file;
         }
         // Disposes the current file before storing the new one, so assigning null closes the
         // file.
         set
         {
            if (log_file != null) log_file.Dispose();
            log_file = value;
         }
      }
      private static LogFile log_file;
      public static void InitializeLogFile()
      {
         // Setting null first closes the old file before the new one is opened.
         LogFile = null;
         LogFile = new LogFile();
      }
      public static void InitializeLogFile(string file_name)
      {
         // The same name returns at once and keeps the open file. Reassigning LogFileName to its
         // current value therefore does not reopen the file.
         if (LogFile != null && LogFile.LogFileName == file_name) return;
         LogFile = null;
         LogFile = new LogFile(file_name);
      }
      public static string LogFileName
      {
         get
         {
            if (LogFile != null)
               return LogFile.LogFileName;
            else
               return null;
         }
         set
         {
            InitializeLogFile(value);
         }
      }

      private static string remote_log_url = null;
      private static int remote_log_check_delay = 0;
      private static int remote_log_send_delay = 0;
      private static int remote_log_maximum_entries = 0;
      private static Thread remote_log_thread = null;
      /// <summary>
      /// Filled by LogRemoteWrite only while the remote thread exists. RemoteLogFlush drains it.
      /// </summary>
      private static List<LogItem> remote_log_items = new List<LogItem>();
      private static DateTime remote_log_last_time_processed = DateTime.MinValue;
      /// <summary>
      /// Returns true when the given items may be removed from the queue. An empty batch skips the
      /// request until check_delay seconds have passed since the last successful send; after that,
      /// an empty post acts as a periodic poll for the level. Example: check_delay 3600, last
      /// success 10 minutes ago, no items → true with no request. A reply that exactly matches one
      /// of five level names sets LogType, and any other reply leaves it unchanged. A failure goes
      /// straight to the log file, not back into the remote queue, and returns false so the batch
      /// stays queued.
      /// </summary>
      private static bool RemoteLogProcess(LogItem[] items)
      {
         if (items.Length == 0 && DateTime.Now.Subtract(remote_log_last_time_processed).TotalSeconds < remote_log_check_delay)
            return true;
         string data = "";
         foreach (LogItem item in items)
         {
            // Each item becomes "time,type,text , ", with commas inside the text doubled: "a,b" is
            // sent as "a,,b".
            data += item.TimeStamp.ToString("yyyy/MM/dd HH:mm:ss.fff") + "," + item.LogType.ToString() + "," + item.Text.Replace(",", ",,") + " , ";
         }
         try
         {
            using (AdvancedWebClient client = new AdvancedWebClient())
            {
               client.TimeOut = 30 * 1000;
               switch (client.UploadString(remote_log_url, data))
               {
                  case "All": LogType = lts.All; break;
                  case "Debug": LogType = lts.Debug; break;
                  case "Information": LogType = lts.Information; break;
                  case "Warning": LogType = lts.Warning; break;
                  case "Error": LogType = lts.Error; break;
               }
            }
            // Only a successful send moves this time, so the check-delay window is measured from
            // the last success.
            remote_log_last_time_processed = DateTime.Now;
            return true;
         }
         catch (Exception ex)
         {
            try
            {
               LogFileWrite((TimeStamp ? DateTime.Now.ToString() + " " : "") + "Failed to send remote log: " + ex);
            }
            catch { }
            return false;
         }
      }
      /// <summary>
      /// Flushes, then sleeps for send_delay minus the seconds the flush took, at least 1 second.
      /// Example: send_delay 60 and a 5 s upload → 55 s sleep; a 70 s upload → 1 s. An abort
      /// triggers one last flush and ends the loop. Other errors are logged through Log.Error,
      /// which queues that error for the next send.
      /// </summary>
      private static void RemoteLogThreadProc()
      {
         while (true)
         {
            try
            {
               DateTime begin_time = DateTime.Now;
               RemoteLogFlush();
               int process_time = (int)DateTime.Now.Subtract(begin_time).TotalSeconds;
               Thread.Sleep(Math.Max(remote_log_send_delay - process_time, 1) * 1000);
            }
            catch (ThreadAbortException)
            {
               RemoteLogFlush();
               break;
            }
            catch (Exception ex)
            {
               Log.Error("Error in remote log thread. Reason: {0}", ex);
            }
         }
      }
      public static void RemoteLogFlush()
      {
         LogItem[] items;
         // Copies the items under the lock, sends them without holding it, then removes only the
         // items that were sent. Items added during the upload stay queued.
         lock (remote_log_items)
            items = remote_log_items.ToArray();
         // On a failed send nothing is removed; the batch is retried on the next flush, and
         // LogRemoteWrite still caps the queue.
         if (RemoteLogProcess(items))
            lock (remote_log_items)
               remote_log_items.RemoveAll(new HashSet<LogItem>(items).Contains);
      }
      /// <summary>
      /// The delays and the maximum are stored on every call, even when a thread for the same URL
      /// is already running and the call returns early. For a new URL, the old thread is aborted
      /// and joined first. Its final flush still uses the old URL, because remote_log_url is
      /// replaced only after the Join.
      /// </summary>
      public static void InitializeRemoteLog(string url, int send_delay, int check_delay, int maximum_entries)
      {
         remote_log_send_delay = send_delay;
         remote_log_check_delay = check_delay;
         remote_log_maximum_entries = maximum_entries;
         if (remote_log_thread != null)
         {
            if (url == remote_log_url)
               return;
            remote_log_thread.Abort();
            remote_log_thread.Join();
         }
         AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
         remote_log_url = url;
         remote_log_thread = new Thread(RemoteLogThreadProc);
         remote_log_thread.Name = "RemoteLogThread";
         // A background thread does not keep the process alive; the ProcessExit handler stops it
         // so queued items get a final flush.
         remote_log_thread.IsBackground = true;
         remote_log_thread.Start();
      }
      /// <summary>
      /// Abort makes the thread flush once more, and Join waits for that flush. Once the field is
      /// null, LogRemoteWrite stops queueing, but items already queued stay in the list.
      /// </summary>
      public static void StopRemoteLog()
      {
         if (remote_log_thread != null)
         {
            remote_log_thread.Abort();
            remote_log_thread.Join();
            remote_log_thread = null;
         }
      }

      private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
      {
         StopRemoteLog();
      }

      /// <summary>
      /// Handlers get the bare text, without the "[thread] (type) time" decoration that file and
      /// console lines carry.
      /// </summary>
      public delegate void LogCallbackDelegate(DateTime time_stamp, lt log_type, int managed_thread_id, string text);
      /// <summary>
      /// While any handler is attached, AddInternal skips the colored console and calls the
      /// handlers outside any try block. OnInternalLog handler errors are swallowed instead.
      /// </summary>
      public static event LogCallbackDelegate OnLog;

      public static event LogCallbackDelegate OnInternalLog;

      /// <summary>
      /// Stays None until InitConsoleColor runs with LogConfig.LogColor set; while None,
      /// SetConsoleColor changes nothing.
      /// </summary>
      private enum LogColorMode
      {
         None,
         Unix,
         Windows
      }

      /// <summary>
      /// In Unix mode SetConsoleColor writes an escape character followed by one of these strings.
      /// </summary>
      private const string ANSI_COLOR_WHITE = "[1;37m";
      private const string ANSI_COLOR_LIGHTGRAY = "[0;37m";
      private const string ANSI_COLOR_GRAY = "[1;30m";
      private const string ANSI_COLOR_BLACK = "[0;30m";

      private const string ANSI_COLOR_RED = "[0;31m";
      private const string ANSI_COLOR_LIGHTRED = "[1;31m";
      private const string ANSI_COLOR_GREEN = "[0;32m";
      private const string ANSI_COLOR_LIGHTGREEN = "[1;32m";
      private const string ANSI_COLOR_BROWN = "[0;33m";
      private const string ANSI_COLOR_YELLOW = "[1;33m";
      private const string ANSI_COLOR_BLUE = "[0;34m";
      private const string ANSI_COLOR_LIGHTBLUE = "[1;34m";
      private const string ANSI_COLOR_PURPLE = "[0;35m";
      private const string ANSI_COLOR_PINK = "[1;35m";
      private const string ANSI_COLOR_CYAN = "[0;36m";
      private const string ANSI_COLOR_LIGHTCYAN = "[1;36m";

      private const string ANSI_COLOR_DEFAULT = "[0m";

      private static LogColorMode log_color_mode = LogColorMode.None;
      private static IntPtr hConsole = IntPtr.Zero;

      /// <summary>
      /// Last color type applied. It starts as Debug, which matches the color WriteConsole restores
      /// after each line, so repeated requests do nothing.
      /// </summary>
      private static lt ConsoleLogColorType = lt.Debug;

      /// <summary>
      /// Unix platforms get ANSI codes; every other platform gets the Win32 console handle.
      /// LogConfig.ConfigLoaded calls this.
      /// </summary>
      public static void InitConsoleColor()
      {
         if (LogConfig.LogColor)
         {
            switch (Environment.OSVersion.Platform)
            {
               case PlatformID.Unix:
                  log_color_mode = LogColorMode.Unix;
                  break;
               default:
                  log_color_mode = LogColorMode.Windows;
                  hConsole = GetStdHandle(0xFFFFFFF5);
                  break;
            }
         }
      }
      public static void SetConsoleColor(lt log_type)
      {
         // Skipping an unchanged type avoids a console call per line. Example: two Debug lines in
         // a row never change the color.
         if (ConsoleLogColorType == log_type)
            return;
         ConsoleLogColorType = log_type;
         switch (log_color_mode)
         {
            case LogColorMode.Unix:
               System.Console.Write("\x001B" + GetAnsiLogItemColor(log_type));
               break;
            case LogColorMode.Windows:
               if (hConsole != IntPtr.Zero)
                  SetConsoleTextAttribute(hConsole, GetConsoleLogItemColor(log_type));
               break;
         }
      }

      private static CharacterAttributes GetConsoleLogItemColor(lt log_type)
      {
         switch (log_type)
         {
            case lt.Information:
               return CharacterAttributes.FOREGROUND_GREEN | CharacterAttributes.FOREGROUND_BLUE | CharacterAttributes.FOREGROUND_RED | CharacterAttributes.FOREGROUND_INTENSITY;
            case lt.Warning:
               return CharacterAttributes.FOREGROUND_GREEN | CharacterAttributes.FOREGROUND_RED;
            case lt.Success:
               return CharacterAttributes.FOREGROUND_GREEN;
            case lt.Error:
               return CharacterAttributes.FOREGROUND_RED | CharacterAttributes.FOREGROUND_INTENSITY;
            default:
               return CharacterAttributes.FOREGROUND_GREEN | CharacterAttributes.FOREGROUND_RED | CharacterAttributes.FOREGROUND_BLUE;
         }
      }
      private static string GetAnsiLogItemColor(lt log_type)
      {
         switch (log_type)
         {
            case lt.Information:
               return ANSI_COLOR_WHITE;
            case lt.Warning:
               return ANSI_COLOR_YELLOW;
            case lt.Success:
               return ANSI_COLOR_LIGHTGREEN;
            case lt.Error:
               return ANSI_COLOR_LIGHTRED;
            default:
               return ANSI_COLOR_LIGHTGRAY;
         }
      }
      /// <summary>
      /// Colors for UI display of items, separate from the console colors above.
      /// </summary>
      public static System.Drawing.Color GetLogItemColor(lt log_type)
      {
         switch (log_type)
         {
            case lt.Information:
               return System.Drawing.Color.Blue;
            case lt.Warning:
               return System.Drawing.Color.Orange;
            case lt.Success:
               return System.Drawing.Color.Green;
            case lt.Error:
               return System.Drawing.Color.Red;
            default:
               return System.Drawing.Color.Black;
         }
      }

      /// <summary>
      /// Holds log prefix
      /// </summary>
      private static string log_prefix = "";
      /// <summary>
      /// Sets a prefix for logged items.
      /// </summary>
      public static void PushPrefix(string prefix)
      {
         if (log_prefix != "") log_prefix += ":";
         log_prefix += prefix;
      }
      /// <summary>
      /// Removes prefix added by Log.PushPrefix(...)
      /// </summary>
      public static void PopPrefix()
      {
         if (log_prefix == "") return;
         int colon_index = log_prefix.LastIndexOf(":");
         log_prefix = log_prefix.Remove(colon_index >= 0 ? colon_index : 0);
      }

      /// <summary>
      /// Checks if a given log_type is active in Log.LogType flags.
      /// </summary>
      /// <param name="log_type">log_type flags to check.</param>
      /// <returns>Returns true if log_type is active.</returns>
      public static bool Active(lt log_type)
      {
         // Passes only if every bit of log_type is set in LogType. Example: LogType bits 0110 with
         // log_type 0100 → true; log_type 1100 → false.
         return ((uint)log_type & (uint)logtype) == (uint)log_type;
      }

      public delegate DateTime GetDateTimeDelegate();

      /// <summary>
      /// A function that allows you to retrieve a timestamp at the time of the log event. Useful for forwarding logs from another time zone.
      /// Note that this function is not multithread-safe.
      /// </summary>
      public static GetDateTimeDelegate GetDateTime = () => { return DateTime.Now; };

      /// <summary>
      /// Maps a key to the last text logged under it. A text "%Link% down" becomes key "Link" and
      /// text "Link down". The same text again under "Link" is dropped, and a different one is
      /// logged and replaces it. A leading "%" with no second "%" is only stripped.
      /// </summary>
      private static Dictionary<string, string> DiscardCache = new Dictionary<string, string>();

      internal static void AddLogItem(lt log_type, string text)
      {
         if (text.StartsWith("%"))
         {
            text = text.Substring(1);
            int discard_index = text.IndexOf('%');
            if (discard_index >= 0)
            {
               string discard_key = text.Remove(discard_index);
               text = discard_key + text.Substring(discard_index + 1);
               string discard_value;
               lock (DiscardCache)
               {
                  if (DiscardCache.TryGetValue(discard_key, out discard_value) && discard_value == text)
                     return;
                  DiscardCache[discard_key] = text;
               }
            }
         }

         // DateTime.MinValue marks "no timestamp" for AddInternal and LogRemoteWrite.
         DateTime dt = TimeStamp ? GetDateTime() : DateTime.MinValue;
         int managed_thread_id = Thread.CurrentThread.ManagedThreadId;

         // Final order is indent, task identifier, prefix, message. Example: indent "  ",
         // identifier "T1", prefix "A" → "  T1% A: msg".
         if (log_prefix != "")
            text = log_prefix + ": " + text;

         if (TaskLogIdentifier != null)
            text = TaskLogIdentifier + "% " + text;

         AddInternal(dt, log_type, managed_thread_id, indent + text);
      }

      /// <summary>
      /// Public entry for already-built text. History is kept before the level filter, so filtered
      /// items can still be dumped later. A history failure is not thrown; its message is appended
      /// to the text.
      /// </summary>
      public static void AddInternal(DateTime time_stamp, lt log_type, int thread_id, string text)
      {
         if (LogConfig.DebugDumpOnException || LogConfig.KeepDebugHistory)
         {
            try
            {
               LogItem item = new LogItem(time_stamp, log_type, thread_id, text);
               lock (debug_history)
               {
                  debug_history.Add(item);
                  if (debug_history.Count > 300)
                     debug_history.RemoveRange(0, 50);
               }
            }
            catch (Exception e)
            {
               text += " (log error: " + e.Message + ")";
            }
         }

         if (Active(log_type))
         {
            // Thread id as four zero-padded digits and the type bits as eight hex digits, e.g.
            // thread 7 gives "[0007] (".
            string log_line = "[" + thread_id.ToString("d4") + "] (" + ((uint)log_type).ToString("X8") + ") " + (TimeStamp ? time_stamp.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " : "") + text;
            LogFileWrite(log_line);
            if (TaskLogFile != null)
               TaskLogFile.LogFile.Write(log_line);
            // With OnLog handlers the line still reaches the network console; without them,
            // WriteConsole does both the colored console and the network write.
            if (OnLog != null)
            {
               OnLog(time_stamp, log_type, thread_id, text);
               Server.NetworkConsoleWrite(log_line);
            }
            else
               WriteConsole(log_type, log_line);
            try
            {
               if (OnInternalLog != null)
                  OnInternalLog(time_stamp, log_type, thread_id, text);
            }
            catch { }
            // Only items that pass the level filter are queued for remote sending.
            LogRemoteWrite(time_stamp, log_type, thread_id, text);
         }
      }
      private static void LogFileWrite(object log_line)
      {
         if (LogFile != null)
            LogFile.Write(log_line);
      }
      private static void LogRemoteWrite(DateTime time_stamp, lt log_type, int managed_thread_id, string text)
      {
         if (remote_log_thread != null)
         {
            lock (remote_log_items)
            {
               // A DateTime.MinValue stamp comes from TimeStamp being off or from Add's exception
               // report.
               if (time_stamp == DateTime.MinValue)
               {
                  // A MinValue timestamp means "use the same time and type as this thread's last
                  // queued item". If this thread has no earlier item in the queue, the item keeps its
                  // own.
                  LogItem last_item = remote_log_items.FindLast(li => li.ManagedThreadId == managed_thread_id);
                  if (last_item != null)
                  {
                     time_stamp = last_item.TimeStamp;
                     log_type = last_item.LogType;
                  }
               }
               remote_log_items.Add(new LogItem(time_stamp, log_type, managed_thread_id, text));
               // When the queue is over the maximum, a tenth of the maximum is dropped from the
               // oldest end. Example: maximum 10000 → at 10001 items the oldest 1000 go.
               if (remote_log_items.Count > remote_log_maximum_entries)
                  remote_log_items.RemoveRange(0, remote_log_maximum_entries / 10);
            }
         }
      }
      public static void WriteConsole(lt log_type, string text)
      {
         // Locking Console.Out keeps each line's color change, text and reset together across
         // threads. The color is reset to Debug afterwards, matching ConsoleLogColorType's idea of
         // the default.
         lock (Console.Out)
         {
            SetConsoleColor(log_type);
            Console.WriteLine(text);
            SetConsoleColor(lt.Debug);
         }
         Server.NetworkConsoleWrite(text);
      }
      /// <summary>
      /// Replaces Exception arguments in the caller's array with their messages before formatting.
      /// </summary>
      public static string Format(string format, params object[] args)
      {
         for (int i = 0; i < args.Length; i++)
            if (args[i] is Exception)
               args[i] = GetExceptionMessage(args[i] as Exception);
         return string.Format(format, args);
      }
      /// <summary>
      /// Does nothing unless the level is active or a history option is set. The first Exception
      /// becomes its message, with a stack trace only at Debug level. Arrays go through BufToHexStr
      /// as byte[]. Other reference types are turned into strings now, and value types are left for
      /// string.Format. A bad format is logged as Error together with the format string. With
      /// LogExceptions on, the full exception goes to the log file and, stamped MinValue, to the
      /// remote queue, where it takes this thread's last queued time and type.
      /// </summary>
      public static void Add(lt log_type, string format, params object[] args)
      {
         Exception last_exception = null;
         if (Active(log_type) || LogConfig.DebugDumpOnException || LogConfig.KeepDebugHistory)
            {
               for (int i = 0; i < args.Length; i++)
               {
                  object arg = args[i];
                  if (arg != null)
                  {
                     Type type = arg.GetType();
                     if (arg is Exception && last_exception == null)
                     {
                        last_exception = arg as Exception;
                        args[i] = GetExceptionMessage(last_exception, (log_type == lt.Debug));
                     }
                     else
                        if (type.IsArray)
                           args[i] = Utils.BufToHexStr(arg as byte[]);
                        else
                           if (!type.IsValueType)
                             try
                              {
                                 args[i] = args[i].ToString();
                              }
                              catch
                              {
                                 args[i] = "[Error converting argument]";
                              }
                  }
               }
               try
               {
                  AddLogItem(log_type, string.Format(format, args));
               }
               catch (Exception ex)
               {
                  AddLogItem(lt.Error, "LogFormatError: " + GetExceptionMessage(ex) + " : " + format);
               }
               if (last_exception != null && LogConfig.LogExceptions)
               {
                  LogFileWrite(last_exception);
                  LogRemoteWrite(DateTime.MinValue, lt.Error, Thread.CurrentThread.ManagedThreadId, last_exception.ToString());
               }
            }
      }
      public static void Debug(string format, params object[] args)
      {
         Add(lt.Debug, format, args);
      }
      public static void Info(string format, params object[] args)
      {
         Add(lt.Information, format, args);
      }
      public static void Warning(string format, params object[] args)
      {
         Add(lt.Warning, format, args);
      }
      public static void Success(string format, params object[] args)
      {
         Add(lt.Success, format, args);
      }
      /// <summary>
      /// With DebugDumpOnException on, each Error call also writes and clears the debug history.
      /// </summary>
      public static void Error(string format, params object[] args)
      {
         Add(lt.Error, format, args);
         if (LogConfig.DebugDumpOnException)
            DumpDebugHistory();
      }

      /// <summary>
      /// Keyed by exact runtime type, since lookups use GetType; base types do not match. Only
      /// GetFullExceptionDetails uses it.
      /// </summary>
      private static Dictionary<Type, ExceptionProcessor> ExceptionProcessors = new Dictionary<Type, ExceptionProcessor>();
      public delegate string ExceptionProcessor(Exception e);

      /// <summary>
      /// The WebException processor reads the response body; any failure, such as a missing
      /// response, gives "", which GetFullExceptionDetails leaves out.
      /// </summary>
      static Log()
      {
         Log.RegisterExceptionProcessor(typeof(System.Net.WebException), _e =>
         {
            try
            {
               return "WebException details:\n\t" + new StreamReader((_e as System.Net.WebException).Response.GetResponseStream()).ReadToEnd();
            }
            catch { return ""; }
         }
         );
      }
      /// <summary>
      /// Walks the InnerException chain. For each level it adds the type, message and stack trace,
      /// then any non-empty processor text.
      /// </summary>
      public static string GetFullExceptionDetails(Exception e)
      {
         string ret = "------------\nException Report:";
         while (e != null)
         {
            ret += "\n(" + e.GetType() + ") " + e.Message + e.StackTrace;
            string more = "";
            if (ExceptionProcessors.ContainsKey(e.GetType()))
               if ((more = ExceptionProcessors[e.GetType()](e)) != "")
                  ret += "\n" + more;
            e = e.InnerException;
         }
         ret += "\n------------";
         return ret;
      }
      /// <summary>
      /// Unwraps the listed wrapper types while an inner exception exists. Example:
      /// TargetInvocationException → InvalidOperationException → IOException gives the IOException.
      /// </summary>
      public static System.Exception GetInnerException(System.Exception e)
      {
         while (e.InnerException != null && (e is System.Runtime.Remoting.RemotingException ||
                                             e is System.Reflection.TargetInvocationException ||
                                             e is System.TypeInitializationException ||
                                             e is System.InvalidOperationException))
            e = e.InnerException;
         return e;
      }
      public static string GetExceptionMessage(Exception e)
      {
         return GetExceptionMessage(e, false);
      }

      /// <summary>
      /// Unwraps first. If the message mentions "inner exception", the unwrapped inner message is
      /// added. NullReferenceException adds the target site and the first two stack lines,
      /// TypeLoadException the type name and inner message, ReflectionTypeLoadException each loader
      /// exception, and WebException the response body.
      /// </summary>
      public static string GetExceptionMessage(Exception e, bool include_stack_trace)
      {
         e = GetInnerException(e);
         string message = e.Message;
         if (message.Contains("inner exception"))
            try
            {
               message += "\n" + GetInnerException(e.InnerException).Message;
            }
            catch { };
         if (e is NullReferenceException)
         {
            string[] st_split = e.StackTrace.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            System.Reflection.MethodBase site = null;
            try
            {
               site = e.TargetSite;
            }
            catch { };
            string StackTrace = st_split[0] + (st_split.Length > 1 ? "\r\n" + st_split[1] : "");
            message += "\r\nin [" + (site != null ? site.Name : "Unknown target") + "]\r\n" + StackTrace;
         }
         if (e is TypeLoadException)
         {
            message += " Type=" + (e as TypeLoadException).TypeName;
            if (e.InnerException != null)
               message += "\r\n  Inner exception = " + GetExceptionMessage(e.InnerException);
         }
         if (e is System.Reflection.ReflectionTypeLoadException)
         {
            foreach (Exception le in (e as System.Reflection.ReflectionTypeLoadException).LoaderExceptions)
               message += "\r\n" + GetExceptionMessage(le);
         }
         if (e is System.Net.WebException)
         {
            try
            {
               message += "\r\n" + new StreamReader((e as System.Net.WebException).Response.GetResponseStream()).ReadToEnd();
            }
            catch { };
         }

         if (!include_stack_trace)
            return message;
         return message + "\r\n" + e.StackTrace;
      }

      /// <summary>
      /// Static and shared by all threads. Indent and UnIndent change it by two spaces, and
      /// UnIndent stops at empty.
      /// </summary>
      static string indent = "";

      public static void Indent()
      {
         indent += "  ";
      }

      public static void UnIndent()
      {
         if (indent.Length >= 2)
            indent = indent.Remove(indent.Length - 2);
      }

      /// <summary>
      /// Per-thread task log state: each thread has its own identifier, start count and container.
      /// Containers are shared across threads through TaskLogFiles, keyed by identifier.
      /// </summary>
      [ThreadStatic]
      internal static TaskLogFileContainer TaskLogFile;
      [ThreadStatic]
      internal static string TaskLogIdentifier;
      [ThreadStatic]
      internal static int TaskLogIdentifierRefCount;
      [ThreadStatic]
      static object task_log_lock;
      /// <summary>
      /// Each thread lazily creates its own lock object, because ThreadStatic fields start as null
      /// on every thread.
      /// </summary>
      internal static object TaskLogLock
      {
         get
         {
            if (task_log_lock == null)
               task_log_lock = new object();
            return task_log_lock;
         }
      }
      /// <summary>
      /// Reference-counted file for one identifier. The name comes from TaskLogFilePattern: pattern
      /// "logs/{0}.log" with "job7" gives "logs/job7.log". A missing directory is created and the
      /// open retried once.
      /// </summary>
      internal class TaskLogFileContainer
      {
         internal LogFile LogFile;
         internal int ReferenceCount;
         internal bool DeleteOnClose;
         internal string Identifier;

         internal TaskLogFileContainer(string identifier, bool delete_on_close)
         {
            Identifier = identifier;
            string file_name = string.Format(TaskLogFilePattern, identifier);
            try
            {
               LogFile = new LogFile(file_name);
            }
            catch (DirectoryNotFoundException)
            {
               Directory.CreateDirectory(Path.GetDirectoryName(file_name));
               LogFile = new LogFile(file_name);
            }
            ReferenceCount = 1;
            LogFile.WriteLine("Created file on {0}, Deleteonclose={1}", DateTime.Now, delete_on_close);
            DeleteOnClose = delete_on_close;
         }
      }
      private static Dictionary<string, TaskLogFileContainer> TaskLogFiles = new Dictionary<string, TaskLogFileContainer>();
      /// <summary>
      /// Copies the identifiers under the lock, so the returned array does not change later.
      /// </summary>
      public static string[] ActiveTaskLogFiles
      {
         get
         {
            List<string> keys;
            lock (TaskLogFiles)
               keys = new List<string>(TaskLogFiles.Keys);
            return keys.ToArray();
         }
      }
      /// <summary>
      /// While null or empty, StartTaskLog only sets the identifier and opens no file.
      /// </summary>
      public static string TaskLogFilePattern = null;
      /// <summary>
      /// Overwrites this thread's identifier and increments the thread's start count. An existing
      /// container for the identifier is reused with its count raised; the dictionary indexer's
      /// KeyNotFoundException is what leads to creating a new one.
      /// </summary>
      public static void StartTaskLog(string identifier, bool delete_on_close = false)
      {
         lock (TaskLogLock)
         {
            TaskLogIdentifier = identifier;
            TaskLogIdentifierRefCount++;
            // Create or open the log file if necessary
            if (!string.IsNullOrEmpty(TaskLogFilePattern))
               lock (TaskLogFiles)
               {
                  try
                  {
                     TaskLogFile = TaskLogFiles[identifier];
                     TaskLogFile.ReferenceCount++;
                  }
                  catch (KeyNotFoundException)
                  {
                     TaskLogFile = new TaskLogFileContainer(identifier, delete_on_close);
                     TaskLogFiles[identifier] = TaskLogFile;
                  }
               }
         }
      }
      /// <summary>
      /// Example: two starts of "job7" on one thread → both counts 2. The first stop leaves counts
      /// at 1 and keeps the identifier and file; the second clears the identifier and closes the
      /// file, deleting it if DeleteOnClose is set.
      /// </summary>
      public static void StopTaskLog()
      {
         lock (TaskLogLock)
         {
            if ((--TaskLogIdentifierRefCount) <= 0)
            {
               TaskLogIdentifier = null;
               TaskLogIdentifierRefCount = 0;
            }
            lock (TaskLogFiles)
            {
               if (TaskLogFile != null)
               {
                  TaskLogFile.ReferenceCount--;
                  TaskLogFile.LogFile.WriteLine("Reference count = {0}", TaskLogFile.ReferenceCount);
                  if (TaskLogFile.ReferenceCount <= 0)
                  {
                     // Close clears the file name, so it is read first.
                     string file_name = TaskLogFile.LogFile.LogFileName;
                     TaskLogFile.LogFile.Close();
                     if (TaskLogFile.DeleteOnClose && File.Exists(file_name))
                        File.Delete(file_name);
                     TaskLogFiles.Remove(TaskLogFile.Identifier);
                  }
                  // The thread keeps its file while nested starts remain.
                  if (TaskLogFile.ReferenceCount <= 0 || TaskLogIdentifier == null)
                     TaskLogFile = null;
               }
            }
         }
      }

      /// <summary>
      /// While the depth is above zero the indent is exactly two spaces, replacing any Indent
      /// levels; back at zero it is cleared.
      /// </summary>
      static int PushDepth = 0;
      public static void Push()
      {
         lock (indent)
         {
            PushDepth++;
            indent = "  ";
         }
      }
      public static void Pop()
      {
         lock (indent)
         {
            PushDepth--;
            if (PushDepth == 0)
               indent = "";
         }
      }

      /// <summary>
      /// Holds the file object's lock while the history is written, then flushes. Any failure is
      /// swallowed so a dump never breaks the caller.
      /// </summary>
      public static void DumpDebugHistory(LogFile log_file)
      {
         try
         {
            lock (log_file)
               DumpHistory(log_file.Writer);
            log_file.Flush();
         }
         catch { }
      }

      /// <summary>
      /// Writes a header and each item prefixed "&gt;&gt;  ", then empties the history, so each
      /// item is dumped once.
      /// </summary>
      public static void DumpHistory(StreamWriter writer)
      {
         writer.WriteLine(">> DUMPING DEBUG INFORMATION <<");
         lock (debug_history)
         {
            foreach (LogItem item in debug_history)
            {
               writer.WriteLine(">>  " + item.ToString());
            }
            debug_history.Clear();
         }
      }
      /// <summary>
      /// Without a log file the history is discarded, not written.
      /// </summary>
      public static void DumpDebugHistory()
      {
         if (LogFile != null)
            DumpDebugHistory(LogFile);
         else
            debug_history.Clear();
      }
      /// <summary>
      /// Opens the named file just for this dump and disposes it afterwards.
      /// </summary>
      public static void DumpDebugHistory(string log_file_name)
      {
         using (LogFile lf = new LogFile(log_file_name))
            DumpDebugHistory(lf);
      }
      /// <summary>
      /// A second registration for the same type throws; the static constructor has already
      /// registered WebException.
      /// </summary>
      public static void RegisterExceptionProcessor(Type ExceptionType, ExceptionProcessor Processor)
      {
         if (ExceptionProcessors.ContainsKey(ExceptionType))
            throw new Exception("Trying to register an exception processor for an exception that is already registered.");
         ExceptionProcessors[ExceptionType] = Processor;
      }
      public static void Clear()
      {
         debug_history.Clear();
      }
   }
#pragma warning restore
}
