// Stand-in for the box and site server: `mono BoxServer.exe [data.ini]` serves until it reads "exit" (or, without
// an input, until it is ended).
using System;
using System.IO;
using System.Threading;

namespace BoxServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string data_path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "box.ini");
			var server = new Server(data_path);
			server.Start();
			Console.WriteLine("BoxServer stand-in serving {0} on ports {1} and {2}", data_path, server.Http.Port, server.Soap.Port);
			string line;
			while ((line = Console.ReadLine()) == null || line.Trim() != "exit")
			{
				if (line == null)
					Thread.Sleep(Timeout.Infinite);
			}
			server.Stop();
			return 0;
		}
	}
}
