/*
 * Plain holders for OPC write results and property reads; OPCPropertyData.ToString shows the error
 * code when it is nonzero and the data otherwise.
 */
namespace Zaldalor.OPC.Data
{
	public class OPCWriteResult
	{
		public int Error;
		public int HandleClient;
	};

	public class OPCPropertyData 
	{
		public int PropertyID;	//property description
		public int Error;
		public object Data;

		public override string ToString()
		{
			if (Error != 0)
				return "ID:" + PropertyID + " Error:" + Error;

			return "ID:" + PropertyID + " Data:" + Data;
		}
	}
}
