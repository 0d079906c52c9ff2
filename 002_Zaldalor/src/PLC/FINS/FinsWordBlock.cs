/*
 * Adapts WordBlock byte order. One-point values are fully reversed, while two-point values have
 * each two-byte half reversed separately, so the order of the two words stays the same. Decoders
 * change the caller's array in place before the base conversion.
 */
using Zaldalor.PLC.Model;
using System;
using Zaldalor.Utils;

namespace Zaldalor.PLC.FINS {
	[Serializable]
	public class FinsWordBlock : WordBlock {
		public override byte[] Encode {
			get {
				Assert.IsTrue(Point>0, "{0} Point Size Error", Point);
				if (IsNumeric) {
					Assert.IsTrue(Point>0 && Point<3, "{0} Point Size Error", Point);
					byte[] bs;
					if (Point.Equals(1)) {
						bs = Encode1Point();
						Array.Reverse(bs);
					} else {
						bs = Encode2Point();
						Reverse2PointNumeric(bs);
					}
					return bs;
				} 
				return EncodeAscii();
			}
		}
		
		/// <summary>
		/// For bytes [a,b,c,d] this yields [b,a,d,c]; bs must hold at least four bytes.
		/// </summary>
		internal void Reverse2PointNumeric(byte[] bs) {
			Array.Reverse(bs, 0, 2);
			Array.Reverse(bs, 2, 2);
		}
		
		protected override string Decode2Int(byte[] bs) {
			Reverse2PointNumeric(bs);
			return base.Decode2Int(bs);
		}
		
		protected override string Decode2Float(byte[] bs) {
			Reverse2PointNumeric(bs);
			return base.Decode2Float(bs);
		}
		
		protected override string Decode1Ushort(byte[] bs) {
			Array.Reverse(bs);
			return base.Decode1Ushort(bs);
		}
		
		protected override string Decode1Short(byte[] bs) {
			Array.Reverse(bs);
			return base.Decode1Short(bs);
		}
	}
}
