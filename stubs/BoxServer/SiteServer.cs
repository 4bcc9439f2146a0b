// Stand-in for the site server's HTTP paths (sign-in, sites, plugins, shares, VPN access) and for the
// addresses the UI checks to detect the Internet: answers from BoxData.
using System;
using System.Collections.Generic;
using System.Linq;
using DRARITEC;
using DRARITEC.WebService;
using SyreRia.Common;
using CryptoUtils = SyreRia.Common.CryptoUtils;
using SyreRia.UI.Plugin;

namespace BoxServer
{
	public class SiteServer
	{
		private readonly BoxData Data;
		private readonly Action<string> Record;

		public SiteServer(BoxData data, Action<string> record)
		{
			Data = data;
			Record = record;
		}

		public void Register(WebService http)
		{
			http.RegisterService("/", Root);
			http.RegisterService("/BRAVEVAN.SyreRia/CheckUser", CheckUser);
			http.RegisterService("/BRAVEVAN.SyreRia/ChangeUserPassword", ChangeUserPassword);
			http.RegisterService("/BRAVEVANCommon/GetSitesDescription", GetSitesDescription);
			http.RegisterService("/BRAVEVANCommon/NotifySyreRiaConnection", NotifySyreRiaConnection);
			http.RegisterService("/BRAVEVANCommon/NotifySyreRiaDisconnection", NotifySyreRiaDisconnection);
			http.RegisterService("/KWXNFS/GetUserAccess", GetUserAccess);
			http.RegisterService("/KWXVPN/IsUserAllowed", IsUserAllowed);
		}

		/// <summary>
		/// The "name: value" lines of a POST body
		/// </summary>
		public static Dictionary<string, string> Fields(WebClientData client_data)
		{
			var fields = new Dictionary<string, string>();
			foreach (string line in (client_data.Content ?? string.Empty).Replace("\r", "").Split('\n'))
			{
				int idx = line.IndexOf(": ");
				if (idx > 0)
					fields[line.Substring(0, idx)] = line.Substring(idx + 2);
			}
			return fields;
		}

		private static string Get(Dictionary<string, string> fields, string name)
		{
			string value;
			return fields.TryGetValue(name, out value) ? value : null;
		}

		// the site a request is for: <site>.sites.example, or the box's own site for an address
		private SiteInfo RequestSite(WebClientData client_data)
		{
			string host = client_data.GetHeader("HOST") ?? string.Empty;
			host = host.Split(':')[0];
			if (host.EndsWith(".sites.example"))
				return Data.FindSite(host.Substring(0, host.Length - ".sites.example".Length));
			return Data.FindSite(Data.BoxSite);
		}

		private void Root(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
		{
			if (client_data.Path != "/")
			{
				response.HttpCode = 404;
				response.Write("Not found");
				return;
			}
			response.Write("BoxServer stand-in");
		}

		private void CheckUser(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
		{
			var fields = Fields(client_data);
			Record("CheckUser " + Get(fields, "login"));
			var user = Data.FindUser(Get(fields, "login") ?? string.Empty);
			string password;
			try
			{
				password = CryptoUtils.DecryptString(Get(fields, "password"));
			}
			catch
			{
				response.Write("{0}\n", (int)CheckUserStatus.RequestStatusBad);
				return;
			}
			CheckUserStatus status;
			lock (Data)
			{
				if (user == null)
					status = CheckUserStatus.UserStatusBad;
				else if (user.Password != password)
					status = CheckUserStatus.PasswordStatusBad;
				else if (user.Admin)
					status = CheckUserStatus.Admin;
				else if (Password.CheckPasswordStrength(password) < PasswordScore.Medium)
					status = CheckUserStatus.PasswordStatusWeak;
				else
					status = CheckUserStatus.RequestStatusOk;
			}
			if (status != CheckUserStatus.RequestStatusOk)
			{
				response.Write("{0}\n", (int)status);
				return;
			}
			response.Write(string.Format("{0}\n{1}\n{2}\n{3}\n{4}\n{5}\n", (int)status, user.Id, user.FirstName, user.LastName, user.Email, user.AccessLevel));
		}

		private void ChangeUserPassword(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
		{
			var fields = Fields(client_data);
			Record("ChangeUserPassword " + Get(fields, "login"));
			var user = Data.FindUser(Get(fields, "login") ?? string.Empty);
			try
			{
				string previous_password = CryptoUtils.DecryptString(Get(fields, "previous_password"));
				string new_password = CryptoUtils.DecryptString(Get(fields, "new_password"));
				lock (Data)
				{
					if (user == null || user.Password != previous_password)
						response.Write("Error: invalid login or password\n");
					else if (Password.CheckPasswordStrength(new_password) < PasswordScore.Medium)
						response.Write("Error: password too simple\n");
					else
					{
						user.Password = new_password;
						response.Write("Ok\n");
					}
				}
			}
			catch (Exception)
			{
				response.Write("Error: invalid request\n");
			}
		}

		private void GetSitesDescription(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
		{
			Record("GetSitesDescription");
			response.Write("{0}\n", Data.Sites.Count);
			foreach (var site in Data.Sites)
			{
				response.Write(string.Format("site\n{0}\n{1}\n{2}\n{3}\n{4}\n{5}\n{6}\n",
					site.Id, site.Number, site.MainSite, site.Dns, site.Name, site.LanIpAddress, site.LanIpNetmask));
			}
		}

		private void NotifySyreRiaConnection(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
		{
			var fields = Fields(client_data);
			Record(string.Format("NotifySyreRiaConnection user_id={0} webservice_port={1} key={2}", Get(fields, "user_id"), Get(fields, "webservice_port"), Get(fields, "key")));
			response.Write(Plugin.Serialize(Data.Plugins.ToArray()));
		}

		private void NotifySyreRiaDisconnection(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
		{
			var fields = Fields(client_data);
			Record(string.Format("NotifySyreRiaDisconnection user_id={0} key={1}", Get(fields, "user_id"), Get(fields, "key")));
			response.Write("Ok\n");
		}

		private UserInfo RequestUser(WebRequestParameters parameters)
		{
			Guid id;
			return parameters.IsPresent("user_id") && Guid.TryParse(parameters["user_id"], out id) ? Data.FindUser(id) : null;
		}

		private void GetUserAccess(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
		{
			var site = RequestSite(client_data);
			var user = RequestUser(parameters);
			Record("GetUserAccess " + (site == null ? "?" : site.Dns));
			if (site == null || user == null)
			{
				response.HttpCode = 404;
				response.Write("Unknown site or user");
				return;
			}
			// 1: access, 2: no access (BRAVEVAN.NFS.Server.ServerAccess)
			response.Write(site.Access.Contains(user.Login, StringComparer.OrdinalIgnoreCase) ? "1" : "2");
		}

		private void IsUserAllowed(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
		{
			var user = RequestUser(parameters);
			Record("IsUserAllowed");
			if (user == null)
			{
				response.HttpCode = 404;
				response.Write("Unknown user");
				return;
			}
			response.Write(user.Vpn ? "True" : "False");
		}
	}
}
