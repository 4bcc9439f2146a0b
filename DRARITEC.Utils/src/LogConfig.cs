namespace DRARITEC
{
#pragma warning disable 0618
   /// <summary>
   /// Settings read from configuration. Nothing takes effect until ConfigLoaded copies them into
   /// Log.
   /// </summary>
   public static class LogConfig
   {
      /// <summary>
      /// Indicates whether Log class automatically initializes the remote log when it loads from configuration.
      /// Note that this option simply controls whether fields such as LogConfig.LogRemoteUrl, LogConfig.LogRemoteMaximumEntries, etc are read automatically. The remote log may still be initialized manually.
      /// </summary>
      public static bool AutomaticRemoteLogInitialization = true;
      /// <summary>
      /// Indicates which log items should be displayed.
      /// <para>
      /// Log.LogType is a flag-based enumeration, which means a log item will be displayed only if <em>all</em> of its flags are shown in the Log.LogType property.
      /// </para>
      /// </summary>
      [NiniField]
      public static lts LogType = lts.Warning;
      /// <summary>
      /// Indicates whether log entries with different types should have different colors.
      /// </summary>
      [NiniField]
      public static bool LogColor = true;
      /// <summary>
      /// Indicates whether or not timestamps should be prepended to log entries.
      /// </summary>
      [NiniField]
      public static bool TimeStamp = true;
      /// <summary>
      /// If log entries are not meant to be shown, this indicates whether they should still be logged internally. Useful for debugging without displaying low-level details.
      /// </summary>
      [NiniField]
      public static bool KeepDebugHistory = false;
      /// <summary>
      /// Indicates whether to write debug history to a log file when a new error log entry is added.
      /// </summary>
      [NiniField]
      public static bool DebugDumpOnException = false;
      /// <summary>
      /// Indicates where debug history should be written.
      /// </summary>
      [NiniField]
      public static string DebugHistoryPath = "";
      /// <summary>
      /// Once a log file reaches this line count, a new log file is created. 
      /// </summary>
      [NiniField]
      public static int LogRollSize = 10000;
      /// <summary>
      /// Sets which file to log debug entries to.
      /// </summary>
      [NiniField]
      public static string LogFileName = "";
      [NiniField]
      public static string LogRemoteUrl = "";
      /// <summary>
      /// In seconds. This is the longest an idle remote log waits before polling for a new level.
      /// </summary>
      [NiniField]
      public static int LogRemoteCheckDelay = 60 * 60;
      /// <summary>
      /// In seconds, between flushes of the remote queue.
      /// </summary>
      [NiniField]
      public static int LogRemoteSendDelay = 60;
      /// <summary>
      /// When the queue reaches this size, the oldest tenth is dropped.
      /// </summary>
      [NiniField]
      public static int LogRemoteMaximumEntries = 10000;
      /// <summary>
      /// When set, the first exception argument of an entry is also written in full to the log file
      /// and remote queue.
      /// </summary>
      [NiniField]
      public static bool LogExceptions = false;
      public static void ConfigLoaded()
      {
         // An empty name leaves the current log file as it is.
         if (!string.IsNullOrEmpty(LogFileName)) Log.LogFileName = LogFileName;
         Log.LogType = LogType;
         Log.TimeStamp = TimeStamp;
         // Must come after configuration is read, because it checks LogColor.
         Log.InitConsoleColor();

         // A repeat call with the same URL keeps the running thread and only updates the delays.
         if (AutomaticRemoteLogInitialization && !string.IsNullOrEmpty(LogRemoteUrl)) Log.InitializeRemoteLog(LogRemoteUrl, LogRemoteSendDelay, LogRemoteCheckDelay, LogRemoteMaximumEntries);
      }
   }
#pragma warning restore
}
