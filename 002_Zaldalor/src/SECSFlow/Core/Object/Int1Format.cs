/*
 * Represents an I1 (one-byte signed) item whose value is kept as text of space-separated numbers.
 * Construction checks a single value against -128..127 and sets Length to 1. Encode turns the text
 * into bytes, writes the format byte, length and data to the buffer, then rewrites the text from
 * the bytes; Decoding reads Length bytes back into that text.
 */
using System;
using System.Text;
using Zaldalor.SECSFlow.Core.Utils;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
  [Serializable]
  public class Int1Format : Format
  {
    public const int TYPE = 100;

    public Int1Format() : this(String.Empty, 0) { }

    public Int1Format(int value) : this(String.Empty, value) { }

    public Int1Format(String name, int value)
    {
      Boolean b = NumUtils.RangeCheck(value, -128, 127);
      Assert.IsTrue(b, "I1 {0} -128~127, {1}", name, value);

      this.Name = name;
      this.Length = 1;
      this.OriginValue = value.ToString();
    }

    [Obsolete("Deprecated Use Int1Format(string name, int value)")]
    public Int1Format(int length, String name, int value) : this(name, value) { }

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
        return "I1";
      }
    }

    public override string Value
    {
      // A new value drops the bytes of an earlier encode, so the next encode sends it.
      set
      {
        OriginValue = value;
        Arrays = new byte[0];
      }
    }

    internal override int Decoding(byte[] bs_all, int pos)
    {

      int totalSize = Length;

      byte[] res = new byte[totalSize];
      // Reads exactly Length bytes from pos; the returned position is where the next item starts.
      Array.Copy(bs_all, pos, res, 0, totalSize);

      OriginValue = ArrayToOrgValue(res);

      return pos + totalSize;
    }

    private String ArrayToOrgValue(byte[] bs1)
    {
      StringBuilder sb = new StringBuilder(bs1.Length * 3);
      foreach (byte b1 in bs1)
      {
        sb.Append(Convert.ToString(Util.ByteToInt1(b1)));
        sb.Append(" ");
      }
      return sb.ToString().TrimEnd();
    }

    internal override void Encode(MemoryBuffer mb)
    {
      // Text is encoded only while Arrays is empty; setting Value empties it again. Preset Arrays
      // override Length.
      if (Arrays.Length.Equals(0))
      {
        Arrays = new byte[Length];
        if (!OriginValue.Equals(String.Empty))
        {
          String[] trunk = Value.Split(' ');

          // Origin Value 가 트렁크 값이 Length 와 맞지 않는 경우 값이 짧은 경우는 최대 0으로 채움
          int len = Length > trunk.Length ? trunk.Length : Length;

          // Missing values stay zero and values beyond Length are ignored: with Length 3 and "5
          // -2", Arrays is 05 FE 00.
          for (int i = 0; i < len; i++)
          {
            Arrays[i] = OneV(trunk[i]);
          }
        }
      }
      else
      {
        Length = Arrays.Length;
      }

      mb.Append(new byte[] { EncodeAddedLengthType });
      mb.Append(EncodeFormatLength);
      mb.Append(Arrays);

      if (!HasAlias)
      {
        // Unless an alias is set, the text is rebuilt from the encoded bytes, one number per byte,
        // so padded zeros show up in it.
        OriginValue = this.ArrayToOrgValue(Arrays);
      }
    }

    private byte OneV(String s)
    {
      Boolean b = NumUtils.RangeCheck(s, -128, 127);
      Assert.IsTrue(b, "{0} Overflow value:'{1}' not {2}~{3}", TreeString(), s, -128, 127);
      // The cast keeps the low byte, so -1 becomes 0xFF.
      return (byte)NumUtils.IntV(s);
    }
  }
}
