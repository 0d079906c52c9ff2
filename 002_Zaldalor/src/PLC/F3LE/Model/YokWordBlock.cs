/*
 * Reverses the whole byte order relative to the base WordBlock. One-point and two-point numeric
 * encodings are reversed after encoding, and each decode override reverses the caller's array in
 * place before the base conversion. Non-numeric blocks use EncodeAscii unchanged.
 */
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.F3LE.Model {
	[System.Serializable]
	public class YokWordBlock : WordBlock{
		public override byte[] Encode {
			get {
				Assert.IsTrue(Point>0, "{0} Point Size Error", Point);
				if (IsNumeric) {
					// Numeric blocks take one or two points; any other count fails this assert.
					Assert.IsTrue(Point>0 && Point<3, "{0} Point Size Error", Point);
					var bs = new byte[]{};
					if (Point==1) {
						bs = Encode1Point();
						System.Array.Reverse(bs);
					} else {
						bs = Encode2Point();
						System.Array.Reverse(bs);
					}
					return bs;
				} 
				return EncodeAscii();
			}
		}
		
		protected override string Decode2Int(byte[] bs) {
			System.Array.Reverse(bs);
			return base.Decode2Int(bs);
		}
		
		protected override string Decode2Float(byte[] bs) {
			System.Array.Reverse(bs);
			return base.Decode2Float(bs);
		}
		
		protected override string Decode1Ushort(byte[] bs) {
			System.Array.Reverse(bs);
			return base.Decode1Ushort(bs);
		}
		
		protected override string Decode1Short(byte[] bs) {
			System.Array.Reverse(bs);
			return base.Decode1Short(bs);
		}
	}
}
