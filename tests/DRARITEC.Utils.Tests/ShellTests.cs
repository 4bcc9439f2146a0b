/*
 * Runs /bin/sh through Shell to check exit codes, captured stdout and stderr, fed input, time-outs
 * and symbolic links.
 */
using System;
using System.IO;
using DRARITEC;
using Xunit;

namespace DRARITEC.Tests
{
	public class ShellTests
	{
		static readonly string Dir = Path.GetTempPath();

		[Fact]
		public void RunsACommandForItsExitCodeAndOutput()
		{
			// ShellCmdWithResult fills {0} with 3 and returns the shell's exit code, 3.
			Assert.Equal(3, Shell.ShellCmdWithResult(Dir, "/bin/sh", "-c \"exit {0}\"", 3));

			// The argument string is formatted, so {{x}} reaches stderr as {x}. The read command
			// waits for the line sent by WriteStdIn.
			var sh = new Shell(Dir, "/bin/sh", "-c \"pwd; echo {{x}} 1>&2; read a; echo got $a\"");
			string lines = "";
			sh.ShellOutput += line => lines += line + ";";
			sh.Start(-1);
			sh.WriteStdIn(new[] { "input" });
			Assert.Equal(0, sh.Wait(10000));
			// Parameterless WaitForExit also waits for the redirected output to drain, so the
			// lists and the event log are complete.
			sh.Process.WaitForExit();
			Assert.Equal(new[] { Path.GetFullPath(Dir).TrimEnd('/'), "got input" }, sh.StandardOutput);
			Assert.Equal(new[] { "{x}" }, sh.ErrorOutput);
			Assert.Equal(string.Join(";", sh.StandardOutput) + ";", lines);
			Assert.Equal(0, sh.ExitCode);
		}

		[Fact]
		public void KillsACommandOnTimeOut()
		{
			// exec makes sleep the shell's own process, so killing it on time-out ends the sleep
			// as well.
			var sh = new Shell(Dir, "/bin/sh", "-c \"exec sleep 30\"");
			Assert.Throws<TimeoutException>(() => sh.Start(300));
			Assert.True(sh.Process.HasExited);
			Assert.Equal(-1, sh.ExitCode);
			Assert.ThrowsAny<Exception>(() => Shell.ShellCmd(Dir, true, "/no/such/program", ""));
		}

		[Fact]
		public void CreatesASymbolicLink()
		{
			string source = Path.GetTempFileName(), link = source + " link";
			try
			{
				File.WriteAllText(source, "linked");
				Shell.CreateSymbolicLink(source, link);
				Assert.Equal("linked", File.ReadAllText(link));
				Assert.True(new FileInfo(link).Attributes.HasFlag(FileAttributes.ReparsePoint));
			}
			finally
			{
				File.Delete(link);
				File.Delete(source);
			}
		}
	}
}
