using System.IO.Ports;
using Zaldalor.Utils;

namespace Zaldalor.IO {
  #region Obsoleted
  /// <summary>
  /// [Function Code Embedded if Appropriate!!!]
  /// 
  /// [SimpleReadReqCrcRtu] unitNo, devCode, addr, size
  /// [ReadRspCrcRTU]
  /// 
  /// CRC checksum UTIL, CRC-16/ANSI    
  /// 
  /// [Problem]
  /// modbus & FE-CENP
  /// Fe-CENP ReadRsp(0x01) Address startted from real address not node additional
  /// [0001] 0603EF5530E5C4
  /// [0000] 06000400017088
  /// </summary>
  public static class MbCommUtils {
    static ushort[] crcTable;
    static MbCommUtils() {
      crcTable = ChksumUtils.Crc16GenTable(CHKSUM_CRC.ANSI);
    }
    /// <summary>
    /// RTU read request: unit, function code, big-endian address and count, then the CRC with its
    /// low byte first.
    /// </summary>
    public static MemoryBuffer ReadReqCrcRTU(int unitNo, byte device, int addr, int size) {
      MemoryBuffer mb = new MemoryBuffer(8);

      mb.Append(unitNo);
      mb.Append(new byte[] { device });
      mb.AppendBeUshort(addr);
      mb.AppendBeUshort(size);
      ushort crc = ChksumUtils.Crc16IBM(crcTable, 0xFFFF, mb.ToBytes);
      mb.AppendLeUshort(crc);
      return mb;
    }

    /// <summary>
    /// Appends the CRC of the frame so far, low byte first.
    /// </summary>
    public static void AppendCrc(MemoryBuffer mb) {
      mb.AppendLeUshort(ChksumUtils.Crc16IBM(crcTable, 0xFFFF, mb.ToBytes));
    }

    /// <summary>
    /// Reads unit, function and byte count, steps back one byte to read the count, then reads that
    /// many data bytes plus the 2-byte CRC. For example, count 4 gives 3 + 4 + 2 = 9 bytes.
    /// </summary>
    public static MemoryBuffer ReadRspCrcRTU(SerialComm h) {
      MemoryBuffer mb = new MemoryBuffer(64);
      mb.Append(h.ReadBytes(3));
      mb.PosShift(-1);
      int size = mb.Read1Byte();
      mb.Append(h.ReadBytes(size));
      mb.Append(h.ReadBytes(2));
      mb.ResetSeek();
      return mb;
    }
    /// <summary>
    /// Compares the CRC of all but the last two bytes with the trailing little-endian CRC. The read
    /// position is restored even when the check throws.
    /// </summary>
    public static void CrcCheck(MemoryBuffer mb) {
      int old = mb.Pos;
      try {
         mb.PosChange(0);
        byte[] bytes = mb.ReadBytes(mb.Length - 2);
        int expect = ChksumUtils.Crc16IBM(crcTable, 0xFFFF, bytes);
        int recd = mb.ReadLeUshort();
        Assert.IsTrue(expect == recd, "Modbus crc error exp[{0:X4}] recd[{1:X4}]", expect, recd);
      } finally {
        mb.PosChange(old);
      }
    }
  }
  #endregion
}
