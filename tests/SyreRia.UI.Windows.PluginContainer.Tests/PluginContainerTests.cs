using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// J7: the browser helper (008) run as the engine starts it, through its own Main
public class PluginContainerTests
{
	private static int Run(string arguments, out string output)
	{
		var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyreRia.UI.Windows.PluginContainer.exe");
		var start_info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
		{
			UseShellExecute = false,
			RedirectStandardOutput = true,
			WorkingDirectory = Path.GetTempPath(),
		};
		using (var process = Process.Start(start_info))
		{
			output = process.StandardOutput.ReadToEnd();
			Assert.True(process.WaitForExit(60000));
			return process.ExitCode;
		}
	}

	[Fact]
	public void WithoutArgumentsExitsAtOnceWithoutTheEngine()
	{
		string output;
		Assert.Equal(0, Run(string.Empty, out output));
		Assert.DoesNotContain("[Cef]", output);
	}

	[Fact]
	public void WithArgumentsHandsThemToTheEngineAndExitsWithItsCode()
	{
		// the stand-in engine cannot load: Cef.Initialize logs it and leaves the exit code at 0
		string output;
		Assert.Equal(0, Run("--type=renderer --lang=fr", out output));
		Assert.Contains("[Cef] Browser engine not available", output);
	}
}
