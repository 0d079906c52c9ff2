/*
 * Word block for KNC devices. Format and Point select text, one-word or two-word encoding, and
 * addresses display per the device's hex flag.
 */
using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.KNC
{
    /// <summary>
    /// 所有块读PLC的接口
    /// </summary>
    [Serializable]
    public class KncWordBlock : WordBlock
    {
        public override byte[] Encode
        {
            get
            {
                if (IsAscii) return EncodeAscii();
                if (Point.Equals(1)) return Encode1Point();
                return Encode2Point();
            }
        }

        public override string ToString()
        {
            return string.Format("[{0}] [{1:d2}] {2,-20} [{3}] {4}", DspAddr, Point, Name, Value, LogKind());
        }

        public override string DspAddr
        {
            get
            {
                var isHexType = ((KncDevice)Device).HexAddrType;
                // Hex devices print "x" and four hex digits (26 gives "x001A"); others print four
                // decimal digits ("0026").
                return string.Format("{0}{1}{2}", Device, isHexType ? "x" : string.Empty,
                    isHexType ? Address.ToString("X4") : Address.ToString("D4"));
            }
        }
    }
}
