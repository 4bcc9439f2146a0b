/*
 * Hosts an engine browser in Windows Forms and turns its client's load callbacks into .NET events.
 * The client comes from the factory given at construction. The factory receives this browser so
 * that the client's callbacks can reach OnLoadEnd and OnLoadError.
 */
using System;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;

namespace SyreRia.UI.Common
{
	/// <summary>
	/// The browser control of the UI: its client (Cef.CreateCefClient) reports the end or failure of each load.
	/// </summary>
	public class SyreRiaCefWebBrowser : CefWebBrowser
	{
		private readonly Func<SyreRiaCefWebBrowser, CefClient> ClientFactory;

		public SyreRiaCefWebBrowser(Func<SyreRiaCefWebBrowser, CefClient> client_factory)
		{
			ClientFactory = client_factory;
		}

		public event EventHandler<LoadEndEventArgs> LoadEnd;
		public event EventHandler<LoadErrorEventArgs> LoadError;

		/// <summary>
		/// The base control asks for its client here.
		/// </summary>
		protected override CefClient CreateWebClient()
		{
			return ClientFactory(this);
		}

		internal void OnLoadEnd(string url)
		{
			// The event is raised only when a handler is subscribed; with none, the load result is
			// dropped.
			if (LoadEnd != null)
				LoadEnd(this, new LoadEndEventArgs(url));
		}

		internal void OnLoadError(string url, CefErrorCode error_code, string error_text)
		{
			if (LoadError != null)
				LoadError(this, new LoadErrorEventArgs(url, error_code, error_text));
		}
	}

	public class LoadErrorEventArgs : EventArgs
	{
		public LoadErrorEventArgs(string url, CefErrorCode error_code, string error_text)
		{
			Url = url;
			ErrorCode = error_code;
			ErrorText = error_text;
		}

		public string Url { get; set; }
		public CefErrorCode ErrorCode { get; set; }
		public string ErrorText { get; set; }
	}
}
