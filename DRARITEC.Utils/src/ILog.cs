/*
 * Callback that receives one log entry with its timestamp, type, thread id and text.
 */
using System;

namespace DRARITEC
{
	public interface ILog
	{
		void LogCallback (DateTime time_stamp, lt log_type, int managed_thread_id, string text);
	}
}
