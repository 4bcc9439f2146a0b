/*
 * Persists per-user client settings as XML in the application data folder. Load deserializes the
 * file and falls back to blank settings when it is missing or unreadable. It then fills in drive
 * letter, login and site name defaults, saving again whenever one was filled. Save writes the
 * password only when RememberPassword is set and restores the in-memory value afterwards.
 * ChangeUserPassword posts a line-based request to the site server and saves the new password on
 * success.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DRARITEC;
using SyreRia.Common;
using CryptoUtils = SyreRia.Common.CryptoUtils;
using BRAVEVANCommon = SyreRia.Common.BRAVEVANCommon;

namespace SyreRia.UI.Common
{
	/// <summary>
	/// Server appends a fixed domain suffix to Name; it has only a getter, so XmlSerializer does
	/// not write it to the file.
	/// </summary>
	public class SiteSettings
	{
		public string Name { get; set; }

		public string Server
		{
			get { return String.Format("{0}.sites.example", Name); }
		}

		public SiteSettings()
		{
			Name = String.Empty;
		}
	}

	// user settings are secured and therefore specific to the logged windows user/group
	public class UserSettings
	{
		public string Login { get; set; }
		public bool RememberPassword { get; set; }

		public string DriveLetter { get; set; }

		/// <summary>
		/// Holds the encrypted form of the password; this is what gets serialized and what is sent
		/// to the server.
		/// </summary>
		private string password;
		
		/// <summary>
		/// Setting the stored form clears the decrypted cache, so the next DecryptedPassword read
		/// decrypts the new value.
		/// </summary>
		public string Password
		{
			get { return password; }
			set
			{
				password = value;
				decrypted_password = null;
			}
		}

		private string decrypted_password;

		/// <summary>
		/// Not serialized. Decryption runs once and is cached; setting this property encrypts the
		/// value into password, which keeps both fields consistent.
		/// </summary>
		[XmlIgnore]
		public string DecryptedPassword
		{
			get
			{
				if (decrypted_password == null)
				{
					decrypted_password = CryptoUtils.DecryptString(this.password);
				}
				return decrypted_password;
			}
			set
			{
				this.password = CryptoUtils.EncryptString(value);
				decrypted_password = value;
			}
		}

		public UserSettings()
		{
			Login = String.Empty;
			Password = String.Empty;
			RememberPassword = false;
			DriveLetter = String.Format("{0}:", NetworkFileSystem.DefaultDriveLetter);
		}
	}

	public class Settings
	{
		public SiteSettings Site { get; set; }
		public UserSettings User { get; set; }

		public Settings()
		{
			Site = new SiteSettings();
			User = new UserSettings();
		}

		public static Settings Load()
		{
			Settings settings = null;
			string file_path = System.IO.Path.Combine(InstallUtils.AppDataPath, "SyreRia.UI.xml");

			if (File.Exists(file_path))
			{
				try
				{
					XmlSerializer serializer = new XmlSerializer(typeof(Settings));
					using (System.IO.StreamReader reader = new System.IO.StreamReader(file_path))
					{
						settings = serializer.Deserialize(reader) as Settings;
					}
				}
				catch (Exception ex)
				{
					Log.Warning("Failed to deserialize settings from file '{0}'. Reason: {1}", file_path, ex);
					settings = new Settings();
				}
			}
			else
			{
				Log.Info("No settings available, using blank settings");
				settings = new Settings();
			}
			// initialization or migration for new settings introduced lately
			if (String.IsNullOrEmpty(settings.User.DriveLetter))
			{
				settings.User.DriveLetter = String.Format("{0}:", NetworkFileSystem.DefaultDriveLetter);
				settings.Save();
			}
			// Login defaults to the Windows user name in lower case.
			if (String.IsNullOrEmpty(settings.User.Login))
			{
				settings.User.Login = Environment.UserName.ToLowerInvariant();
				settings.Save();
			}
			if (String.IsNullOrEmpty(settings.Site.Name))
			{
				// The site name is saved only when the lookup succeeded, so a failed lookup is
				// tried again on the next Load.
				if (LoadSiteName(settings))
				{
					settings.Save();
				}
			}
			return settings;
		}

		/// <summary>
		/// Any lookup failure is swallowed and reported as false, leaving the name empty.
		/// </summary>
		private static bool LoadSiteName(Settings settings)
		{
			try
			{
				BRAVEVANCommon.SiteData site = NetworkUtils.GetCurrentSite();
				if (site != null)
				{
					settings.Site.Name = site.DNS;
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		public void Save()
		{
			string file_path = System.IO.Path.Combine(InstallUtils.AppDataPath, "SyreRia.UI.xml");
			// The in-memory password is kept here and restored in finally, so clearing an
			// unremembered password only affects what is written to the file.
			string password = this.User.Password;
			if (this.User.RememberPassword == false)
			{
				this.User.Password = String.Empty;
			}
			try
			{
				System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file_path));
				XmlSerializer serializer = new XmlSerializer(typeof(Settings));
				using (System.IO.StreamWriter writer = new System.IO.StreamWriter(file_path))
				{
					serializer.Serialize(writer, this);
				}
			}
			catch (Exception ex)
			{
				// Wraps any IO or serialization error; the finally block still restores the
				// password.
				throw new DRARITEC.ExceptionFmt("Failed to serialize settings to file '{0}'. Reason: {1}", file_path, ex);
			}
			finally
			{
				this.User.Password = password;
			}
		}

		/// <summary>
		/// Sends the stored encrypted password as previous_password and encrypts the new one before
		/// sending. Returns Success only when a response line is exactly "Ok". Any exception, from
		/// the network or otherwise, becomes ErrorWeb.
		/// </summary>
		public ChangeUserPasswordResult ChangeUserPassword(string new_password)
		{
			try
			{
				using (var web_client = NetworkUtils.GetWebClient())
				{
					var post_data = String.Format(
						"login: {0}\nprevious_password: {1}\nnew_password: {2}\n",
						this.User.Login,
						this.User.Password,
						CryptoUtils.EncryptString(new_password)
					);

					var url = NetworkUtils.GetWebServerUrl(CommonConfig.WebProtocol + this.Site.Server + "/BRAVEVAN.SyreRia/ChangeUserPassword");

					var response = web_client.UploadString(url, post_data);
					var lines = response.Replace("\r", "").Split(new char[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);

					if (lines.Any(p => p == "Ok"))
					{
						// Updates both the stored encrypted value and the cache before saving.
						this.User.DecryptedPassword = new_password;
						this.Save();
						return ChangeUserPasswordResult.Success;
					}
					else if (lines.Any(p => p == "Error: password too simple"))
					{
						return ChangeUserPasswordResult.ErrorPasswordTooSimple;
					}
					else
					{
						return ChangeUserPasswordResult.Error;
					}
				}
			}
			catch (System.Exception ex)
			{
				Log.Error("Error executing change user password webrequest. Reason: {0}", ex);
				return ChangeUserPasswordResult.ErrorWeb;
			}
		}
	}
}
