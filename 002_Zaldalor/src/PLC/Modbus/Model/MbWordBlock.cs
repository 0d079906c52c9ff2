/*
 * Converts Modbus word values by reversing the whole byte array. Encoding reverses the base
 * Encode1Point or Encode2Point output. Decoding reverses the received bytes in place and then
 * reads them directly with BitConverter instead of calling the base decoders. ToString prints a
 * fixed-width row of device, address, points, name and value.
 */
using System;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.Modbus.Model {
	[System.Serializable]
	public class MbWordBlock : WordBlock {
		#region XB
		public override byte[] Encode{
			get{
				Assert.IsTrue(Point>0, "{0} Point Size Error", Point);
				if(IsNumeric){
					Assert.IsTrue(Point>0 && Point<3, "{0} Point Size Error", Point);
					if (Point.Equals(1)) {
						var bs = Encode1Point();
						Array.Reverse(bs);
						return bs;
					} else {
						var bs = Encode2Point();
						Array.Reverse(bs);
						return bs;
					}
				} else {
					return EncodeAscii();
				}
			}
		}
		#endregion
		
		#region collection of 'converting binary to protocol-format-value' methods
		protected override string Decode2Int(byte[] bs) {
			Array.Reverse(bs);
			// BitConverter reads bytes in machine order. On a little-endian host, received
			// [0x00,0x00,0x01,0x02] becomes [0x02,0x01,0x00,0x00], which reads as 258.
			return BitConverter.ToInt32(bs, 0).ToString();
		}
		
		protected override string Decode2Float(byte[] bs) {
			Array.Reverse(bs);
			return BitConverter.ToSingle(bs, 0).ToString();
		}
		
		protected override string Decode1Ushort(byte[] bs) {
			Array.Reverse(bs);
			return BitConverter.ToUInt16(bs, 0).ToString();
		}
		
		protected override string Decode1Short(byte[] bs) {
			Array.Reverse(bs);
			return BitConverter.ToInt16(bs, 0).ToString();
		}
		#endregion
		
		public override string ToString() {
		    return string.Format("[{0}] [{1:d4}] [{2:d2}] {3,-20} [{4}]",
				Device, Address, Point, Name, Value);
		}
	}
}
