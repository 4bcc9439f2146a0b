/*
 * Declares COM dual interfaces for shell folder objects, so managed code can call them through a
 * runtime callable wrapper with strings marshaled as BSTRs. A Folder exposes its title and parent,
 * and ParseName turns a name within that folder into a FolderItem whose Name can be read or set.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), ComImport, Guid("FAC32C80-CBE4-11CE-8350-444553540000"), DefaultMember("Name")]
	public interface FolderItem
	{
		[DispId(0)]
		string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }
	}

	[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), ComImport, DefaultMember("Title"), Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
	public interface Folder
	{
		[DispId(0)]
		string Title { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(1610743811)]
		Shell32.Folder ParentFolder { [MethodImpl(MethodImplOptions.InternalCall), DispId(1610743811)] [return: MarshalAs(UnmanagedType.Interface)] get; }
		/// <summary>
		/// DispId values must match the ones the shell object publishes, because dispatch calls are
		/// resolved by ID.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(1610743813)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Shell32.FolderItem ParseName([In][MarshalAs(UnmanagedType.BStr)] string bName);
	}
}
