using System;
using System.Text;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using DRARITEC;
using SyreRia.Common.BRAVEVANCommon;
using SyreRia.Common.DSAController;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace SyreRia.Common
{
	/// <summary>
	/// A class with static methods for network related functions
	/// This class is used by all SyreRia components, especially external helper tools other than SyreRia service and ui
	/// </summary>
	public class NetworkUtils
	{
		#region Properties
		#endregion

		#region Method

		public static string DSAControllerURL = "http://{0}:10010/DSAController";
		public static string BRAVEVANCommonURL = "http://{0}:10010/BRAVEVAN.Common";

		public static BRAVEVANCommon.BRAVEVANCommon GetBRAVEVANCommonClient(string ip_address)
		{
			return new BRAVEVANCommon.BRAVEVANCommon() { Url = string.Format(NetworkUtils.BRAVEVANCommonURL, ip_address), Timeout = Constants.WebClientTimeOut };
		}

		public static DSAController.DSAController GetDSAControllerClient(IPAddress ip_address)
		{
			return new DSAController.DSAController() { Url = string.Format(NetworkUtils.DSAControllerURL, ip_address.ToString()), Timeout = Constants.WebClientTimeOut, CookieContainer = new CookieContainer() };
		}

		public static IPAddress DetectKiboxAddress(ref SiteData[] sites)
		{
			try
			{
				if (NetworkInterface.GetIsNetworkAvailable())
				{
					NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
					foreach (NetworkInterface iface in interfaces)
					{
						if (iface.OperationalStatus == OperationalStatus.Up)
						{
							GatewayIPAddressInformationCollection gateways = iface.GetIPProperties().GatewayAddresses;
							foreach (GatewayIPAddressInformation gateway in gateways)
							{
								if (gateway.Address.AddressFamily == AddressFamily.InterNetwork)
								{
									Log.Debug("Trying to detect Kibox on gateway {0}", gateway.Address);

									try
									{
										SiteData[] gateway_sites = GetCorporateSites(gateway.Address.ToString());
										if (gateway_sites != null)
										{
											if (gateway_sites.Length == 0)
											{
												// Fallback for old Kibox which do not support site selection
												Log.Info("Found Kibox on gateway {0} but no sites returned, probably an old version", gateway.Address);
												sites = gateway_sites;
												return gateway.Address;
											}
											else
											{
												Log.Info("Found Kibox with {0} site(s) on gateway {1}", gateway_sites.Length, gateway.Address);
												sites = gateway_sites;
												return gateway.Address;
											}
										}
									}
									catch { }
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Error("Failed to detect Kibox address: {0}", e);
			}
			return null;
		}

		public static SiteData[] GetCorporateSites(string server_address)
		{
			BRAVEVANCommon.BRAVEVANCommon bravevanCommon = NetworkUtils.GetBRAVEVANCommonClient(server_address);

			try
			{
				return bravevanCommon.GetCorporateSites();
			}
			catch (Exception e)
			{
				Log.Debug("Failed to get corporate sites of {0}: {1}", server_address, e);
				return null;
			}
		}

		public static SiteData GetCurrentSite()
		{
			SiteData[] sites = null;
			IPAddress ip_address = NetworkUtils.DetectKiboxAddress(ref sites);
			if (ip_address == null || sites == null || sites.Length == 0)
			{
				return null;
			}

			foreach (SiteData site in sites)
			{
				if (site.This)
				{
					return site;
				}
			}

			return null;
		}

		public static bool CheckWebsiteAvailability(string address, int timeout = Constants.CheckWebsiteAvailabilityTimeOut)
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
				request.Method = "GET";
				request.Timeout = timeout;
				request.AddRange(0, 9);
				try
				{
					request.GetResponse().Close();
					return true;
				}
				catch (Exception e)
				{
					Log.Debug("[CheckWebsiteAvailability] Error: {0}", e);
					return false;
				}
			}
			catch (Exception e)
			{
				Log.Error("Unexpected error while checking for '{0}' website availability: {1}", address, e);
				return false;
			}
		}

		public static AdvancedWebClient GetWebClient()
		{
			return new AdvancedWebClient
			{
				TimeOut = Constants.WebClientTimeOut,
				Headers = { { "user-agent", Constants.AppName } }
			};
		}

		private static string GetRemoteClientBaseUrl(string ip_address, int port)
		{
			return string.Format("http://{0}:{1}/{2}", ip_address, port, Constants.AppCodeName);
		}
		private static string GetLocalClientBaseUrl(int port)
		{
			return GetRemoteClientBaseUrl("127.0.0.1", port);
		}

		public static string ExecuteRemoteClientWebRequest(string ip_address, int port, string relative_url, string post_data = null)
		{
			string url = GetRemoteClientBaseUrl(ip_address, port) + relative_url;
			Log.Debug("Executing client webrequest '{0}' {1} POST data{2}", url, post_data == null ? "without" : "with", post_data == null ? string.Empty : " (" + post_data + ")");
			using (WebClient client = GetWebClient())
			{
				client.Encoding = Encoding.UTF8;
				if (post_data == null)
				{
					return client.DownloadString(url);
				}
				else
				{
					// A POST request, post data must be encoded as UTF8 and escaped
					post_data = Uri.EscapeDataString(post_data);
					byte[] response_bytes = client.UploadData(url, Encoding.UTF8.GetBytes(post_data));
					return Encoding.UTF8.GetString(response_bytes);
				}
			}
		}

		public static string ExecuteLocalClientWebRequest(int port, string relative_url, string post_data = null)
		{
			return ExecuteRemoteClientWebRequest("127.0.0.1", port, relative_url, post_data);
		}

		public static DnsEndPoint GetOpenVPNEndpoint(string dns)
		{
			DnsEndPoint endpoint = GetDnsSrvEndPoint(string.Format("_openvpn._udp.{0}.boxes.example", dns));
			if (endpoint != null)
			{
				Log.Info("Detected OpenVPN endpoint for '{0}': {1}:{2}", dns, endpoint.Host, endpoint.Port);
			}
			return endpoint;
		}

		public static DnsEndPoint GetDnsSrvEndPoint(string server)
		{
			try
			{
				ARSoft.Tools.Net.Dns.DnsClient dnsClient = new ARSoft.Tools.Net.Dns.DnsClient(ARSoft.Tools.Net.Dns.DnsClient.GetDnsServers(), 10000);
				ARSoft.Tools.Net.Dns.DnsMessage dnsQueryResponse = dnsClient.Resolve(server, ARSoft.Tools.Net.Dns.RecordType.Srv);

				if (dnsQueryResponse == null)
				{
					throw new Exception("The remote name could not be resolved");
				}

				foreach (ARSoft.Tools.Net.Dns.DnsRecordBase dnsRecord in dnsQueryResponse.AnswerRecords)
				{
					if (dnsRecord is ARSoft.Tools.Net.Dns.SrvRecord)
					{
						ARSoft.Tools.Net.Dns.SrvRecord srv = dnsRecord as ARSoft.Tools.Net.Dns.SrvRecord;
						if (srv.Port > 0 && !string.IsNullOrEmpty(srv.Target))
						{
							return new DnsEndPoint(srv.Target, srv.Port);
						}
					}
				}
				throw new Exception("The remote name has been resolved, but no records were found");
			}
			catch (Exception e)
			{
				Log.Error("Failed to get DNS SRV record for server '{0}': {1}", server, e);
				return null;
			}
		}

		private class WebServerStatus
		{
			private const int UpdateInterval = 60; // 60 minutes

			public bool FallbackNeeded
			{
				get;
				set;
			}

			public DateTime LastUpdate
			{
				get;
				set;
			}

			public bool UpdateNeeded
			{
				get
				{
					return DateTime.Now.Subtract(LastUpdate).TotalMinutes >= UpdateInterval;
				}
			}

			public void UpdateStatus(bool error, string host, Exception ex)
			{
				if (FallbackNeeded != error)
				{
					if (error)
					{
						Log.Warning("Server '{0}' is not reachable on ports 80/443, using ports 10080/10443: {1}", host, ex);
					}
					else
					{
						Log.Warning("Server '{0}' is now reachable on ports 80/443", host);
					}
					FallbackNeeded = error;
				}
				LastUpdate = DateTime.Now;
			}
		}

		// Dictionary of Kibox web servers, port status, indexed by URL face base (protocol://host:port, ex http://192.168.42.2:80)
		private static Dictionary<string, WebServerStatus> WebServerStatuses = new Dictionary<string, WebServerStatus>();

		// Returns the web server status matching the URL base
		private static WebServerStatus GetWebServerStatus(string url_base)
		{
			if (!NetworkUtils.WebServerStatuses.ContainsKey(url_base))
			{
				NetworkUtils.WebServerStatuses[url_base] = new WebServerStatus { FallbackNeeded = false, LastUpdate = DateTime.MinValue };
			}
			return NetworkUtils.WebServerStatuses[url_base];
		}

		/// <summary>
		/// Resets the Last Update times of all web servers, will then perform an access test at first use
		/// This is needed when a new site with its own domain is accessed by SyreRia
		/// </summary>
		public static void ResetWebServerUrls()
		{
			foreach (WebServerStatus status in NetworkUtils.WebServerStatuses.Values)
			{
				status.LastUpdate = DateTime.MinValue;
			}
		}

		/// <summary>
		/// Fixes an URL port number, converting 80/443 ports to 10080/10443 ports if needed
		/// </summary>
		/// <param name="url">URL to patch</param>
		/// <returns>The fixed URL</returns>
		public static string GetWebServerUrl(string url)
		{
			// Parse the URL and fallback ports
			UriBuilder builder = new UriBuilder(url);
			int fallback_port;
			switch (builder.Port)
			{
				case 80:
					fallback_port = 10080;
					break;

				case 443:
					fallback_port = 10443;
					break;

				default:
					// Nothing to do, return the URL unchanged
					return url;
			}

			// Check if we have a fallback for this URL, i.e. it is a .boxes.example domain, ensure it is a Kibox web server
			if (builder.Host.EndsWith(".boxes.example"))
			{
				string url_base = new UriBuilder(builder.Scheme, builder.Host, builder.Port, string.Empty).Uri.ToString();
				WebServerStatus status = NetworkUtils.GetWebServerStatus(url_base);
				if (status.UpdateNeeded)
				{
					// Try to connect to the base URL, to try if ports 80/443 are available
					try
					{
						using (AdvancedWebClient client = NetworkUtils.GetWebClient())
						{
							client.TimeOut /= 2; // Use a smaller timeout for faster response
							client.DownloadString(url_base);
						}
						status.UpdateStatus(false, url_base, null);
					}
					catch (Exception e)
					{
						status.UpdateStatus(true, url_base, e);
					}
				}

				// Use a fallback port is needed
				if (status.FallbackNeeded)
				{
					builder.Port = fallback_port;
				}
				return builder.Uri.ToString();
			}
			else
			{
				// Don't change other URLs
				return url;
			}
		}
		#endregion
	}
}
