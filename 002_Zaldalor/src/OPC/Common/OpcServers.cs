using System;

namespace Zaldalor.OPC.Common
{
	/// <summary>
	/// One OPC server registered on a host, as OpcServerList finds it. Fields, because the COM
	/// calls fill them by ref and out.
	/// </summary>
	public class OpcServers
	{
		public Guid ClsID;
		public string ProgID;
		public string ServerName;
	}
}
