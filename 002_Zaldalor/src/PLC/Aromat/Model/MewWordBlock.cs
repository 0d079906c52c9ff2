/*
 * Picks a word block's byte encoding; ASCII mode outranks the point count.
 */
using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Aromat.Model
{
    [Serializable]
    public class MewWordBlock : WordBlock
    {

        public override byte[] Encode
        {
            get
            {
                if (this.IsAscii)
                    return this.EncodeAscii();
                // Any Point other than 1 gets the two-point form.
                if (this.Point.Equals(1))
                    return this.Encode1Point();
                return this.Encode2Point();
            }
        }
    }
}
