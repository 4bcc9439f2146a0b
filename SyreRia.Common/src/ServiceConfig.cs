/*
 * Stores service settings in SyreRia.Service.ini under the machine-wide common app data folder,
 * so, unlike the per-user UI file, every user shares it. Save and Load both point the shared
 * NiniMap.ConfigFile at that file, map the static NiniField members, then restore the previous
 * path, logging instead of throwing on failure.
 */
using System;
using DRARITEC;
using System.IO;

namespace SyreRia.Common
{
	/// <summary>
	/// Service configuration
	/// </summary>
	public static class ServiceConfig
	{
		#region Configuration parameters

		[NiniField()] public static int OpenVPNVerbosity = 3;
		[NiniField] public static string AdditionalUpdateServer = string.Empty;
		[NiniField] public static string AdditionalUpdatePath = string.Empty;

		#endregion

		#region Properties
		#endregion

		#region Methods

		public static void Save()
		{
			string previous_path = NiniMap.ConfigFile;

			try
			{
				NiniMap.ConfigFile = Path.Combine(InstallUtils.AppDataCommonPath, "SyreRia.Service.ini");
				NiniMap.Save(typeof(ServiceConfig));
			}
			catch (Exception e)
			{
				Log.Error("Failed to save Service configuration: {0}", e);
			}
			finally
			{
				// Restored in finally so a failed save leaves later NiniMap users on their own
				// file.
				NiniMap.ConfigFile = previous_path;
			}
		}

		public static void Load()
		{
			string previous_path = NiniMap.ConfigFile;

			try
			{
				NiniMap.ConfigFile = Path.Combine(InstallUtils.AppDataCommonPath, "SyreRia.Service.ini");
				NiniMap.Load(typeof(ServiceConfig));
			}
			catch (Exception e)
			{
				Log.Error("Failed to load Service configuration: {0}", e);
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
