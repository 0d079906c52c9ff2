/*
 * Omron memory areas, held as fixed instances keyed by a one-byte code, with a maximum point count
 * set in the private constructor. The code drives three lookups: command text for word reads and
 * writes, the area name for bit writes, and the short display name from ToString. BitCode derives
 * a second byte by subtracting 0x80 from the code.
 */
using System;
using System.IO.Ports;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;
using IDevice = Zaldalor.PLC.Model.Device;

namespace Zaldalor.PLC.Omron
{
    [Serializable]
    public class OmDevice : IDevice
    {
        /// <summary>
        /// Codes not listed, including every E bank from 0xA0 to 0xAA, leave maxPoint at its
        /// default of 0.
        /// </summary>
        private OmDevice(Byte code)
        {
            this.code = code;
            switch (code)
            {
                case 0x41:
                    maxPoint = 0x3C0;
                    break;
                case 0x4D:
                    maxPoint = 32;
                    break;
                case 0x4C:
                    maxPoint = 16;
                    break;
                case 0x50:
                    maxPoint = 16;
                    break;
                case 0x54:
                    maxPoint = 4096;
                    break;
                case 0x82:
                    maxPoint = 32768;
                    break;
                case 0xB1:
                    maxPoint = 512;
                    break;
                case 0xB2:
                    maxPoint = 1536;
                    break;
                case 0x98:
                    maxPoint = 32768;
                    break;
                case 0xB0:
                    maxPoint = 6144;
                    break;
                case 0x89:
                    maxPoint = 4096;
                    break;
            }
        }

        /// <summary>
        /// read picks the first of each pair, so D (0x82) gives "RD" and write gives "WD". E banks
        /// append the low nibble of the code as two hex digits: E3 (0xA3) reads as "RE03" and E10
        /// (0xAA) as "RE0A".
        /// </summary>
        internal string GetHostLinkWordCode(bool read)
        {
            string cmd;
            switch (Code)
            {
                case 0xB0: return read ? "RR" : "WR";
                case 0xB2: return read ? "RH" : "WH";
                case 0x82: return read ? "RD" : "WD";
                case 0x41: return read ? "RJ" : "WJ";
                case 0xA0:
                case 0xA1:
                case 0xA2:
                case 0xA3:
                case 0xA4:
                case 0xA5:
                case 0xA6:
                case 0xA7:
                case 0xA8:
                case 0xA9:
                case 0xAA:
                    cmd = read ? "RE" : "WE"; //测试显示: 目前并不支持E2-E10,而且E1需要配置选择.PLC未模拟8002应该返回错误 但并没有(原Wireshark记录也不能查出)
                    return cmd + (Code & 0xF).ToString("X2");
                default:
                    // Other codes, including IR, T, C, W, DR and TK, go to Assert.Fail; the empty
                    // string is returned if that call comes back.
                    Assert.Fail("OmDevice HostLink Not Support Comm Code,{0}", this);
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only CIO and H have a bit area name, each padded with spaces to four characters.
        /// </summary>
        internal string GetHostLinkBitArea()
        {
            switch (Code)
            {
                case 0xB0:
                    return "CIO ";
                case 0xB2:
                    return "HR  ";
                default:
                    Assert.Fail("Write Bit Not Support,{0}", this);
                    return string.Empty;
            }
        }

        internal override byte BitCode
        {
            // H (0xB2) gives 0x32. Codes below 0x80 wrap, so A (0x41) gives 0xC1.
            get { return (Byte) (Code - 0x80); } //0x30 -> 0xb0 = CIO C
        }

        /// <summary>
        /// Short area names; any code not listed prints "UNK".
        /// </summary>
        public override string ToString()
        {
            switch (Code)
            {
                case 0x50: return "IR";
                case 0x54: return "T";
                case 0x82: return "D";
                case 0x89: return "C";
                case 0xB0: return "CIO";
                case 0xB1: return "W";
                case 0xB2: return "H";
                case 0x41: return "A";
                case 0x4C: return "DR";
                case 0x4D: return "TK";
                case 0xA0: return "E0";
                case 0xA1: return "E1";
                case 0xA2: return "E2";
                case 0xA3: return "E3";
                case 0xA4: return "E4";
                case 0xA5: return "E5";
                case 0xA6: return "E6";
                case 0xA7: return "E7";
                case 0xA8: return "E8";
                case 0xA9: return "E9";
                case 0xAA: return "E10";
                default: return "UNK";
            }
        }

        #region Instances

        /// <summary>
        /// Public static fields, one per area; with a private constructor, these are the instances
        /// this class creates.
        /// </summary>
        public static OmDevice IR = new OmDevice(0x50);
        public static OmDevice TK = new OmDevice(0x4D);
        public static OmDevice DR = new OmDevice(0x4C);
        public static OmDevice T = new OmDevice(0x54);
        public static OmDevice C = new OmDevice(0x89);
        public static OmDevice D = new OmDevice(0x82);
        public static OmDevice W = new OmDevice(0xB1);
        public static OmDevice CIO = new OmDevice(0xB0);
        public static OmDevice H = new OmDevice(0xB2);
        public static OmDevice A = new OmDevice(0x41);

        /// <summary>
        /// E banks share one branch in GetHostLinkWordCode and differ only in the low nibble of
        /// their code.
        /// </summary>
        public static OmDevice E0 = new OmDevice(0xA0);
        public static OmDevice E1 = new OmDevice(0xA1);
        public static OmDevice E2 = new OmDevice(0xA2);
        public static OmDevice E3 = new OmDevice(0xA3);
        public static OmDevice E4 = new OmDevice(0xA4);
        public static OmDevice E5 = new OmDevice(0xA5);
        public static OmDevice E6 = new OmDevice(0xA6);
        public static OmDevice E7 = new OmDevice(0xA7);
        public static OmDevice E8 = new OmDevice(0xA8);
        public static OmDevice E9 = new OmDevice(0xA9);
        public static OmDevice E10 = new OmDevice(0xAA);

        #endregion
    }
}
