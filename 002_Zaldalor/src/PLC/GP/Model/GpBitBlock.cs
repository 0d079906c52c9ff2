/*
 * Display text for a bit block: device, 4-digit address, hex bit index, name and ON/OFF, then "
 * /R" when auto-off and off, and " /H" when auto-handshake is set.
 */
using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.GP.Model
{
    [Serializable]
    public class GpBitBlock : BitBlock
    {
        public override string ToString()
        {
            return string.Format("[{0}_{1}.{2}] [1] {3,-20} [{4}]{5}{6}",
                Device, Address.ToString("D4"), BitIndex.ToString("X")
                , Name, IsBitOn ? "ON" : "OFF",
                IsAutoOff && !IsBitOn ? " /R" : string.Empty,
                IsAutoHandshake ? " /H" : string.Empty);
        }
    }
}
