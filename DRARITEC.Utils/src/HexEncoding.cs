using System;
using System.Collections.Generic;

namespace DRARITEC
{
	/// <summary>
	/// Converts hexadecimal text such as "FF.2B.1A" into bytes; characters that are not hex digits are skipped.
	/// </summary>
	public static class HexEncoding
	{
		public static byte[] GetBytes(string hex)
		{
			List<byte> bytes = new List<byte>();
			int high = -1;
			foreach (char c in hex)
			{
				if (!Uri.IsHexDigit(c))
				{
					continue;
				}
				if (high < 0)
				{
					high = Uri.FromHex(c);
				}
				else
				{
					bytes.Add((byte)((high << 4) | Uri.FromHex(c)));
					high = -1;
				}
			}
			return bytes.ToArray();
		}
	}
}
