// Stand-in declarations of the OPC DA COM interfaces that the OPC folder calls (outside code:
// OPC Foundation, Windows COM). Only the called methods, in vtable order. There is no COM on
// Linux/Mono: OpcServerList fails before any of these is reached.
using System;
using System.Runtime.InteropServices;

namespace Zaldalor.OPC.Common
{
	/// <summary>The server browser of OpcEnum: lists server classes by category.</summary>
	[ComImport, Guid("13486D50-4821-11D2-A494-3CB306C10000"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IOPCServerList
	{
		void EnumClassesOfCategories(int cImplemented, ref Guid rgcatidImpl, int cRequired, ref Guid rgcatidReq,
			[MarshalAs(UnmanagedType.IUnknown)] out object ppenumClsid);

		void GetClassDetails(ref Guid clsid, [MarshalAs(UnmanagedType.LPWStr)] out string ppszProgID,
			[MarshalAs(UnmanagedType.LPWStr)] out string ppszUserType);
	}

	/// <summary>An enumerator of GUIDs, 16 bytes each.</summary>
	[ComImport, Guid("0002E000-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IEnumGUID
	{
		[PreserveSig]
		int Next(int celt, IntPtr rgelt, out int pceltFetched);
	}
}

namespace Zaldalor.OPC.Interface
{
	/// <summary>An enumerator of a group's item attributes.</summary>
	[ComImport, Guid("39C13A55-011E-11D0-9675-0020AFD8ADB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IEnumOPCItemAttributes
	{
		[PreserveSig]
		int Next(int celt, out IntPtr ppItemArray, out int pceltFetched);

		void Skip(int celt);

		void Reset();
	}
}
