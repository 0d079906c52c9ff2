/*
 * Holds one OPC item result. ToString always prints the error and client handle in hex, and adds
 * value, timestamp and quality text only when Error is 0.
 */
using System;
using System.Text;

namespace Zaldalor.OPC.Data
{
	public class OPCItemState
	{
		public int Error;
		public int HandleClient;     // Item 的客户端Handle
		public Object DataValue;     // Item的数据值
		public Int64 TimeStamp;      // FILETIME
		public Int16 Quality;        // 数据的有效性(quality)

		public override String ToString()
		{
			StringBuilder sb = new StringBuilder("OPCIST: ", 256);
			sb.AppendFormat("error=0x{0:x} hclt=0x{1:x}", Error, HandleClient);
			if (Error == 0)
			{
				sb.AppendFormat(" val={0} time={1} qual=", DataValue, TimeStamp);
				sb.Append(OpcGroup.QualityToString(Quality));
			}

			return sb.ToString();
		}
	}
}
