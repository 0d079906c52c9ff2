/*
 * Defines a fixed set of six device codes. Each instance wraps a private enum value, exposes its
 * number as the byte Code, and returns the enum's name from ToString. The constructor is private,
 * so these static fields are the only instances.
 */
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.S7
{
    /// <summary>@brief FMEM code names</summary>
    [System.Serializable]
    class S7Device: Device
    {
        private S7Device(eMem e)
        {
            MCode = e;
        }

        public static S7Device PE = new S7Device(eMem.PE),
                                PA = new S7Device(eMem.PA),
                                MK = new S7Device(eMem.MK),
                                DB = new S7Device(eMem.DB),
                                CT = new S7Device(eMem.CT),
                                TM = new S7Device(eMem.TM);

        private eMem MCode { get; set; }

        /// <summary>
        /// DB gives 0x84 and TM gives 0x1D. Every enum value is below 0x100, so the byte cast keeps
        /// it whole.
        /// </summary>
        override public byte Code => (byte) MCode;
        
        override public string ToString() => MCode.ToString();

        private enum eMem
        {
            PE = 0x81,
            PA = 0x82,
            MK = 0x83,
            DB = 0x84,
            CT = 0x1C,
            TM = 0x1D,
        }
    }
}
