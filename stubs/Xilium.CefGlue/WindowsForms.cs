// Stand-in for Xilium.CefGlue.WindowsForms, the Windows Forms browser control of the Chromium Embedded
// Framework binding (not served). Without an engine the control never creates its browser: Browser stays null.
using System.Windows.Forms;

namespace Xilium.CefGlue.WindowsForms
{
	public class CefWebBrowser : Control
	{
		/// <summary>Page loaded once the engine has created the browser.</summary>
		public string StartUrl { get; set; }

		/// <summary>The engine's browser, null until the engine has created it (never, here).</summary>
		public CefBrowser Browser { get; protected set; }

		/// <summary>Called by the engine when it creates the browser, to get the client that receives its events.</summary>
		protected virtual CefClient CreateWebClient()
		{
			return null;
		}
	}
}
