/*
 * Defines the fixed Modbus data areas as shared instances, each pairing its standard read function
 * code with its write code and marking whether it holds bits or registers.
 */
using System;

namespace Zaldalor.PLC.Modbus
{
    /// <summary>
    /// http://www.csharpwin.com/csharpspace/210222r2676.shtml
    /// http://www.developerfusion.com/article/8111/crc-processing-for-embedded-processors/
    /// 문서번호 MODBUS1443416139 Modbus Serial Line Protocol Implementation Guide V1.2
    /// http://www.copperhilltech.com/blog/calculating-cyclic-redundancy-checks-with-c/
    /// http://www.embedded.com/design/mcus-processors-and-socs/4025257/%E2%80%9CCRC-and-Checksum-Algorithms
    /// </summary>
    [Serializable]
    public class MbDevice : Zaldalor.PLC.Model.Device
    {
        internal byte ReadCode { get; set; }
        internal byte WriteCode { get; set; }
        internal string Name { get; set; }
        /// <summary>
        /// The constructor is private, so instances come only from the static fields below; the
        /// base code field receives the write code.
        /// </summary>
        private MbDevice(byte rcode, byte wcode, Boolean isbit, String name)
        {
            this.ReadCode = rcode;
            this.WriteCode = wcode;
            this.IsBit = isbit;
            this.Name = name;
            base.code = this.WriteCode;
        }

        public override string ToString()
        {
            return Name;
        }
      
        public static MbDevice B_COIL = new MbDevice(1, 5, true, "COIL");
        public static MbDevice W_HOLD = new MbDevice(3, 16, false, "HOLD");
        public static MbDevice W_FILE = new MbDevice(20, 21, false, "FILE");

        /// <summary>
        /// Modbus input areas are read-only, so their write code is 0, and the base code receives 0
        /// as well.
        /// </summary>
        public static MbDevice B_INPUT = new MbDevice(2, 0, true, "B_IN");
        public static MbDevice W_INPUT = new MbDevice(4, 0, false, "W_IN");
    }
}
