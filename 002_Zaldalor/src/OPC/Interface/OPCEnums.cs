using System;

namespace Zaldalor.OPC.Interface
{
	/// <summary>What a client may do with an item: bit flags.</summary>
	[Flags]
	public enum OPCACCESSRIGHTS
	{
		OPC_READABLE = 1,
		OPC_WRITEABLE = 2
	}

	/// <summary>What the engineering-unit info of an item holds.</summary>
	public enum OPCEUTYPE
	{
		OPC_NOENUM = 0,
		OPC_ANALOG = 1,
		OPC_ENUMERATED = 2
	}
}
