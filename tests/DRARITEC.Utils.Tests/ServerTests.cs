/*
 * Runs the Server host with test servers and checks console commands, the network console and how
 * a failure ends a run. WithServerState sends the config file and log to a fresh temp folder, then
 * restores the console, log and termination state in a finally block. Each test needs this because
 * Server, Log and NiniMap hold shared static state.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using DRARITEC;
using Xunit;

namespace DRARITEC.Tests
{
	public class PlainServer : Server
	{
		public bool Initialized, Finalized, Fail;
		protected override void Initialization() { Initialized = true; }
		protected override void Execute()
		{
			if (Fail) throw new InvalidOperationException("broken");
			// Blocks until the run signals Terminate, so the server stays up until 'exit' or a
			// failure ends the run.
			Terminate.WaitOne();
		}
		protected override void Finalization() { Finalized = true; }

		/// <summary>
		/// Joins and clears the network console thread and zeroes the port, so a later test starts
		/// without either.
		/// </summary>
		public static void EndNetworkConsole()
		{
			NetworkConsoleThread.Join();
			NetworkConsoleThread = null;
			ConsolePort = 0;
		}
	}

	// Created once only: each instance registers its own "hello" command.
	public class SampleServer : PlainServer
	{
		public string Greeted;
		[ConsoleCommand("hello", "greets", "<name>")]
		void Hello(string[] args) { Greeted = args[1]; }
	}

	public class ServerTests
	{
		static void WithServerState(Action<string> body)
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			string ini = NiniMap.ConfigFile;
			lts level = Log.LogType;
			TextWriter out_writer = Console.Out;
			TextReader in_reader = Console.In;
			try
			{
				NiniMap.ConfigFile = Path.Combine(dir, "server.ini");
				Log.InitializeLogFile(Path.Combine(dir, "server.log"));
				body(dir);
			}
			finally
			{
				Server.StopConsole();
				// Clears the termination signal raised by 'exit' or by a test, so it does not
				// carry into the next run.
				Server.GlobalTerminate.Reset();
				Console.SetOut(out_writer);
				Console.SetIn(in_reader);
				Log.LogFile = null;
				Log.LogType = level;
				NiniMap.ConfigFile = ini;
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void RunsUntilExitTypedOnTheConsole()
		{
			WithServerState(dir =>
			{
				var output = new StringWriter();
				Console.SetOut(output);
				// The command name is args[0], so 'hello Bob' stores args[1]. 'log Debug' changes
				// the level, 'nothing' matches no command, and 'exit' ends Run.
				Console.SetIn(new StringReader("help\nlog Debug\nlog\nhello Bob\nnothing\nflush\nexit\n"));
				var server = new SampleServer();
				// InitConsole reads from Console.In, so it comes after SetIn and before the
				// blocking Run.
				Server.InitConsole();
				Server.Run(server);

				Assert.True(server.Initialized && server.Finalized);
				Assert.Equal("Bob", server.Greeted);
				Assert.Equal(lts.Debug, Log.LogType);
				string text = output.ToString();
				Assert.Contains("SampleServer.hello <name>", text);
				Assert.Contains("exit application", text);
				Assert.Contains("No command found (nothing)", text);
				Assert.Contains("[Log]", File.ReadAllText(Path.Combine(dir, "server.ini")));
				string log = File.ReadAllText(Path.Combine(dir, "server.log"));
				Assert.Contains("Log flushed by console key", log);
				Assert.DoesNotContain("new log level = Debug", log);
				Assert.Contains("User aborted application by typing 'exit'", log);
			});
		}

		[Fact]
		public void NetworkConsoleTakesLocalConnectionsOnly()
		{
			WithServerState(dir =>
			{
				var listening = new ManualResetEvent(false);
				// Run blocks on its own thread, so the test waits for the 'Console enabled' log
				// line before probing the port.
				Log.LogCallbackDelegate seen = (time, type, thread, text) => { if (text.Contains("Console enabled")) listening.Set(); };
				Log.OnLog += seen;
				Console.SetIn(new StringReader(""));
				Server.ConsolePort = LocalHttp.FreePort();
				Server.InitConsole();
				var run = new Thread(() => Server.Run(new PlainServer()));
				run.Start();
				try
				{
					Assert.True(listening.WaitOne(5000));
					Assert.Throws<SocketException>(() => new TcpClient("127.0.0.2", Server.ConsolePort));
				}
				finally
				{
					Log.OnLog -= seen;
					Server.GlobalTerminate.Set();
					run.Join();
					PlainServer.EndNetworkConsole();
				}
			});
		}

		[Fact]
		public void AFailingServerStopsTheRun()
		{
			WithServerState(dir =>
			{
				var failing = new PlainServer { Fail = true };
				var other = new PlainServer();
				// failing throws in Execute while other waits on Terminate. Both being finalized
				// shows that the failure ends the whole run.
				Server.Run(failing, other);
				Assert.True(failing.Finalized && other.Finalized);
				Assert.Contains("Fatal error in thread PlainServer", File.ReadAllText(Path.Combine(dir, "server.log")));
			});
		}
	}
}
