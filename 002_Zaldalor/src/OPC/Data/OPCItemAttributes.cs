using System.Runtime.InteropServices;
using Zaldalor.OPC.Interface;

namespace Zaldalor.OPC.Data
{
	/// <summary>
	/// The attributes of one item of a group, as OpcEnumItemAttributes reads them.
	/// </summary>
	public class OPCItemAttributes
	{
		public string AccessPath;
		public string ItemID;
		public bool Active;
		public int HandleClient;
		public int HandleServer;
		public OPCACCESSRIGHTS AccessRights;
		public VarEnum RequestedDataType;
		public VarEnum CanonicalDataType;
		public OPCEUTYPE EUType;
		public object EUInfo;
		public byte[] Blob;
	}
}
