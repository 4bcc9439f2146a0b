/*
 * Child program launched by the tests. It runs as a console application or as a service, and
 * appends a line to the file named by WINSERVICE_TEST_MARKER at each entry point.
 */
using System;
using System.IO;
using System.Threading;
using DRARITEC.WinService;

namespace DRARITEC.WinService.Tests
{
	// Run by the tests in a process of its own (RunApplicationOrService ends the process).
	public class TestProgram : WindowsServiceApplication
	{
		static string marker;
		static string[] arguments;

		public static void Main(string[] args)
		{
			// Kept static because RunAsApplication takes no arguments.
			arguments = args;
			marker = Environment.GetEnvironmentVariable("WINSERVICE_TEST_MARKER");
			new TestProgram().RunApplicationOrService("ovt-winservice-test", args);
		}

		static void Mark(string text)
		{
			File.AppendAllText(marker, text + "\n");
		}

		protected override void RunAsApplication()
		{
			Mark("application");
			if (Utils.ParameterPresent(arguments, "--THROW"))
				throw new InvalidOperationException("body failed");
			if (Utils.ParameterPresent(arguments, "--THREAD"))
			{
				// Thrown on a separate thread so it goes unhandled, while the sleep keeps the body
				// running.
				new Thread(() => { throw new InvalidOperationException("thread failed"); }).Start();
				Thread.Sleep(10000);
			}
		}

		protected override void RunAsServiceStart() { Mark("start"); }

		protected override void RunAsServiceStop() { Mark("stop"); }
	}
}
