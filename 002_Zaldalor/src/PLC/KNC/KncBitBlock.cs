/*
 * Bit block for KNC devices that encodes itself as a three-byte frame and formats its address and
 * state for display.
 */
using System;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.KNC {
  [Serializable]
  public class KncBitBlock : BitBlock {
    public override byte[] Encode {
      get {
        // Byte 0 is fixed at 0x01, byte 1 stays zero and byte 2 carries the bit value.
        byte[] b = new byte[3];
        b[0] = 0x01;
        b[2] = Byte;
        return b;
      }
    }
    public override String ToString() {
      return String.Format("[{0}] [1] {1,-20} [{2}]{3}{4} {5}", DspAddr, Name,
        IsBitOn ? "ON" : "OFF", IsAutoOff && !IsBitOn ? " /R" : String.Empty, IsAutoHandshake ? " /H" : String.Empty, LogKind());
    }
    public override String DspAddr {
      get {
        // Address counts bits, 16 per row: address 35 gives row 2, bit 3, shown after the device
        // as 02.03, or as x002.3 in hex mode.
        int row = Address / 16;
        int bit = NumUtils.Remainder(Address, 16);
        bool hex = ((KncDevice)Device).HexAddrType;
        return String.Format("{0}{1}{2}.{3}", Device, hex ? "x" : String.Empty, hex ? row.ToString("X3") : row.ToString("d2"), hex ? bit.ToString("X") : bit.ToString("d2"));
      }
    }

  }
}
