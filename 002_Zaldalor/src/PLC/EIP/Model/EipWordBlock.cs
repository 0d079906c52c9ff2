/*
 * Encodes a word block. Point must be positive. Numeric blocks also need Point 1 or 2, which picks
 * the matching encoder; other blocks encode as ASCII.
 */
namespace Zaldalor.PLC.EIP.Model
{
	using System;

	using Zaldalor.PLC.Model;
	using Zaldalor.Utils;

	[Serializable]
	public class EipWordBlock : WordBlock
	{
		public override byte[] Encode
		{
			get
			{
				Assert.IsTrue(Point > 0, "{0} Point Size Error", Point);

				if (IsNumeric)
				{
					Assert.IsTrue(Point > 0 && Point < 3, "{0} Point Size Error", Point);

					if (Point == 1)
					{
						return Encode1Point();
					}
					return Encode2Point();
				}
				return EncodeAscii();
			}
		}
	}
}
