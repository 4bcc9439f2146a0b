/*
 * Persists per-user UI settings in SyreRia.UI.ini under the user's app data folder, the same file
 * CommonConfig loads its own fields from. Save and Load redirect the shared NiniMap.ConfigFile,
 * map the NiniField members of UIConfig, and restore the prior path in finally; failures are
 * logged and swallowed, so callers see no exception.
 */
using System;
using System.IO;
using DRARITEC;

namespace SyreRia.Common
{
	/// <summary>
	/// UI configuration
	/// </summary>
	public static class UIConfig
	{
		#region Configuration parameters

		[NiniField()] public static bool CheckServiceStatus = true;

		#endregion

		#region Properties
		#endregion

		#region Methods

		public static void Save()
		{
			string previous_path = NiniMap.ConfigFile;

			try
			{
				NiniMap.ConfigFile = Path.Combine(InstallUtils.AppDataPath, "SyreRia.UI.ini");
				NiniMap.Save(typeof(UIConfig));
			}
			catch (Exception e)
			{
				Log.Error("Failed to save UI configuration: {0}", e);
			}
			finally
			{
				NiniMap.ConfigFile = previous_path;
			}
		}

		public static void Load()
		{
			string previous_path = NiniMap.ConfigFile;

			try
			{
				NiniMap.ConfigFile = Path.Combine(InstallUtils.AppDataPath, "SyreRia.UI.ini");
				NiniMap.Load(typeof(UIConfig));
			}
			catch (Exception e)
			{
				Log.Error("Failed to load UI configuration: {0}", e);
			}
			finally
			{
				NiniMap.ConfigFile = previous_path;
			}
		}

		#endregion

		#region Utility methods
		#endregion
	}
}
