/*
 * Lays the service out as an installation in a unique temporary folder and runs it under mono in
 * console mode. It captures stdout and stderr in one buffer and watches the shared log file,
 * reading only from where the log ended when the run started. A test builds a ServiceRun, calls
 * Start, then WaitFor, talks to the service over HTTP with Post or UserStatus, and ends it with
 * Exit. Dispose kills anything left and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyreRia.Service.Tests
{
	/// <summary>
	/// The service laid out as an installation in a temporary folder (run-service.sh --layout-only) and started
	/// from there as a user starts it
	/// </summary>
	public sealed class ServiceRun : IDisposable
	{
		/// <summary>
		/// Found by walking up from the test assembly's folder to the first folder that holds
		/// SyreRia.slnx.
		/// </summary>
		public static readonly string Top = FindTop();
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "syreria-" + Guid.NewGuid().ToString("N"));
		public string Install { get { return Path.Combine(Folder, "Torritec", "SyreRia"); } }
		public Process Process;
		private readonly StringBuilder output = new StringBuilder();
		/// <summary>
		/// This log is shared by every run on the machine, which is why log_start exists.
		/// </summary>
		public static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritec", "SyreRia", "SyreRia.Service.log");
		/// <summary>
		/// The log's length when Start ran, so that WaitFor never matches text written by an
		/// earlier run.
		/// </summary>
		private int log_start;

		public ServiceRun()
		{
			Run("/bin/sh", Path.Combine(Top, "run-service.sh") + " --layout-only " + Folder);
		}

		/// <summary>
		/// With own_temp, the service's temporary folder (where it downloads the setup) is tmp/ in Folder; the
		/// named pipe lies in the temporary folder too, so a pipe client must then share it
		/// </summary>
		public ServiceRun Start(bool own_temp = false)
		{
			// The working directory is Folder, the temporary root, and the installation is found
			// below it.
			ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(Install, "Service", "SyreRia.Service.exe") + " --CONSOLE");
			log_start = File.Exists(LogFile) ? ReadShared(LogFile).Length : 0;
			info.WorkingDirectory = Folder;
			if (own_temp)
				info.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(Folder, "tmp")).FullName;
			info.UseShellExecute = false;
			// stdin is redirected so that Exit can type "exit" into the console.
			info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
			Process = Process.Start(info);
			// The handlers run on other threads, so each append and each read of the buffer takes
			// the lock.
			Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			Process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			Process.BeginOutputReadLine();
			Process.BeginErrorReadLine();
			return this;
		}

		public string Output { get { lock (output) return output.ToString(); } }

		/// <summary>
		/// Waits until the service's console output or its log file holds the text
		/// </summary>
		public void WaitFor(string text, int seconds = 30)
		{
			// Polls every 200 ms until the deadline, checking the console first and then only the
			// part of the log this run wrote.
			for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
			{
				if (Output.Contains(text) || (File.Exists(LogFile) && ReadShared(LogFile).Substring(log_start).Contains(text)))
					return;
			}
			// The message carries the whole console output to show what the service did instead.
			throw new TimeoutException("Service did not log '" + text + "':\n" + Output);
		}

		public static string Post(string path, string body, int port = 10020)
		{
			using (WebClient client = new WebClient())
				return client.UploadString(string.Format("http://127.0.0.1:{0}{1}", port, path), body);
		}

		public static string UserStatus(string account, int ui_port = 10050, string dns = "site1", int port = 10020)
		{
			// The account name is also the login, and the key is "key-" plus the account. For
			// alice, the body starts with "key: key-alice" and ends with "user_login: alice".
			return Post("/UserStatus", string.Format("key: key-{0}\ncomputer_account: {0}\ncomputer_culture: en-US\nwebservice_port: {1}\nserver_dns: {2}\nuser_login: {0}\n", account, ui_port, dns), port);
		}

		public int Exit()
		{
			// The console service reads this command from stdin and shuts down. Its exit code is
			// what the caller checks.
			Process.StandardInput.WriteLine("exit");
			Assert.True(Process.WaitForExit(30000), "service did not stop:\n" + Output);
			return Process.ExitCode;
		}

		public void Dispose()
		{
			// A service still running after a failed test is killed here, so it cannot hold the
			// port into the next test.
			if (Process != null && !Process.HasExited)
			{
				Process.Kill();
				Process.WaitForExit(10000);
			}
			Directory.Delete(Folder, true);
		}

		public static string ReadShared(string path)
		{
			// FileShare.ReadWrite lets the log be read while the service keeps it open for
			// writing.
			using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}

		public static void Run(string file, string arguments)
		{
			using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
			{
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
		}

		private static string FindTop()
		{
			// CodeBase is a URI, and LocalPath turns it into a file path.
			string dir = Path.GetDirectoryName(new Uri(typeof(ServiceRun).Assembly.CodeBase).LocalPath);
			while (!File.Exists(Path.Combine(dir, "SyreRia.slnx")))
				dir = Path.GetDirectoryName(dir);
			return dir;
		}
	}
}
