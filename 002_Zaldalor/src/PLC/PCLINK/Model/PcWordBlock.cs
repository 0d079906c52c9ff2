/*
 * Adapts WordBlock encoding to PC Link byte order by reversing the byte array before each base
 * decode and after each base encode. Encode chooses ASCII, one-point or two-point encoding from
 * the block's flags.
 */
using System;

using Zaldalor.Utils;

using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.PCLINK.Model
{
  [Serializable]
  public class PcWordBlock : WordBlock
  {
    /// <summary>
    /// ASCII is checked first, so an ASCII block uses EncodeAscii whatever its Point is; every
    /// Point other than 1 goes to the two-point path.
    /// </summary>
    override public byte[] Encode
    {
      get
      {
        if (IsAscii)              return EncodeAscii();
        if (Point.Equals(1))      return Encode1Point();
        return Encode2Point();
      }
    }

    #region encode & Decode

    protected override byte[] Encode2Point()
    {      
      byte[] rb                     = base.Encode2Point();
      Array.Reverse(rb);
      return rb;
    }

    protected override byte[] Encode1Point()
    {      
      byte[] rb                     = base.Encode1Point();
      Array.Reverse(rb);
      return rb;
    }

    /// <summary>
    /// Reverses the caller's array in place before decoding, so the caller's bytes stay reversed
    /// after the call; each decode override below does the same.
    /// </summary>
    protected override string Decode2Int(byte[] bs)
    {
      Array.Reverse(bs);  
      return base.Decode2Int(bs);
    }

    protected override string Decode2Float(byte[] bs)
    {
      Array.Reverse(bs);  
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

    #endregion

    public override string ToString()
    {
      // Address is zero-padded to four digits and Point to two, so address 12 with one point
      // prints as "[D0012] [01]" for a device shown as D.
      return string.Format("[{0}{1:D4}] [{2:d2}] {3,-20} [{4}]", Device, Address, Point, Name, Value);
    }
  }
}
