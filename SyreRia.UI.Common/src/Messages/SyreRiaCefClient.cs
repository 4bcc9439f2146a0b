using System;
using Xilium.CefGlue;

namespace SyreRia.UI.Common.Messages
{
	/// <summary>
	/// Receives the engine's messages for one browser: the end or failure of a load, pages that open a new
	/// window (shown in the UI's own browser window) and the site server's sign-in requests.
	/// </summary>
	public class SyreRiaCefClient : CefClient
	{
		private readonly SyreRiaCefWebBrowser Browser;
		private readonly LoadHandler Load;
		private readonly LifeSpanHandler LifeSpan;
		private readonly RequestHandler Request;

		public SyreRiaCefClient(SyreRiaCefWebBrowser browser)
		{
			Browser = browser;
			Load = new LoadHandler(this);
			LifeSpan = new LifeSpanHandler();
			Request = new RequestHandler();
		}

		protected override CefLoadHandler GetLoadHandler() { return Load; }
		protected override CefLifeSpanHandler GetLifeSpanHandler() { return LifeSpan; }
		protected override CefRequestHandler GetRequestHandler() { return Request; }

		private class LoadHandler : CefLoadHandler
		{
			private readonly SyreRiaCefClient Client;

			public LoadHandler(SyreRiaCefClient client)
			{
				Client = client;
			}

			protected override void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode)
			{
				Cef.LastActivity = DateTime.Now;
				Client.Browser.OnLoadEnd(frame.Url);
			}

			protected override void OnLoadError(CefBrowser browser, CefFrame frame, CefErrorCode errorCode, string errorText, string failedUrl)
			{
				// an aborted load is one that the user or a new navigation stopped
				if (errorCode == CefErrorCode.Aborted)
					return;
				Client.Browser.OnLoadError(failedUrl, errorCode, errorText);
			}
		}

		private class LifeSpanHandler : CefLifeSpanHandler
		{
			protected override bool OnBeforePopup(CefBrowser browser, CefFrame frame, string targetUrl, string targetFrameName)
			{
				if (Cef.BrowserHandler == null)
					return false;
				Cef.BrowserHandler.OpenBrowser(browser.Identifier, targetFrameName, -1, -1, targetUrl, false, false);
				return true;
			}
		}

		private class RequestHandler : CefRequestHandler
		{
			protected override bool GetAuthCredentials(CefBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, CefAuthCallback callback)
			{
				if (isProxy || string.IsNullOrEmpty(Cef.SessionLogin) || host != Cef.SessionServer)
					return false;
				callback.Continue(Cef.SessionLogin, Cef.SessionPassword);
				return true;
			}
		}
	}
}
