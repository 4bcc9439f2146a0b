/*
 * Checks the file transfer objects and FilesManager. A BinFileTransfer is serialized and
 * deserialized before being saved, so its content and modification date must survive both steps.
 * FilesManager writes only changed files under BaseFolder and calls its callback once per batch,
 * or from another thread when built that way.
 */
using System;
using System.IO;
using System.Threading;
using DRARITEC;
using Xunit;

namespace DRARITEC.Tests
{
	public class FileTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public FileTests() { Directory.CreateDirectory(dir); }
		public void Dispose() { Directory.Delete(dir, true); }

		[Fact]
		public void FileTransfersCarryContentAndDate()
		{
			string source = Path.Combine(dir, "a.bin"), copy = Path.Combine(dir, "b.bin");
			File.WriteAllBytes(source, new byte[] { 0, 1, 255 });
			var date = new DateTime(2015, 5, 6, 7, 8, 9);
			File.SetLastWriteTime(source, date);

			// The round trip through the binary serializer mimics sending the transfer elsewhere,
			// with the file's bytes and last write time carried inside it.
			var sent = Utils.BinaryBytesToObjectGeneric<BinFileTransfer>(Utils.BinaryObjectToBytesGeneric(new BinFileTransfer(source)));
			sent.SaveToFile(copy);
			Assert.Equal(new byte[] { 0, 1, 255 }, File.ReadAllBytes(copy));
			Assert.Equal(date, File.GetLastWriteTime(copy));
			Assert.Equal(3, sent.GetStream().Length);

			File.WriteAllText(source, "text");
			Assert.Equal("text", new TextFileTransfer(source).Content);
			Assert.Throws<FileNotFoundException>(() => new BinFileTransfer(Path.Combine(dir, "missing")));
		}

		[Fact]
		public void FilesManagerWritesChangedFilesAndNotifiesOnce()
		{
			int updates = 0;
			// Built with false, unlike the threaded manager below, so updates is read directly
			// after EndUpdate with no wait.
			var manager = new FilesManager(() => updates++, false) { BaseFolder = dir };
			manager.BeginUpdate();
			// The relative path creates the sub folder, and true reports that the file changed.
			Assert.True(manager.UpdateFile("sub/one.txt", "1"));
			Assert.True(manager.UpdateFile("two.txt", "2"));
			// Writing the same content again reports no change.
			Assert.False(manager.UpdateFile("two.txt", "2"));
			// Inside BeginUpdate/EndUpdate the callback is held back, and EndUpdate fires it once
			// for both changes.
			Assert.Equal(0, updates);
			manager.EndUpdate();
			Assert.Equal(1, updates);
			Assert.Equal("1", File.ReadAllText(Path.Combine(dir, "sub", "one.txt")));
			Assert.True(Utils.IsSubDirectory(Path.Combine(dir, "sub"), dir));
			// A sibling folder whose name starts with the base path is not a subdirectory, so the
			// check is not a plain string prefix.
			Assert.False(Utils.IsSubDirectory(dir + "-other", dir));
			Assert.False(manager.UpdateFile("two.txt", "2"));
			Assert.Equal(1, updates);
			// EndUpdate without a matching BeginUpdate throws.
			Assert.Throws<Exception>(() => manager.EndUpdate());

			var threaded = new ManualResetEvent(false);
			var in_thread = new FilesManager(() => threaded.Set(), true) { BaseFolder = dir };
			Assert.True(in_thread.UpdateFile("two.txt", "changed"));
			// With true the callback comes from another thread, so the test waits up to five
			// seconds for it.
			Assert.True(threaded.WaitOne(5000));
		}
	}
}
