/*
 * Describes one site and parses the server's site list. GetSitesDescription downloads a
 * newline-separated response whose first line is the site count, followed by a fixed-size block of
 * lines per site. The total line count selects the format: 6 lines per site for format 1 and 8 for
 * format 2, so 3 sites need 19 or 25 lines. The first line of each block is not read; the next
 * five give id, number, main flag, DNS and name. Format 2 adds LAN address and netmask.
 */
using System;
using System.Text;
using DRARITEC;
using SyreRia.Common;

namespace SyreRia.UI.Common
{
	public class Site
	{
		public System.Guid Id { get; set; }

		public int Number { get; set; }
		public bool MainSite { get; set; }
		public string Dns { get; set; }
		public string Name { get; set; }

		public string LanIpAddress { get; set; }
		public string LanIpNetmask { get; set; }

		public static Site[] GetSitesDescription(Settings settings)
		{
			using (var web_client = NetworkUtils.GetWebClient())
			{
				string url = NetworkUtils.GetWebServerUrl(CommonConfig.WebProtocol + settings.Site.Server + "/BRAVEVANCommon/GetSitesDescription?version=2");
				byte[] bytes = web_client.DownloadData(url);
				string content = Encoding.UTF8.GetString(bytes);
				// Empty lines are dropped, so an empty field changes the line count and fails the
				// format check below.
				string[] lines = content.Replace("\r", "").Split(new char[] {'\n'}, System.StringSplitOptions.RemoveEmptyEntries);
				if (lines.Length == 0) {
					throw new System.Exception("Received unexpected data from server (empty response)");
				}
				int count;
				if (!int.TryParse(lines[0], out count)) {
					throw new DRARITEC.ExceptionFmt("Received unexpected data from server (invalid sites count: '{0}')", lines[0]);
				}
				int lan_data_line_count = 8 * count + 1;
				int format_version;
				if (lines.Length == 6 * count + 1) {
					format_version = 1;
				}
				else if (lines.Length == lan_data_line_count) {
					format_version = 2;
				}
				else {
					throw new DRARITEC.ExceptionFmt("Received unexpected data from server (received {0} lines of content for {1} sites)", lines.Length, count);
				}
				Site[] sites_description = new Site[count];
				for (int i = 0; i < count; i++)
				{
					int index = i * (format_version == 1 ? 6 : 8) + 1;
					sites_description[i] = new Site();
					sites_description[i].Id = System.Guid.Parse(lines[index + 1]);
					sites_description[i].Number = int.Parse(lines[index + 2]);
					sites_description[i].MainSite = bool.Parse(lines[index + 3]);
					sites_description[i].Dns = lines[index + 4];
					sites_description[i].Name = lines[index + 5];
					if (lines.Length != lan_data_line_count) 
					{
						// need interpolation of LAN IP when service does not provide updated values (same hardcoded values as server side)
						sites_description[i].LanIpAddress = string.Format("10.{0}.1.1", sites_description[i].Number);
						sites_description[i].LanIpNetmask = "255.255.0.0";
					}
					else 
					{
						sites_description[i].LanIpAddress = lines[index + 6];	// those values are only provided by server new implementation
						sites_description[i].LanIpNetmask = lines[index + 7];
					}
				}
				return sites_description;
			}
		}
	}
}
