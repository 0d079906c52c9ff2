using System;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.GP.Model
{
  [Serializable]
  public class GpWordBlock : WordBlock
  {
    /// <summary>
    /// Numeric values need Point 1 or 2. One point gives 2 bytes (short or ushort); two points give
    /// 4 bytes (float or int), high word first, as Decode2Int and Decode2Float read them.
    /// </summary>
    public override byte[] Encode
    {
      get
      {        
        Assert.IsTrue(Point > 0, "{0} Point Size Error", Point);

        if (IsNumeric)
        {
          Assert.IsTrue(Point > 0 && Point < 3, "{0} Point Size Error", Point);
          byte[] bs = new byte[0];
          if (Point == 1)
          {
            bs = IsSigned ? BitConverter.GetBytes((short)IntValue) : BitConverter.GetBytes((ushort)IntValue);
          }
          else
          {
            bs = IsFloat ? BitConverter.GetBytes(FloatValue) : BitConverter.GetBytes(IntValue);
            bs = new byte[] { bs[2], bs[3], bs[0], bs[1] };
          }          
          return bs;
        }

        MemoryBuffer mb = new MemoryBuffer(Point * 2);
        // OrgValue itself is left space-padded to Point*2 characters, and only the first Point*2
        // converted bytes are written, each pair swapped as DecodeAscii swaps it back.
        OrgValue = OrgValue.PadRight(Point * 2);
        byte[] t = CharsetUtils.Change(OrgValue);
        mb.Append(t, 0, Point * 2);
        byte[] b = mb.ToBytes;
        AsciiSwapChar(b);
        return b;
      }
    }

    protected override string DecodeAscii(byte[] bs)
    {
      BitUtils.ReplaceNullToSpace(bs);
      AsciiSwapChar(bs);
      return CharsetUtils.Change(bs);
    }

    /// <summary>
    /// The two 16-bit words are swapped before conversion. Bytes 01 00 02 00 become 02 00 01 00,
    /// which reads as 65538.
    /// </summary>
    protected override string Decode2Int(byte[] bs)
    {
      Byte[] bs4 = new Byte[4];
      Array.Copy(bs, 0, bs4, 2, 2);
      Array.Copy(bs, 2, bs4, 0, 2);
      return BitConverter.ToInt32(bs4, 0).ToString();
    }

    /// <summary>
    /// Uses the same word swap as Decode2Int, but reads the result as a float.
    /// </summary>
    protected override string Decode2Float(byte[] bs)
    {
      Byte[] bs4 = new Byte[4];
      Array.Copy(bs, 0, bs4, 2, 2);
      Array.Copy(bs, 2, bs4, 0, 2);
      return BitConverter.ToSingle(bs4, 0).ToString();
    }

    protected override string Decode1Ushort(byte[] bs)
    {      
      return BitConverter.ToUInt16(bs, 0).ToString();
    }

    protected override string Decode1Short(byte[] bs)
    {
      return BitConverter.ToInt16(bs, 0).ToString();
    }    

    public override string ToString()
    {
      return String.Format("[{0}{1}{2}] [{3:d2}] {4,-20} [{5}]", this.Device, "_", this.Address.ToString("D4"), Point, Name, Value);
    }

  }

  [Serializable]
  public class GpGroup : Group
  {
    public GpGroup()
    {
      // Every GP group starts with SwapChar enabled.
      SwapChar = true;
    }

    internal override int MaxPointSize
    {
      get
      {
        // At most 400 points per block.
        return 400;
      }
    }

    protected override WordBlock NewWordInstance
    {
      get
      {
        return new GpWordBlock();
      }
    }

    protected override BitBlock NewBitInstance
    {
      get
      {
        return new GpBitBlock();
      }
    }
  }
}
