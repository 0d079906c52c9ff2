/*
 * Picks the encoding: ASCII if IsAscii, otherwise the one-point form when Point is 1 and the
 * two-point form for any other value.
 */
using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.LSIS.Model
{
    [Serializable]
    public class LsWordBlock : WordBlock
    {
        public override byte[] Encode
        {
            get
            {
                if (IsAscii) return EncodeAscii();
                if (Point == 1) return Encode1Point();
                return Encode2Point();
            }
        }
    }
}
