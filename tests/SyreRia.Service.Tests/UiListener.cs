using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace SyreRia.Service.Tests
{
	/// <summary>
	/// Stands for a user's UI: receives the events the service posts to /SyreRia.UI/NotifyEvent
	/// </summary>
	public sealed class UiListener : IDisposable
	{
		/// <summary>
		/// Each entry is "path id=… key=… body" with the body URL-unescaped. For a VPN status, the
		/// last word is "status;error", such as "4;0".
		/// </summary>
		public readonly List<string> Events = new List<string>();
		private readonly HttpListener listener = new HttpListener();

		public UiListener(int port = 10050)
		{
			listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/SyreRia.UI/", port));
			listener.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						// GetContext blocks. Once the listener is closed it throws one of the two
						// exceptions caught below, and the thread ends.
						HttpListenerContext context = listener.GetContext();
						string body = new StreamReader(context.Request.InputStream).ReadToEnd();
						lock (Events)
							Events.Add(string.Format("{0} id={1} key={2} {3}", context.Request.Url.AbsolutePath, context.Request.QueryString["id"], context.Request.QueryString["key"], Uri.UnescapeDataString(body)));
						context.Response.Close();
					}
				}
				catch (HttpListenerException) { }
				catch (ObjectDisposedException) { }
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Waits until the VPN states received, without repeats, hold the given states in order
		/// </summary>
		public void WaitForStates(params string[] states)
		{
			string[] received = null;
			for (DateTime end = DateTime.Now.AddSeconds(40); DateTime.Now < end; Thread.Sleep(200))
			{
				lock (Events)
					received = Events.Select(e => e.Substring(e.LastIndexOf(' ') + 1)).ToArray();
				// The given states must appear in order, and other states may come between them.
				// For example, A, A, X, B, C holds A, B, C. Events accumulate for the listener's
				// whole life, so the match runs over everything received so far.
				int next = 0;
				foreach (string state in received)
					if (next < states.Length && state == states[next])
						next++;
				if (next == states.Length)
					return;
			}
			throw new TimeoutException("VPN states received: " + string.Join(", ", received));
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
