/*
 * Checks that NiniMap takes its ini path from an --ini= argument and calls a type's ConfigLoaded
 * hook after every Load. It also checks that loading LogConfig pushes its values into Log. All of
 * this state is static, so the finally block restores each piece.
 */
using System;
using System.IO;
using DRARITEC;
using Xunit;

namespace DRARITEC.Tests
{
	/// <summary>
	/// The calls below write to section "Probe", which matches the class name without its Config
	/// suffix.
	/// </summary>
	public static class ProbeConfig
	{
		[NiniField] public static double Ratio = 0.5;
		public static int Loaded;
		/// <summary>
		/// Counts hook calls, so two Load calls must give 2.
		/// </summary>
		public static void ConfigLoaded() { Loaded++; }
	}

	public class IniRuleTests
	{
		[Fact]
		public void IniFileFromTheCommandLineAndLoadedHooks()
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
			string log = Path.ChangeExtension(file, ".log");
			string previous = NiniMap.ConfigFile;
			lts level = Log.LogType;
			try
			{
				// Unrecognised arguments such as -x are skipped.
				NiniMap.Initialize(new[] { "-x", "--ini=" + file });
				Assert.Equal(file, NiniMap.ConfigFile);
				NiniMap.Load(typeof(ProbeConfig));
				NiniMap.ConfigureParameter(file, "Probe", "Ratio", "2.25");
				NiniMap.Load(typeof(ProbeConfig));
				Assert.Equal(2.25, ProbeConfig.Ratio);
				Assert.Equal(2, ProbeConfig.Loaded);

				NiniMap.ConfigureParameter(file, "Log", "LogType", "Debug");
				NiniMap.ConfigureParameter(file, "Log", "LogFileName", log);
				NiniMap.Load(typeof(LogConfig));
				Assert.Equal(lts.Debug, Log.LogType);
				Assert.Equal(log, Log.LogFileName);

				NiniMap.ConfigFile = null;
				// With no ConfigFile set, Load throws.
				Assert.Throws<Exception>(() => NiniMap.Load(typeof(ProbeConfig)));
			}
			finally
			{
				LogConfig.LogType = lts.Warning;
				LogConfig.LogFileName = "";
				Log.LogFile = null;
				Log.LogType = level;
				NiniMap.ConfigFile = previous;
				File.Delete(file);
				File.Delete(log);
			}
		}
	}
}
