/*
 * Omron word block that swaps the two bytes inside each 16-bit word when encoding numeric values
 * and before decoding them, leaving word order and ASCII data unchanged.
 */
using System;
using Zaldalor.Utils;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Omron.Model
{
	[Serializable]
	public class OmWordBlock : WordBlock
	{
		public override byte[] Encode
		{
			get
			{
				// Point must be positive for any value, and numeric values allow only 1 or 2;
				// anything else throws AssertException.
				Assert.IsTrue(Point > 0, "{0} Point Size Error", Point);
				if (IsNumeric)
				{
					Assert.IsTrue(Point > 0 && Point < 3, "{0} Point Size Error", Point);

					byte[] bs;
					if (Point.Equals(1))
					{
						bs = Encode1Point();

						//Reverse[0] <-> Reverse[1]
						Array.Reverse(bs);
					}
					else
					{
						bs = Encode2Point();

						//Reverse Reverse[0] <-> Reverse[1] & Reverse[2] <-> Reverse[3]
						Reverse2PointNumeric(bs);
					}
					return bs;
				}

				return EncodeAscii();
			}
		}

		internal void Reverse2PointNumeric(byte[] bs)
		{
			Array.Reverse(bs, 0, 2);
			Array.Reverse(bs, 2, 2);
		}

		protected override string Decode2Int(byte[] bs)
		{
			// The swap is done in place, so the caller's array is changed: bytes A B C D become B
			// A D C.
			Reverse2PointNumeric(bs);
			return base.Decode2Int(bs);
		}

		protected override string Decode2Float(byte[] bs)
		{
			Reverse2PointNumeric(bs);
			return base.Decode2Float(bs);
		}

		protected override string Decode1Ushort(byte[] bs)
		{
			Array.Reverse(bs);
			return base.Decode1Ushort(bs);
		}

		protected override string Decode1Short(byte[] bs)
		{
			Array.Reverse(bs);
			return base.Decode1Short(bs);
		}
	}
}
