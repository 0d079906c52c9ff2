using System;
using System.Runtime.InteropServices;

namespace Zaldalor.OPC.Interface
{
	// Pack=2, width data of the OPCITEMRESULT type is changed, alignment is used to construct a C structure in C# memory
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	internal class OPCITEMRESULTintern
	{
		/// <summary>
		/// Field order and widths must stay as declared, because the marshaller maps them to the
		/// native layout in this sequence.
		/// </summary>
		public Int32 hServer;
		public short vtCanonicalDataType;
		public short wReserved;
		[MarshalAs(UnmanagedType.U4)]
		public OPCACCESSRIGHTS dwAccessRights;
		public int dwBlobSize;
		public int pBlob;
	};
}
