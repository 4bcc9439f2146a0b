/*
 * Shared client helpers: timing constants, locale substitution in URLs, HTML message pages built
 * from embedded templates, and requests to the local service over HTTP on loopback. The service
 * port is read from a named pipe and cached. Any failed service request marks the cached port as
 * stale, so the next request reads it again.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Reflection;
using DRARITEC;
using SyreRia.Common;


namespace SyreRia.UI.Common
{
	public class Utils
	{
		public const double UpdateClientStatusInterval = 1.0;	// second
		public const double UpdateClientStatusRetry = 0.1;	// second

		public const double BRAVEVANCommonRequestInterval = 10.0;	// second
		public const double BRAVEVANCommonRequestFastRetry = 0.25;	// second
		public const double BRAVEVANCommonRequestRetry = 1.0;	// second

		public const double TooltipUpdateInterval = 0.1;	// seconds

		public const double BRAVEVANCommonPingTimeOut = 1.0;	// seconds

		/// <summary>
		/// Replaces every $LOCALE placeholder with the current language code; all other text is
		/// left unchanged.
		/// </summary>
		public static string GetUrlWithParameters(string base_url)
		{
			return base_url
				.Replace("$LOCALE", LocalizedStrings.GetLanguageCode())
			;
		}

		public static string ExecuteServiceWebRequest(string relative_url)
		{
			try
			{
				using (var web_client = SyreRia.UI.Common.Utils.GetServiceWebClient())
				{
					return web_client.DownloadString(GetServiceBaseUrl() + relative_url);
				}
			}
			catch
			{
				// Marks the port as stale before rethrowing, so the next call reads the service
				// port from the pipe again.
				UpdateServicePort = true;
				throw;
			}
		}

		public static string ExecuteServiceWebRequest(string relative_url, string data)
		{
			try
			{
				using (var web_client = SyreRia.UI.Common.Utils.GetServiceWebClient())
				{
					return web_client.UploadString(GetServiceBaseUrl() + relative_url, data);
				}
			}
			catch
			{
				UpdateServicePort = true;
				throw;
			}
		}

		/// <summary>
		/// Loads the popup or plain template and fills in ${Title} and ${Body}; if the resource is
		/// missing or unreadable, the plain text is returned instead.
		/// </summary>
		public static string GetMessageHtmlPageContent(bool popup, string title, string text)
		{
			string html = null;
			try {
				// Assembly resource name scheme: "<project namespace>.<folder>.<file name>"
				using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(String.Format("SyreRia.UI.Common.Resources.web-error{0}.html", popup ? "-popup" : String.Empty)))
				{
					using (StreamReader sr = new StreamReader(stream))
					{
						html = sr.ReadToEnd();
						html = html.Replace("${Title}", title);
						html = html.Replace("${Body}", text);
					}
				}
			}
			catch {
				html = text;
			}
			return html;
		}

		// local support for communicating with server, keep server dynamic port synchronized
		private static bool UpdateServicePort = true;
		/// <summary>
		/// Starts at the minimum service port and keeps the last known port when a pipe read fails.
		/// </summary>
		private static int ServicePort = Constants.WebServicePortMin;

		/// <summary>
		/// Connects with a 2.5 second timeout and reads one line. A non-numeric line keeps the old
		/// port but still clears the stale flag, while a connection error leaves the flag set so
		/// the next call tries again.
		/// </summary>
		private static int GetServicePort()
		{
			if (UpdateServicePort)
			{
				try
				{
					using (var pipe_client = new NamedPipeClientStream(".", Constants.DispatchWebservicePortPipeName, PipeDirection.In, PipeOptions.None))
					{
						using (var reader = new StreamReader(pipe_client))
						{
							pipe_client.Connect(2500);
							int port;
							if (int.TryParse(reader.ReadLine(), out port))
							{
								ServicePort = port;
							}
						}
					}
					Log.Info("Connections to {0} will be directed to port {1}", "SyreRia.Service", ServicePort);
					UpdateServicePort = false;
				}
				catch (System.Exception ex)
				{
					Log.Error("Error reading webservice port from pipe. Reason: {0}", ex);
				}
			}
			return ServicePort;
		}

		private static string GetServiceBaseUrl()
		{
			return String.Format("http://127.0.0.1:{0}", GetServicePort());
		}

		private static System.Net.WebClient GetServiceWebClient()
		{
			return new AdvancedWebClient()
			{
				TimeOut = Constants.WebClientTimeOut
			};
		}
	}
}
