using System;
using System.IO;
using DRARITEC;
using SyreRia.Common;
using SyreRia.UI.Common.Messages;
using Xilium.CefGlue;

namespace SyreRia.UI.Common
{
	/// <summary>
	/// The UI's wrapper around the browser engine (CEF through Xilium.CefGlue), shared by the UI and by its
	/// helper process that runs the engine's sub-processes. While the engine is not loaded, Initialized
	/// stays false and the callers take their "not initialised" paths.
	/// </summary>
	public static class Cef
	{
		private static readonly object SyncRoot = new object();

		public static bool Initialized { get; private set; }

		/// <summary>
		/// Last time a browser finished loading a page (DateTime.MinValue before the first one)
		/// </summary>
		public static DateTime LastActivity { get; internal set; } = DateTime.MinValue;

		internal static IBrowserHandler BrowserHandler { get; private set; }

		// the site server the browsers sign in to, with the user's credentials
		internal static string SessionServer { get; private set; }
		internal static string SessionLogin { get; private set; }
		internal static string SessionPassword { get; private set; }

		private static string CachePath
		{
			get { return Path.Combine(InstallUtils.AppDataPath, "WebCache"); }
		}

		// the cache was made by this version of the UI; once this file is removed the cache is dropped at the next start
		private static string CacheVersionPath
		{
			get { return Path.Combine(InstallUtils.AppDataPath, "WebCache.version"); }
		}

		/// <summary>
		/// Loads the engine. In the engine's own sub-processes (started with the engine's arguments) the
		/// sub-process runs here to its end and exit_code receives its exit code.
		/// </summary>
		public static void Initialize(IBrowserHandler browser_handler, string server, string[] args, ref int exit_code)
		{
			lock (SyncRoot)
			{
				if (Initialized)
					return;
				try
				{
					CefRuntime.Load();
					var main_args = new CefMainArgs(args ?? new string[0]);
					exit_code = CefRuntime.ExecuteProcess(main_args, null, IntPtr.Zero);
					if (exit_code >= 0)
						return;

					string version = InstallUtils.GetVersionInfo().FileVersion;
					if (!File.Exists(CacheVersionPath) || File.ReadAllText(CacheVersionPath) != version)
					{
						if (Directory.Exists(CachePath))
							Directory.Delete(CachePath, true);
						Directory.CreateDirectory(InstallUtils.AppDataPath);
						File.WriteAllText(CacheVersionPath, version);
					}

					CefRuntime.Initialize(main_args, new CefSettings
					{
						CachePath = CachePath,
						BrowserSubprocessPath = Path.Combine(InstallUtils.AssemblyDirectory, "SyreRia.UI.Windows.PluginContainer.exe"),
						MultiThreadedMessageLoop = true,
					}, null, IntPtr.Zero);

					BrowserHandler = browser_handler;
					SessionServer = server;
					Initialized = true;
					Log.Info("[Cef] Browser engine initialized");
				}
				catch (Exception ex)
				{
					Log.Error("[Cef] Browser engine not available: {0}", ex.Message);
				}
			}
		}

		/// <summary>
		/// Lets the browsers sign in to the site server with the user's credentials
		/// </summary>
		public static void InitializeTalsavikWebSession(string server, string login, string password)
		{
			lock (SyncRoot)
			{
				SessionServer = server;
				SessionLogin = login;
				SessionPassword = password;
			}
		}

		/// <summary>
		/// Forgets the user's credentials and the engine's cookies (logout)
		/// </summary>
		public static void ResetTalsavikWebSession()
		{
			lock (SyncRoot)
			{
				SessionLogin = null;
				SessionPassword = null;
				if (!Initialized)
					return;
				try
				{
					CefCookieManager.GetGlobal().DeleteCookies(string.Empty, string.Empty);
				}
				catch (Exception ex)
				{
					Log.Error("[Cef] Failed to delete the web session cookies: {0}", ex);
				}
			}
		}

		/// <summary>
		/// The client that receives the events of a browser
		/// </summary>
		public static CefClient CreateCefClient(SyreRiaCefWebBrowser browser)
		{
			return new SyreRiaCefClient(browser);
		}

		/// <summary>
		/// Drops the web cache at the next start (the running engine keeps its cache open)
		/// </summary>
		public static void ClearCacheVersion()
		{
			try
			{
				File.Delete(CacheVersionPath);
			}
			catch (Exception ex)
			{
				Log.Error("[Cef] Failed to clear the web cache version: {0}", ex);
			}
		}

		public static void Terminate()
		{
			lock (SyncRoot)
			{
				if (!Initialized)
					return;
				CefRuntime.Shutdown();
				Initialized = false;
			}
		}
	}
}
