/*
 * Builds a stream 9 message carrying the received header as one binary item; only function 1
 * copies the received device id.
 */
using Zaldalor.SECSFlow.Core.Object;

namespace Zaldalor.SECSFlow.Core.Utils
{
	/// <summary> Create messages by basic usage.
	/// </summary>
	public class MessageSupport
	{
		public static SFMessage MakeS9FX( int function, SFMessage recd )
		{
			var da = new SFMessage( 9, function );
			
			if ( 1 == function )
				da.DeviceId = recd.DeviceId;
			
			var bf = new BinaryFormat();
			bf.Arrays = recd.Header;
			da.Add( bf );
			return da;
		}
	}
}
