// Stand-in for the SyreRia setup program (SyreRia_Setup.exe) that the update servers serve: run (with /S, the silent
// install the service asks for) it installs nothing and only writes its arguments to SyreRia_Setup.ran beside itself.
using System;
using System.IO;

static class Setup
{
	static int Main(string[] args)
	{
		string folder = Path.GetDirectoryName(typeof(Setup).Assembly.Location);
		File.WriteAllText(Path.Combine(folder, "SyreRia_Setup.ran"), string.Join(" ", args));
		return 0;
	}
}
