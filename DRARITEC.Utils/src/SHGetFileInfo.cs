using System;
using System.Runtime.InteropServices;

namespace DRARITEC
{
	/// <summary>
	/// Matches the native SHFILEINFO; Auto charset lets the marshaler choose the ANSI or Unicode
	/// width.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	public struct SHFILEINFO
	{
		public IntPtr hIcon;
		public int iIcon;
		public uint dwAttributes;
		/// <summary>
		/// The fixed sizes 260 and 80 must match the native buffers, or the marshaled layout
		/// shifts.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)]
		public string szDisplayName;
		[MarshalAs(UnmanagedType.ByValTStr,SizeConst=80)]
		public string szTypeName;
	};

	/// <summary>
	/// Flags are ORed together; the icon-size values in the low bits combine with the request bits
	/// above them.
	/// </summary>
	[Flags]
	public enum SHGFI : int
	{
		//Next items are valid with Unicode or ANSI versions
		//ANSI version will fill the SHFILEINFOA structure ok.
		Icon        = 0x000000100,     // get icon
		DisplayName = 0x000000200,     // get display name
		TypeName    = 0x000000400,     // get type name
		Attributes  = 0x000000800,     // get attributes
		IconLocation  = 0x000001000,     // get icon location
		ExeType     = 0x000002000,     // return exe type
		SysIconIndex  = 0x000004000,     // get system icon index
		LinkOverlay   = 0x000008000,     // put a link overlay on icon
		Selected   = 0x000010000,     // show icon in selected state
		Attr_Specified  = 0x000020000,     // get only specified attributes
		/// <summary>
		/// LargeIcon is zero, so it is the default whenever SmallIcon is not set.
		/// </summary>
		LargeIcon   = 0x000000000,     // get large icon
		SmallIcon   = 0x000000001,     // get small icon
		OpenIcon    = 0x000000002,     // get open icon
		ShellIconSize = 0x000000004,     // get shell size icon
		PIDL     = 0x000000008,     // pszPath is a pidl
		UseFileAttributes = 0x000000010,     // use passed dwFileAttribute
		AddOverlays     = 0x000000020,     // apply the appropriate overlays
		OverlayIndex 	= 0x000000040,     // Get the index of the overlay
	}

	/// <summary>
	/// The eight 16-bit fields must stay in this order to match the native SYSTEMTIME.
	/// </summary>
	[StructLayout (LayoutKind.Sequential)]
	public struct SYSTEMTIME
	{
		public Int16 year;  // 0 means annual daylight saving time switching date
		public Int16 month;  // 0 means standard time
		public Int16 dayOfWeek;
		public Int16 day;
		public Int16 hour;
		public Int16 minute;
		public Int16 second;
		public Int16 milliseconds;
	}

	/// <summary>
	/// The three biases are in minutes; the two dates say when each bias applies.
	/// </summary>
	public struct TZI
	{
		public Int32 bias;
		public Int32 standardBias;
		public Int32 daylightBias;
		public SYSTEMTIME standardDate;
		public SYSTEMTIME daylightDate;
	}
}
