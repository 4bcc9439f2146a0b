/*
 * Managed layout of the Win32 NETRESOURCE structure for P/Invoke, with its constant sets nested as
 * enums. Sequential layout keeps the fields in native order, so reordering them breaks
 * marshalling.
 */
using System;
using System.Runtime.InteropServices;

namespace DRARITEC
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	struct NETRESOURCE 
	{ 
		/// <summary>
		/// Enums based on uint keep each field the size of the native DWORD.
		/// </summary>
		public NETRESOURCE.Scope dwScope;
		public NETRESOURCE.Type dwType; 
		public NETRESOURCE.DisplayType dwDisplayType; 
		public NETRESOURCE.Usage dwUsage;
		public string lpLocalName;
		public string lpRemoteName;
		public string lpComment;
		public string lpProvider;

		public enum DisplayType : uint
		{
			RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
			RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
			RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
			RESOURCEDISPLAYTYPE_SHARE = 0x00000003
		}

		public enum Scope : uint
		{
			RESOURCE_CONNECTED = 0x00000001,
			RESOURCE_GLOBALNET = 0x00000002,
			RESOURCE_REMEMBERED = 0x00000003			
		}
		
		public enum Type : uint
		{
			RESOURCETYPE_ANY = 0x00000000,
			RESOURCETYPE_DISK = 0x00000001,
			RESOURCETYPE_PRINT = 0x00000002
		}
		
		public enum Usage : uint 
		{ 
			RESOURCEUSAGE_CONNECTABLE = 0x00000001,
			RESOURCEUSAGE_CONTAINER	= 0x00000002
		}
	}
}
