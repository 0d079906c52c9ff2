using System;

using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.FINS
{
  [Serializable]
  public class FinsDevice : Device
  {
    private enum eMem
    {
      D     = 0x82,
      E0    = 0xA0,                 //EM-Bank #(Current bank)
      CIO   = 0xB0,
      W     = 0xB1,
      H     = 0xB2
    }

    public static FinsDevice E0   = new FinsDevice(eMem.E0);
    public static FinsDevice D    = new FinsDevice(eMem.D);
    public static FinsDevice W    = new FinsDevice(eMem.W);
    public static FinsDevice CIO  = new FinsDevice(eMem.CIO);
    public static FinsDevice H    = new FinsDevice(eMem.H);

    eMem MCode                    { get; set; }

    /// <summary>
    /// Private, so the five static instances are the only FinsDevice values.
    /// </summary>
    private FinsDevice(eMem e)    { MCode = e; }

    public override byte Code     { get { return (byte)MCode; } }

    /// <summary>
    /// The bit-area code is the word code minus 0x80: D 0x82 gives 0x02, CIO 0xB0 gives 0x30.
    /// </summary>
    internal override byte BitCode{ get { return (byte)(Code - 0x80); } }


    public override string ToString()
    {
      return MCode.ToString();
    }
  }
}
