/*
 * Authenticates the configured login against the site server and returns the user's identity.
 * Authenticate posts login, stored password and client environment details as "key: value" lines,
 * and expects a status line followed by user fields. Each failure status maps to a localized
 * message in error_message, and the method returns null. A weak-password status is the one case
 * that leaves the method as a VerificationException instead of a message.
 */
using System;
using System.Security.Principal;
using DRARITEC;
using SyreRia.Common;
using DSAController = SyreRia.Common.DSAController;
using SyreRia.UI.Common.Resources;

namespace SyreRia.UI.Common
{
	public class User
	{
		public System.Guid Id { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string Email { get; set; }
		public DSAController.eAccessLevel AccessLevel { get; set; }

		public static User Authenticate(Settings settings, out string error_message)
		{
			error_message = String.Empty;
			try
			{
				using (var web_client = NetworkUtils.GetWebClient())
				{
					string language = System.Globalization.CultureInfo.InstalledUICulture.Name;
					string os = Environment.OSVersion.VersionString;
					string os64bits = Environment.Is64BitOperatingSystem.ToString();
					string os_string = DRARITEC.OperatingSystem.GetVersion().ToString();
					var post_data = String.Format(
						"login: {0}\npassword: {1}\nlanguage: {2}\nos: {3}\nos_64bits: {4}\nos_string: {5}\n", 
						settings.User.Login, 
						settings.User.Password,
						language,
						os,
						os64bits,
						os_string
					);
					string url = NetworkUtils.GetWebServerUrl(CommonConfig.WebProtocol + settings.Site.Server + "/BRAVEVAN.SyreRia/CheckUser");
					var response = web_client.UploadString(url, post_data);
					var fields = response.Replace("\r", "").Split(new char[] { '\n' });
					// Only 2 or 7 lines are accepted; empty entries are kept here, so a trailing
					// newline counts as a line.
					if (fields.Length != 2 && fields.Length != 7) {
						throw new System.Exception("Received unexpected data from server");
					}
					int status;
					// A non-numeric status, or a status not matched below, leaves error_message
					// empty and returns null.
					if (int.TryParse(fields[0], out status)) {
						switch ((SyreRia.Common.CheckUserStatus)status) {
						case SyreRia.Common.CheckUserStatus.RequestStatusOk:
							Log.Info("[Authenticate] Authenticated as user '{0}' on site '{1}'", settings.User.Login, settings.Site.Name);
							User user_info = new User();
							user_info.Id = System.Guid.Parse(fields[1]);
							user_info.FirstName = fields[2];
							user_info.LastName = fields[3];
							user_info.Email = fields[4];
							// The access level arrives as its integer value.
							user_info.AccessLevel = (DSAController.eAccessLevel)int.Parse(fields[5]);
							error_message = String.Empty;
							return user_info;
						case SyreRia.Common.CheckUserStatus.RequestStatusBad:
							Log.Error("[Authenticate] Got bad request status from CheckUser request");
							error_message = ApplicationStrings.MsgAuthenticateUnknownError;
							break;
						case SyreRia.Common.CheckUserStatus.UserStatusBad:
							Log.Error("[Authenticate] Got bad user status from CheckUser request");
							error_message = ApplicationStrings.MsgAuthenticateInvalidUser;
							break;
						case SyreRia.Common.CheckUserStatus.PasswordStatusBad:
							Log.Error("[Authenticate] Got bad password status from CheckUser request");
							error_message = ApplicationStrings.MsgAuthenticateInvalidUserOrPassword;
							break;
						case SyreRia.Common.CheckUserStatus.Admin:
							Log.Error("[Authenticate] Got admin user status from CheckUser request");
							error_message = ApplicationStrings.MsgAuthenticateNoAdministratorUser;
							break;
						case SyreRia.Common.CheckUserStatus.PasswordStatusWeak:
							Log.Error("[Authenticate] Got password too simple from CheckUser request");
							// Thrown inside the try; the VerificationException catch below
							// rethrows it, so the general catch does not turn it into an unknown
							// error.
							throw new System.Security.VerificationException("Password is too simple");
						}
					}
				}
			}
			catch (System.Net.WebException ex)
			{
				Log.Error("[Authenticate] Error (web) while trying to authenticate on server '{0}': {1}", settings.Site.Server, ex);
				error_message = ApplicationStrings.MsgAuthenticateNetworkError;
			}
			catch (System.Security.VerificationException)
			{
				throw;
			}
			catch (System.Exception ex)
			{
				Log.Error("[Authenticate] Error while trying to authenticate on server '{0}': {1}", settings.Site.Server, ex);
				error_message = ApplicationStrings.MsgAuthenticateUnknownError;
			}
			return null;
		}
	}
}
