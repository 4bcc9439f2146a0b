/*
 * Keeps a process-wide table of sessions keyed by id, with every access done under a lock on the
 * table itself. A lookup falls back to an optional remote manager when the id is not held locally,
 * and each successful add or lookup calls Refresh to push the expiry forward. Expired entries are
 * removed only when CleanExpiredSessions is called.
 */
using System;
using System.Collections.Generic;

namespace DRARITEC.WebService
{
	public static class SessionManager
	{
		private static Dictionary<Guid, IWebSession> Sessions = new Dictionary<Guid, IWebSession>();

		public static IRemoteSessionManager RemoteSessionManager { get; set; }

		public static void AddSession(IWebSession session)
		{
			lock (Sessions)
			{
				Sessions[session.SessionId] = session;
				session.Refresh();
			}
		}

		public static void DeleteSession(Guid session_id)
		{
			lock (Sessions)
			{
				Sessions.Remove(session_id);
			}
		}

		public static IWebSession GetSession(string session_id)
		{
			// The Guid constructor throws on null or on a string not in a valid Guid format.
			return GetSession(new Guid(session_id));
		}

		public static IWebSession GetSession(Guid session_id)
		{
			lock (Sessions)
			{
				IWebSession session = null;
				try
				{
					session = SessionManager.Sessions[session_id];
				}
				catch (KeyNotFoundException)
				{
					// A session found remotely is returned but not stored in the local table, so
					// each later lookup of that id asks the remote manager again.
					if (RemoteSessionManager != null)
					{
						var remote_session = RemoteSessionManager.GetSession(session_id);
						if (remote_session != null)
							session = remote_session;
					}
				}
				if (session != null)
					session.Refresh();
				return session;
			}
		}

		/// <summary>
		/// Cleans all sessions that have expired.
		/// </summary>
		public static void CleanExpiredSessions()
		{
			lock (SessionManager.Sessions)
			{
				DateTime now = DateTime.Now;
				// Keys are copied to an array first because removing entries from a Dictionary
				// while enumerating it would invalidate the enumerator.
				var keys = new Guid[SessionManager.Sessions.Count];
				SessionManager.Sessions.Keys.CopyTo(keys, 0);
				foreach (var session_id in keys)
				{
					if (SessionManager.Sessions[session_id].ExpireOn < now)
						SessionManager.Sessions.Remove(session_id);
				}
			}
		}

		public static string[] GetSessionsInfo()
		{
			var r = new List<string>();
			lock (SessionManager.Sessions)
			{
				foreach (var session in SessionManager.Sessions.Values)
				{
					r.Add(session.GetInfos());
				}
			}
			return r.ToArray();
		}
	}
}
