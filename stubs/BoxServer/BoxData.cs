// Stand-in for the box and site server: the data it answers from (data/box.ini), read with Nini.
using System;
using System.Collections.Generic;
using System.Linq;
using Nini.Config;
using SyreRia.UI.Plugin;

namespace BoxServer
{
	public class SiteInfo
	{
		public string Dns;
		public Guid Id;
		public int Number;
		public bool MainSite;
		public string Name;
		public string LanIpAddress;
		public string LanIpNetmask;
		public string[] Access;
	}

	public class UserInfo
	{
		public string Login;
		public string Password;
		public Guid Id;
		public string FirstName;
		public string LastName;
		public string Email;
		public int AccessLevel;
		public bool Admin;
		public bool Vpn;
	}

	public class UpdateInfo
	{
		public string ServiceVersion;
		public string ReleaseTarget;
		public string Path;
		public string Version;
		public string Setup;
	}

	public class BoxData
	{
		public string BoxSite;
		public List<SiteInfo> Sites;
		public List<UserInfo> Users;
		public List<Plugin> Plugins;
		public UpdateInfo Update;
		private readonly string IniPath;

		public BoxData(string ini_path)
		{
			IniPath = ini_path;
			Load();
		}

		/// <summary>
		/// Reads the data file anew (the box's RefreshCache)
		/// </summary>
		public void Load()
		{
			BoxSite = null;
			Sites = new List<SiteInfo>();
			Users = new List<UserInfo>();
			Plugins = new List<Plugin>();
			Update = new UpdateInfo();
			var source = new IniConfigSource(IniPath);
			foreach (IConfig config in source.Configs)
			{
				string[] name = config.Name.Split(new char[] { ' ' }, 2);
				switch (name[0])
				{
				case "Box":
					BoxSite = config.Get("Site");
					break;
				case "Site":
					Sites.Add(new SiteInfo
					{
						Dns = name[1],
						Id = Guid.Parse(config.Get("Id")),
						Number = config.GetInt("Number"),
						MainSite = config.GetBoolean("Main"),
						Name = config.Get("Name"),
						LanIpAddress = config.Get("LanIpAddress"),
						LanIpNetmask = config.Get("LanIpNetmask"),
						Access = List(config.Get("Access", string.Empty)),
					});
					break;
				case "User":
					Users.Add(new UserInfo
					{
						Login = name[1],
						Password = config.Get("Password"),
						Id = Guid.Parse(config.Get("Id")),
						FirstName = config.Get("FirstName"),
						LastName = config.Get("LastName"),
						Email = config.Get("Email"),
						AccessLevel = config.GetInt("AccessLevel"),
						Admin = config.GetBoolean("Admin"),
						Vpn = config.GetBoolean("Vpn"),
					});
					break;
				case "Update":
					Update = new UpdateInfo
					{
						ServiceVersion = config.Get("ServiceVersion"),
						ReleaseTarget = config.Get("ReleaseTarget"),
						Path = config.Get("Path"),
						Version = config.Get("Version"),
						Setup = config.Get("Setup"),
					};
					break;
				case "Plugin":
					var items = new List<PluginItem>();
					for (int i = 1; config.Contains("Item" + i); i++)
					{
						string[] f = List(config.Get("Item" + i));
						items.Add(new PluginItem { Name = f[0], Label = f[1], PanelUrl = f[2], Width = int.Parse(f[3]), Height = int.Parse(f[4]), Items = new PluginItem[0] });
					}
					Plugins.Add(new Plugin { Name = name[1], Items = items.ToArray() });
					break;
				}
			}
		}

		private static string[] List(string value)
		{
			return value.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
		}

		public UserInfo FindUser(string login)
		{
			return Users.FirstOrDefault(p => string.Equals(p.Login, login, StringComparison.OrdinalIgnoreCase));
		}

		public UserInfo FindUser(Guid id)
		{
			return Users.FirstOrDefault(p => p.Id == id);
		}

		public SiteInfo FindSite(string dns)
		{
			return Sites.FirstOrDefault(p => string.Equals(p.Dns, dns, StringComparison.OrdinalIgnoreCase));
		}
	}
}
