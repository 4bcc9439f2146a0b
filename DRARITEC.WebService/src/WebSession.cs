/*
 * Holds one session's id, its expiry time and a lazily created table of named values, with table
 * access serialized by locking the instance. Expiry starts at DateTime.MaxValue and moves only
 * when Refresh runs with a nonzero RefreshTime.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace DRARITEC.WebService
{
	[Serializable]
	public class WebSession : MarshalByRefObject, IWebSession
	{
		private Guid session_id = Guid.NewGuid();
		private DateTime expire_on = DateTime.MaxValue;
		public TimeSpan RefreshTime = TimeSpan.Zero;
		private System.Collections.Hashtable parameters;

		#region Session management

		public Guid SessionId
		{
			get { return session_id; }
			set { session_id = value; }
		}

		public DateTime ExpireOn
		{
			get { return expire_on; }
			set { expire_on = value; }
		}

		public void Refresh()
		{
			// With the default zero RefreshTime, Refresh does nothing and the session never
			// expires; with a 20-minute RefreshTime, each refresh sets the expiry to 20 minutes
			// from now.
			if (RefreshTime != TimeSpan.Zero)
				ExpireOn = DateTime.Now + RefreshTime;
		}

		public override string ToString()
		{
			return session_id.ToString();
		}

		#endregion

		private Hashtable Parameters
		{
			get
			{
				// Callers already hold lock(this); because Monitor locks are re-entrant, the
				// getter can take the lock again on the same thread.
				lock (this)
				{
					if (parameters == null)
						parameters = new Hashtable();
					return parameters;
				}
			}
		}
		public virtual object GetParameter(string param_name, object default_value)
		{
			lock (this)
			{
				if (!Parameters.ContainsKey(param_name))
					return default_value;
				else
					return Parameters[param_name];
			}
		}

		public virtual void SetParameter(string param_name, object value)
		{
			lock (this)
			{
				Parameters[param_name] = value;
			}
		}

		public string GetInfos()
		{
			string r = session_id.ToString() + ", ";
			lock (this)
			{
				foreach (string s in Parameters.Keys)
				{
					// Pairs are concatenated with no separator between them, giving for example
					// "id, a=1b=2".
					r += s + "=" + Parameters[s].ToString();
				}
			}
			return r;
		}
	}
}
