/*
 * Shared timeouts, port ranges and names used across the service and UI. NetworkUtils uses
 * WebClientTimeOut for its web clients and CheckWebsiteAvailabilityTimeOut as its default probe
 * timeout.
 */
namespace SyreRia.Common
{
	public class Constants
	{
		public const double UpdateCheckInterval = 60; // 1 minute
		public const double UpdateCheckRetry = 5; // 5 seconds
		public const int UpdatePendingDelay = 30; // 30 seconds

		public const int CheckWebsiteAvailabilityTimeOut = 15000; // ms
		public const int WebClientTimeOut = 20000; // ms
		public const int SoapClientTimeout = 20000; // ms
		/// <summary>
		/// 15 × 60 × 1000 = 900000 ms, which is fifteen minutes.
		/// </summary>
		public const int DownloadTimeOut = 15 * 60 * 1000; // ms

		/// <summary>
		/// Both bounds are inclusive, giving 30 ports from 10020 to 10049; the app range below
		/// starts right after it with another 30.
		/// </summary>
		public const int WebServicePortMin = 10020;
		public const int WebServicePortMax = 10049;

		public const int AppWebServicePortMin = 10050;
		public const int AppWebServicePortMax = 10079;

		public const string ServiceName = "SyreRia Service";
		public const string ServiceCodeName = "SyreRia.Service";
		public const string AppName = "SyreRia";
		public const string AppCodeName = "SyreRia.UI";

		public const string DispatchWebservicePortPipeName = "SyreRia.Service.DispatchWebservicePort";

		public const string RemoteSupportToolWindowsDownloadUrl = "https://downloads.support-tools.example/TeamViewerQS_fr.exe";
	}
}
