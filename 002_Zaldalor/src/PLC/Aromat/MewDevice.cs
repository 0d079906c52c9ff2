/*
 * Defines a fixed set of eleven device types, each a shared static instance holding a byte code
 * from 0 to 10. The constructor is private, so no other instances can be made. ToString turns a
 * code back into its device name, and GetAsciiCode gives a one-letter string for the types it
 * supports.
 */
using System;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.Aromat
{
    [Serializable]
    public class MewDevice : Device
    {
        #region All Device Types
        public static MewDevice WL = new MewDevice(0);
        public static MewDevice WR = new MewDevice(1);
        public static MewDevice WY = new MewDevice(2);
        public static MewDevice WX = new MewDevice(3);
        public static MewDevice SV = new MewDevice(4);
        public static MewDevice EV = new MewDevice(5);
        public static MewDevice LD = new MewDevice(6);
        public static MewDevice SWR = new MewDevice(7);
        public static MewDevice SDT = new MewDevice(8);
        public static MewDevice DT = new MewDevice(9);
        public static MewDevice FL = new MewDevice(10);
        #endregion

        #region API
        /// <summary>
        /// Stores the code in the base Device's code field; both switches read it back through
        /// Code.
        /// </summary>
        private MewDevice(byte code)
        {
            this.code = code;
        }

        public override string ToString()
        {
            // Codes 0 to 9 map to their own names. Any other code falls to the default and prints
            // "FL"; among the defined instances only FL's code 10 does this.
            switch (Code)
            {
                case 0: return "WL";
                case 1: return "WR";
                case 2: return "WY";
                case 3: return "WX";
                case 4: return "SV";
                case 5: return "EV";
                case 6: return "LD";
                case 7: return "SWR";
                case 8: return "SDT";
                case 9: return "DT";

                default: return "FL";
            }
        }

        internal string GetAsciiCode()
        {
            // Only WL, WR, WY, WX, LD, DT and FL have a letter, and WL and LD both give "L". SV,
            // EV, SWR and SDT (codes 4, 5, 7 and 8) reach the default. The default calls
            // Assert.Fail with the device name and returns an empty string if execution continues.
            switch (Code)
            {
                case 0: return "L";
                case 1: return "R";
                case 2: return "Y";
                case 3: return "X";
                case 6: return "L";  // LD or L
                case 9: return "D";  // DT or D
                case 10: return "F";

                default:
                    Assert.Fail("Not Support Code:[{0}]", ToString());
                    return string.Empty;
            }
        }
        #endregion
    }
}
