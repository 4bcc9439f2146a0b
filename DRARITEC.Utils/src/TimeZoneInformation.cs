/*
 * Sequential Unicode struct matching the Win32 TIME_ZONE_INFORMATION layout for interop
 * marshalling.
 */
using System.Runtime.InteropServices;

namespace DRARITEC
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct TimeZoneInformation
	{
		public int bias;
		/// <summary>
		/// Marshalled inline as a fixed 32-character buffer, so longer names are truncated.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string standardName;
		public SYSTEMTIME standardDate;
		public int standardBias;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string daylightName;
		public SYSTEMTIME daylightDate;
		public int daylightBias;
	}
}
