/*
 * Defines the fixed set of FINS memory areas as static FinsDevice instances, each wrapping one
 * eMem value. Code exposes that value as the area byte, and BitCode derives the area byte used for
 * bit access from it.
 */
using System;

using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.FINS
{
  [Serializable]
  public class FinsDevice : Device
  {
    /// <summary>
    /// Each value is the area's code byte; Code returns it unchanged.
    /// </summary>
    private enum eMem
    {
      D     = 0x82,
      E0    = 0xA0,                 //EM-Bank #(Current bank)
      /// <summary>
      /// E1 to EA are numbered banks, while E0 stands for whichever bank is current.
      /// </summary>
      E1    = 0xA1, E2 = 0xA2, E3 = 0xA3, E4 = 0xA4, E5 = 0xA5,
      E6    = 0xA6, E7 = 0xA7, E8 = 0xA8, E9 = 0xA9, EA = 0xAA,
      CIO   = 0xB0,
      W     = 0xB1,
      H     = 0xB2
    }

    public static FinsDevice E0   = new FinsDevice(eMem.E0);
    public static FinsDevice E1   = new FinsDevice(eMem.E1);
    public static FinsDevice E2   = new FinsDevice(eMem.E2);
    public static FinsDevice E3   = new FinsDevice(eMem.E3);
    public static FinsDevice E4   = new FinsDevice(eMem.E4);
    public static FinsDevice E5   = new FinsDevice(eMem.E5);
    public static FinsDevice E6   = new FinsDevice(eMem.E6);
    public static FinsDevice E7   = new FinsDevice(eMem.E7);
    public static FinsDevice E8   = new FinsDevice(eMem.E8);
    public static FinsDevice E9   = new FinsDevice(eMem.E9);
    public static FinsDevice EA   = new FinsDevice(eMem.EA);
    public static FinsDevice D    = new FinsDevice(eMem.D);
    public static FinsDevice W    = new FinsDevice(eMem.W);
    public static FinsDevice CIO  = new FinsDevice(eMem.CIO);
    public static FinsDevice H    = new FinsDevice(eMem.H);

    /// <summary>
    /// The only per-instance state; every member below is computed from it.
    /// </summary>
    eMem MCode                    { get; set; }

    /// <summary>
    /// Private, so the static instances are the only FinsDevice values.
    /// </summary>
    private FinsDevice(eMem e)    { MCode = e; }

    public override byte Code     { get { return (byte)MCode; } }

    /// <summary>
    /// Subtracts 0x80 from the code, for example D 0x82 gives 0x02, CIO 0xB0 gives 0x30 and E3 0xA3
    /// gives 0x23.
    /// </summary>
    internal override byte BitCode{ get { return (byte)(Code - 0x80); } }


    /// <summary>
    /// Returns the enum member name, such as "CIO" or "E3", not the numeric code.
    /// </summary>
    public override string ToString()
    {
      return MCode.ToString();
    }
  }
}
