// Stand-in for Xilium.CefGlue, the .NET binding of the Chromium Embedded Framework (a renderer that is not
// served and cannot run here). It holds only the members the SyreRia UI calls. No engine is loaded:
// CefRuntime.Load throws, so callers take their "engine not initialised" paths; everything that needs the
// engine throws the same way.
using System;
using System.Collections.Specialized;

namespace Xilium.CefGlue
{
	public static class CefRuntime
	{
		internal static Exception NoEngine()
		{
			return new NotSupportedException("No browser engine: Xilium.CefGlue is a stand-in in this build");
		}

		public static void Load()
		{
			throw NoEngine();
		}

		public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo)
		{
			throw NoEngine();
		}

		public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application, IntPtr windowsSandboxInfo)
		{
			throw NoEngine();
		}

		/// <summary>
		/// Does nothing in this stub, unlike CefGlue, where it shuts the engine down, so a caller's
		/// shutdown path runs without throwing.
		/// </summary>
		public static void Shutdown()
		{
		}
	}

	public sealed class CefMainArgs
	{
		public CefMainArgs(string[] args)
		{
			Args = args;
		}

		public string[] Args { get; private set; }
	}

	public sealed class CefSettings
	{
		public string CachePath { get; set; }
		public string BrowserSubprocessPath { get; set; }
		public bool MultiThreadedMessageLoop { get; set; }
	}

	public abstract class CefApp
	{
	}

	public abstract class CefClient
	{
		protected internal virtual CefLoadHandler GetLoadHandler() { return null; }
		protected internal virtual CefLifeSpanHandler GetLifeSpanHandler() { return null; }
		protected internal virtual CefRequestHandler GetRequestHandler() { return null; }
	}

	public enum CefErrorCode
	{
		None = 0,
		Failed = -2,
		Aborted = -3,
	}

	public abstract class CefLoadHandler
	{
		protected internal virtual void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode) { }
		protected internal virtual void OnLoadError(CefBrowser browser, CefFrame frame, CefErrorCode errorCode, string errorText, string failedUrl) { }
	}

	public abstract class CefLifeSpanHandler
	{
		/// <summary>Return true to cancel the engine's own popup window.</summary>
		protected internal virtual bool OnBeforePopup(CefBrowser browser, CefFrame frame, string targetUrl, string targetFrameName) { return false; }
	}

	public abstract class CefRequestHandler
	{
		/// <summary>Return true and call callback.Continue to answer a server's sign-in request.</summary>
		protected internal virtual bool GetAuthCredentials(CefBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, CefAuthCallback callback) { return false; }
	}

	public sealed class CefAuthCallback
	{
		public void Continue(string username, string password) { throw CefRuntime.NoEngine(); }
	}

	public sealed class CefCookieManager
	{
		public static CefCookieManager GetGlobal() { throw CefRuntime.NoEngine(); }
		public bool DeleteCookies(string url, string cookieName) { throw CefRuntime.NoEngine(); }
	}

	public sealed class CefBrowser
	{
		public int Identifier { get { throw CefRuntime.NoEngine(); } }
		public CefFrame GetMainFrame() { throw CefRuntime.NoEngine(); }
	}

	public sealed class CefFrame
	{
		public string Url { get { throw CefRuntime.NoEngine(); } }
		public void LoadUrl(string url) { throw CefRuntime.NoEngine(); }
		public void LoadString(string content, string url) { throw CefRuntime.NoEngine(); }
		public void LoadRequest(CefRequest request) { throw CefRuntime.NoEngine(); }
	}

	public sealed class CefRequest
	{
		public static CefRequest Create() { throw CefRuntime.NoEngine(); }
		public void Set(string url, string method, CefPostData postData, NameValueCollection headers) { throw CefRuntime.NoEngine(); }
	}

	public sealed class CefPostData
	{
		public static CefPostData Create() { throw CefRuntime.NoEngine(); }
		public void Add(CefPostDataElement element) { throw CefRuntime.NoEngine(); }
	}

	public sealed class CefPostDataElement
	{
		public static CefPostDataElement Create() { throw CefRuntime.NoEngine(); }
		public void SetToBytes(byte[] bytes) { throw CefRuntime.NoEngine(); }
	}
}
