/*
 * WordBlock subclass whose every decoder returns an empty string and whose Encode is a zero-length
 * array, so writes through it carry no data bytes.
 */
using Zaldalor.PLC.Model;
using System;

namespace Zaldalor.PLC.FAKE
{
	[Serializable]
	public class FakeWordBlock : WordBlock
	{
		protected override String DecodeAscii( Byte[] bs ){ return String.Empty; }
		protected override String Decode2Int( Byte[] bs ){ return String.Empty;}
		protected override String Decode2Float( Byte[] bs ){return String.Empty;}
		protected override String Decode1Ushort( Byte[] bs ){return String.Empty;}
		protected override String Decode1Short( Byte[] bs ){return String.Empty;}
		public override byte[] Encode { get { return new byte[0]; } }
	}
}
