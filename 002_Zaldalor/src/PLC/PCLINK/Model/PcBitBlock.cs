/*
 * A BitBlock that renders as device, four-digit address, hex bit index, padded name, state and
 * flags.
 */
using System;
using Zaldalor.Utils;
using Zaldalor.PLC.Map;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.PCLINK.Model
{
    [Serializable]
    public class PcBitBlock : BitBlock
    {
        public override string ToString()
        {
            // Address 12 and bit 10 print as "0012.A"; " /R" shows only while auto-off is set and
            // the bit is off.
            return string.Format("[{0}{1:D4}.{2:X}] [1] {3,-20} [{4}]{5}{6}", Device, Address, BitIndex, Name,
                IsBitOn ? "ON" : "OFF",
                (IsAutoOff && !IsBitOn) ? " /R" : string.Empty,
                IsAutoHandshake ? " /H" : string.Empty);
        }
    }
}
