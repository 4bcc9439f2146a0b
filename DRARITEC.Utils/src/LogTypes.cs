/*
 * Log categories are single bits in lt, while lts holds severity masks where each level includes
 * every lower bit, plus separate file and event output flags.
 */
using System;

namespace DRARITEC
{
	[Serializable]
	public enum lt : uint
	{
		Error = 0x1,
		Success = 0x2,
		Warning = 0x4,
		Information = 0x8,
		Debug = 0x10,
		User1 = 0x20,
		User2 = 0x40,
		User3 = 0x80,
		User4 = 0x100,
		User5 = 0x200,
		User6 = 0x400,
		User7 = 0x800,
		User8 = 0x1000,
		User9 = 0x2000,
		User10 = 0x4000,
		User11 = 0x8000,
		User12 = 0x10000,
		User13 = 0x20000,
		User14 = 0x40000,
		User15 = 0x80000,
		User16 = 0x100000,
		LonStack = 0x200000,
		WebServer = 0x400000,
		WebServerDebug = 0x800000,
	}

	[Serializable]
	[Flags]
	public enum lts : uint
	{
		Error = 0x1,
		/// <summary>
		/// 0x7 covers the Error, Success and Warning bits of lt.
		/// </summary>
		Warning = 0x7,
		Information = 0xF,
		Debug = 0x1F,
		/// <summary>
		/// These high bits lie outside every level mask, so they can be ORed with any level.
		/// </summary>
		FileLogging = 0x40000000,
		EventLogging = 0x80000000,
		All = 0xFFFFFFFF,
	}
}
