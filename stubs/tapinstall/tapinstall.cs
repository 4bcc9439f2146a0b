// Stand-in for tapinstall.exe, the Windows TAP driver tool that the service runs: it answers the three commands
// VPNManager gives, naming this machine's network adapters (all but loopback) as TAP adapters of driver 9.0.0.21.
using System;
using System.Linq;
using System.Net.NetworkInformation;

static class TapInstall
{
	static int Main(string[] args)
	{
		string[] adapters = NetworkInterface.GetAllNetworkInterfaces()
			.Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
			.Select(ni => ni.Name).ToArray();
		switch (args.Length > 0 ? args[0] : string.Empty)
		{
			case "hwids":
				foreach (string adapter in adapters)
					Console.WriteLine("ROOT\\NET\\0000\n    Name: {0}\n    Hardware IDs:\n        tap0901", adapter);
				Console.WriteLine("{0} matching device(s) found.", adapters.Length);
				return 0;
			case "drivernodes":
				foreach (string adapter in adapters)
					Console.WriteLine("ROOT\\NET\\0000\n    Name: {0}\nDriver node #0:\n    Driver version is 9.0.0.21", adapter);
				return 0;
			case "update":
				Console.WriteLine("Drivers installed successfully.");
				return 0;
			default:
				Console.Error.WriteLine("usage: tapinstall hwids|drivernodes|update ...");
				return 1;
		}
	}
}
