/*
 * Encodes a bit block as three bytes: 1, then 0, then the block's raw Byte.
 */
namespace Zaldalor.PLC.LSIS.Model
{
	using Zaldalor.PLC.Model;
	using Zaldalor.Utils;

	using System;
	using System.Runtime.Serialization.Formatters;


	[Serializable]
	public class LsBitBlock : BitBlock
	{
		public override byte[] Encode
		{
			get
			{
				byte[] bs = new byte[3];
				bs[0] = 1;
				bs[2] = Byte; // need exact one byte raw value
				return bs;
			}
		}
	}
}
