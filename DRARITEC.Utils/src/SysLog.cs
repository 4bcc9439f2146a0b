using System;
using System.Diagnostics;

namespace DRARITEC
{
	/// <summary>
	/// Writes to the system log (the Application event log), for programs that have to report before
	/// their file log exists. Entries go under Source when that source is registered (or can be, with
	/// the rights to do so), else under the log's own "Application" source. A system log that cannot be
	/// written is not an error for the caller: the entry is dropped.
	/// </summary>
	public static class SysLog
	{
		private const string Source = "SyreRia";

		public static void Error(string format, params object[] args)
		{
			Write(EventLogEntryType.Error, format, args);
		}

		public static void Warning(string format, params object[] args)
		{
			Write(EventLogEntryType.Warning, format, args);
		}

		public static void Information(string format, params object[] args)
		{
			Write(EventLogEntryType.Information, format, args);
		}

		private static void Write(EventLogEntryType type, string format, object[] args)
		{
			string text = (args == null || args.Length == 0) ? format : Log.Format(format, args);
			try
			{
				EventLog.WriteEntry(Source, text, type);
			}
			catch (Exception)
			{
				// registering a new source needs administrator rights
				try { EventLog.WriteEntry("Application", text, type); }
				catch (Exception) { }
			}
		}
	}
}
