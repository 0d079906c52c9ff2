/*
 * Represents a U2 item: Length counts two-byte unsigned values, stored as space-separated text.
 * Encode writes the format byte and length, then each value big-endian, padding with zeros up to
 * Length, and rewrites the text from the bytes; Decoding reads Length*2 bytes back into text. The
 * int constructor range-checks one value; the string and Enum constructors set fields without a
 * check.
 */
using System;
using System.Text;
using Zaldalor.SECSFlow.Core.Utils;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
  /// <summary>
  /// 맞춤식 
  /// </summary>
  [Serializable]
  public class Uint2Format : Format
  {
    public const int TYPE = 168;

    internal override int Multiple
    {
      get
      {
        return 2;
      }
    }

    public Uint2Format() : this(String.Empty, 0) { }
    public Uint2Format(Int32 value) : this(String.Empty, value) { }

    /// <summary>
    /// The range check runs after the chained constructor has already set the fields.
    /// </summary>
    public Uint2Format(String name, Int32 value) : this(1, name, value.ToString())
    {
      Boolean b = NumUtils.RangeCheck(value, 0, 65535);
      Assert.IsTrue(b, "U2 {0} {1}~{2}, {3}", name, UInt16.MinValue, UInt16.MaxValue, value);
    }

    [Obsolete("Deprecated Use Uint2Format(string name, int value)")]
    public Uint2Format(int length, String name, int value) : this(name, value) { }
    
    public Uint2Format(int length, String name, String value)
    {
      this.Length = length;
      this.Name = name;
      this.OriginValue = value;
    }

    public Uint2Format(String name, Enum v)
    {
      Length = 1;
      Name = name;
      EnumValue = v;
    }    

    public override int Type
    {
      get
      {
        return TYPE;
      }
    }

    public override string LogType
    {
      get
      {
        return "U2";
      }
    }

    internal override int Decoding(byte[] bs_all, int pos)
    {          
      // Length is a count of values, so 3 values read 6 bytes.
      int totalSize = Length * 2;      

      byte[] res = new byte[totalSize];
      Array.Copy(bs_all, pos, res, 0, totalSize);

      OriginValue = ArrayToOrgValue(res);
      return pos + totalSize;
    }

    private String ArrayToOrgValue(byte[] bs2)
    {   
      MemoryBuffer mb = new MemoryBuffer(bs2.Length);
      mb.Append(bs2);
      mb.ResetSeek();

      StringBuilder sb = new StringBuilder(bs2.Length * 5);
      for (int i = 0; i < Length; i++)
      {        
        // Reads exactly Length big-endian values, so the buffer must hold at least Length*2 bytes.
        sb.Append(mb.ReadBeUshort());
        sb.Append(" ");
      }
      return sb.ToString().TrimEnd();
    }

    internal override void Encode(MemoryBuffer mb)
    {      
      mb.Append(new byte[] { EncodeAddedLengthType });
      mb.Append(EncodeFormatLength);

      // With empty text, Arrays stays Length*2 zero bytes.
      Arrays = new byte[Length * 2];

      if (!OriginValue.Equals(String.Empty))
      {
        String[] trunk = Value.Split(' ');

            // Origin Value 가 트렁크 값이 Length 와 맞지 않는 경우 값이 짧은 경우는 최대 0으로 채움
        int len = Length > trunk.Length ? trunk.Length : Length;

        MemoryBuffer buffer = new MemoryBuffer(Arrays.Length);
        for (int i = 0; i < len; i++)
        {          
          buffer.AppendBeUshort(OneV(trunk[i]));
        }        
            // Pads to Length: with Length 3 and "1 258", the bytes are 00 01 01 02 00 00.
            for (int i = len; i < Length; i++)
            {
              buffer.AppendBeUshort(0);
            }
        Arrays = buffer.ToBytes;
      }

      mb.Append(Arrays);

      if (!HasAlias)
      {
        OriginValue = this.ArrayToOrgValue(Arrays);
      }
    }

    private UInt16 OneV(String s)
    {
      Boolean b = NumUtils.RangeCheck(s, UInt16.MinValue, UInt16.MaxValue);
      Assert.IsTrue(b, "{0} Overflow value:'{1}' not {2}~{3}", TreeString(), s, UInt16.MinValue, UInt16.MaxValue);
      // The check above has already rejected text outside 0..65535, so this conversion stays in
      // range.
      return Convert.ToUInt16(s);
    }
  }
}
