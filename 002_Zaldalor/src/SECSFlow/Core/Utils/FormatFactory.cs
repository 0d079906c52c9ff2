/*
 * Creates an IFormat for a SECS-II item type, taken either from the numeric format byte or from a
 * text type name.
 */
using Zaldalor.SECSFlow.Core.Object;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Utils
{
  public class FormatFactory
  {
    /// <summary>
    /// Takes the whole SECS-II format byte, in which the low two bits give the count of length
    /// bytes. Each group of four cases ignores those bits, so 0x40 to 0x43 all give AsciiFormat.
    /// </summary>
    public static IFormat NewInstance(int type)
    {
      switch (type)
      {
        // list 
        case 0x00:
        case 0x01:
        case 0x02:
        case 0x03: return new ListFormat();
        // boolean 
        case 0x24:
        case 0x25:
        case 0x26:
        case 0x27: return new BooleanFormat();
        // binary 
        case 0x20:
        case 0x21:
        case 0x22:
        case 0x23: return new BinaryFormat();
        // Int1 
        case 0x64:
        case 0x65:
        case 0x66:
        case 0x67: return new Int1Format();
        // int2 
        case 0x68:
        case 0x69:
        case 0x6A:
        case 0x6B: return new Int2Format();
        // Int4 
        case 0x70:
        case 0x71:
        case 0x72:
        case 0x73: return new Int4Format();
        // Int8  
        case 0x60:
        case 0x61:
        case 0x62:
        case 0x63: return new Int8Format();
        // Uint1 
        case 0xA4:
        case 0xA5:
        case 0xA6:
        case 0xA7: return new Uint1Format();
        // Uint2 
        case 0xA8:
        case 0xA9:
        case 0xAA:
        case 0xAB: return new Uint2Format();
        // Uint4 
        case 0xB0:
        case 0xB1:
        case 0xB2:
        case 0xB3: return new Uint4Format();
        // Uint8 
        case 0xA0:
        case 0xA1:
        case 0xA2:
        case 0xA3: return new Uint8Format();
        // float4 
        case 0x90:
        case 0x91:
        case 0x92:
        case 0x93: return new Float4Format();
        // float8 
        case 0x80:
        case 0x81:
        case 0x82:
        case 0x83: return new Float8Format();
        // ascii 
        case 0x40:
        case 0x41:
        case 0x42:
        case 0x43: return new AsciiFormat();
        // JIS-8 
        case 0x44:
        case 0x45:
        case 0x46:
        case 0x47: return new JisFormat();
      }
      // Any byte outside the listed groups gives XFormat instead of failing.
      return new XFormat();
    }

    public static IFormat NewInstance(string type)
    {
      // Matching is exact and case-sensitive after trimming, so "a" fails while " A " gives
      // AsciiFormat; a null type makes Trim throw.
      string stripped = type.Trim();
      switch (stripped)
      {
        case "A"               : return new AsciiFormat();            // ASCII
        case "L"               : return new ListFormat();             // LIST 
        // BOOLEAN and BL, like J and JIS below, are two names for one format.
        case "BOOLEAN": case "BL": return new BooleanFormat();        // BOOLEAN
        case "B"               : return new BinaryFormat();           // BINARY 
        case "I1"              : return new Int1Format();               // INT1,INT8
        case "I2"              : return new Int2Format();               // INT2,INT16
        case "I4"              : return new Int4Format();               // INT4,INT32
        case "I8"              : return new Int8Format();               // INT8,INT64
        case "U1"              : return new Uint1Format();             // UINT1
        case "U2"              : return new Uint2Format();             // UINT2
        case "U4"              : return new Uint4Format();             // UINT4
        case "U8"              : return new Uint8Format();             // UINT8
        case "F4"              : return new Float4Format();             // FLOAT4
        case "F8"              : return new Float8Format();             // FLOAT8
        case "J": case "JIS"   : return new JisFormat();               // JIS8
        case "X"               : return new XFormat();

        default                : Assert.Fail("Unknown SECS Type '{0}'", stripped); break;
      }
      // Reached only if Assert.Fail returns for an unknown name.
      return null;
    }
  }
}
