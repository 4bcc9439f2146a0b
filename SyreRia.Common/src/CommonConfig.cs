/*
 * Holds settings shared across components and loads them from the per-user SyreRia.UI.ini file;
 * UseHttps decides which scheme prefix WebProtocol returns.
 */
using System;
using DRARITEC;
using System.IO;

namespace SyreRia.Common
{
	/// <summary>
	/// Application configuration
	/// </summary>
	public static class CommonConfig
	{
		#region Configuration parameters

		[NiniField] public static bool UseHttps = true;

		#endregion

		#region Properties

		public static string WebProtocol
		{
			get
			{
				return UseHttps ? "https://" : "http://";
			}
		}

		#endregion

		#region Methods

		public static void Load()
		{
			string previous_path = NiniMap.ConfigFile;

			try
			{
				NiniMap.ConfigFile = Path.Combine(InstallUtils.AppDataPath, "SyreRia.UI.ini");
				NiniMap.Load(typeof(CommonConfig));
			}
			catch (Exception e)
			{
				Log.Error("Failed to load common configuration: {0}", e);
			}
			finally
			{
				// Restored even on failure, because NiniMap.ConfigFile is shared static state that
				// ServiceConfig and UIConfig also switch.
				NiniMap.ConfigFile = previous_path;
			}
		}

		#endregion

		#region Utility methods
		#endregion
	}
}
