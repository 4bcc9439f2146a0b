/*
 * Checks NiniMap's round trip between static NiniField fields and an ini file. Missing keys are
 * written with their defaults, values changed on disk are read back into the fields, and a
 * malformed file is left untouched. A second test loads from a named file and leaves the main
 * ConfigFile as it was.
 */
using System;
using System.IO;
using DRARITEC;
using Xunit;

namespace DRARITEC.Tests
{
	/// <summary>
	/// Loads into section Sample. Key renames PortNumber to Port in the file.
	/// </summary>
	public static class SampleConfig
	{
		[NiniField] public static string Name = "default";
		[NiniField(Key = "Port")] public static int PortNumber = 10;
		[NiniField] public static bool Enabled = true;
		[NiniField] public static lt Level = lt.Warning;
	}

	public class NiniMapTests
	{
		[Fact]
		public void WritesMissingKeysThenReadsChangedValues()
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
			string previous = NiniMap.ConfigFile;
			try
			{
				NiniMap.ConfigFile = file;
				// The file does not exist yet, so Load creates it from the field defaults.
				NiniMap.Load(typeof(SampleConfig));
				string text = File.ReadAllText(file);
				Assert.Contains("[Sample]", text);
				Assert.Contains("Port = 10", text);

				NiniMap.ConfigureParameter(file, "Sample", "Port", "42");
				NiniMap.ConfigureParameter(file, "Sample", "Name", "changed");
				// The enum value is written by name and parsed back as lt.Error.
				NiniMap.ConfigureParameter(file, "Sample", "Level", "Error");
				NiniMap.Load(typeof(SampleConfig));
				Assert.Equal(42, SampleConfig.PortNumber);
				Assert.Equal("changed", SampleConfig.Name);
				Assert.Equal(lt.Error, SampleConfig.Level);

				// The bare junk line is not a key = value pair, so the update throws and the file
				// text must stay byte for byte the same.
				File.WriteAllText(file, "[Sample]\nPort = 1\njunk\n");
				Assert.ThrowsAny<Exception>(() => NiniMap.ConfigureParameter(file, "Sample", "Port", "2"));
				Assert.Equal("[Sample]\nPort = 1\njunk\n", File.ReadAllText(file));
			}
			finally
			{
				NiniMap.ConfigFile = previous;
				File.Delete(file);
			}
		}

		[Fact]
		public void LoadFromANamedMissingFileCreatesItAndLeavesTheMainIniAlone()
		{
			string main = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
			string named = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
			string previous = NiniMap.ConfigFile;
			try
			{
				File.WriteAllText(main, "[Other]\nKey = 1\n");
				NiniMap.ConfigFile = main;
				// The named file is created from the defaults, while the main file keeps its
				// single Other section.
				NiniMap.Load(typeof(SampleConfig), named);
				Assert.Contains("[Sample]", File.ReadAllText(named));
				Assert.Equal("[Other]\nKey = 1\n", File.ReadAllText(main));
			}
			finally
			{
				NiniMap.ConfigFile = previous;
				File.Delete(main);
				File.Delete(named);
			}
		}
	}
}
