/*
 * Copies a stream to its end in 4096-byte chunks and returns the total number of bytes copied, as
 * an int.
 */
using System.IO;

namespace DRARITEC.OpenVPN {
	public static class Extensions {
		public static int CopyTo(this Stream source, Stream target) {
			var bytes_copied = 0;

			var buffer = new byte[4096];
			int read;
			while ((read = source.Read(buffer, 0, 4096)) > 0) {
				target.Write(buffer, 0, read);
				bytes_copied += read;
			}

			return bytes_copied;
		}
	}
}
