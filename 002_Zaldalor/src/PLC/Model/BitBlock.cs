/*
 * One bit kept in a byte: any non-zero byte reads as on, Value maps it to "1" or "0", and Decode
 * takes the first byte of a read reply.
 */
using System;

namespace Zaldalor.PLC.Model
{
    /// <summary>
    /// One bit. Drivers set the raw state in Byte; IsBitOn reads it.
    /// </summary>
    [Serializable]
    public class BitBlock : Block
    {
        public BitBlock()
        {
            // Point 1 makes Address + Point the next free address when reads are split into
            // chunks.
            Point = 1;
            HandshakeName = string.Empty;
        }

        public byte Byte { get; set; }

        public bool IsBitOn
        {
            // The setter stores only 0 or 1, but the getter takes any non-zero byte a driver
            // writes as on.
            get { return Byte != 0; }
            set { Byte = (byte)(value ? 1 : 0); }
        }

        public bool IsAutoOff { get; set; }
        public bool IsAutoHandshake { get; set; }
        public bool IsHandshakeReply { get; set; }
        public string HandshakeName { get; set; }
        public DateTime BitOnTime { get; set; }

        public override bool IsBit { get { return true; } }

        public override string Value
        {
            get { return IsBitOn ? "1" : "0"; }
            // Any text other than "1", including null or "ON", turns the bit off.
            set { IsBitOn = "1".Equals(value); }
        }

        public override void Decode(byte[] bs)
        {
            // IsChanged is overwritten here, so a change flag left from an earlier read is cleared
            // when the byte is unchanged.
            IsChanged = Byte != bs[0];
            Byte = bs[0];
        }

        /// <summary>One byte, the state.</summary>
        public override byte[] Encode
        {
            get { return new byte[] { Byte }; }
        }

        public override string DspAddr
        {
            // The address is padded to 4 decimal digits and the bit index is written in hex, so
            // address 12, bit 10 gives "0012.A" after the device text.
            get { return string.Format("{0}{1:d4}.{2:X}", Device, Address, BitIndex); }
        }

        public override string ToString()
        {
            // "/R" is shown only for an auto-off bit that is currently off.
            return string.Format("[{0}] [1] {1,-20} [{2}]{3}{4} {5}", DspAddr, Name, IsBitOn ? "ON" : "OFF",
                IsAutoOff && !IsBitOn ? " /R" : string.Empty, IsAutoHandshake ? " /H" : string.Empty, LogKind());
        }
    }
}
