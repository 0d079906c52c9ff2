/*
 * Defines thirteen device types as shared static instances. Each is built by the private
 * constructor with a one-byte binary code, a two-byte ASCII code, a bit flag, a display name and a
 * flag passed to the base HexAddrType. Callers read the two codes through BinaryCode and
 * AsciiCode. IsBit is true for X, Y, M, B, SB, L, CS and TS, and false for D, W, SW, R and ZR.
 */
using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Mitsubishi.Enums
{
    [Serializable]
    public class MizDevice : Device
    {
        byte[] asciiCode = new byte[2];

        #region WHALE API
        public byte[] AsciiCode
        {
            get { return asciiCode; }
        }

        /// <summary>
        /// Returns the byte the constructor stored in the base code field, for example 0xA8 for D.
        /// </summary>
        public byte BinaryCode
        {
            get { return code; }
        }

        public override string ToString()
        {
            // Returns the name fixed at construction, for example "ZR".
            return toString;
        }
        #endregion

        #region WHAT
        /// <summary>
        /// Private, so the static initializers below are the only callers, and every MizDevice is
        /// one of the listed instances.
        /// </summary>
        private MizDevice(byte deviceCode, byte[] asciiCode, bool isBitDevice, string toString, bool isHexReprn)
        {
            this.code = deviceCode;
            this.asciiCode = asciiCode;
            base.HexAddrType = isHexReprn;
            isBit = isBitDevice;
            this.toString = toString;
        }

        bool isBit;
        public override bool IsBit
        {
            get { return isBit; }
        }

        string toString;
        #endregion

        #region Device Types
        public static MizDevice X = new MizDevice(0x9C, new byte[] { 0x58, 0x2A }, true, "X", true);
        public static MizDevice Y = new MizDevice(0x9D, new byte[] { 0x59, 0x2A }, true, "Y", true);
        public static MizDevice M = new MizDevice(0x90, new byte[] { 0x4D, 0x2A }, true, "M", false);
        public static MizDevice B = new MizDevice(0xA0, new byte[] { 0x42, 0x2A }, true, "B", true);
        public static MizDevice SB = new MizDevice(0xA1, new byte[] { 0x53, 0x42 }, true, "SB", true);
        public static MizDevice L = new MizDevice(0x92, new byte[] { 0x4C, 0x2A }, true, "L", false);
        public static MizDevice CS = new MizDevice(0xC4, new byte[] { 0x43, 0x53 }, true, "CS", false);
        public static MizDevice TS = new MizDevice(0xC1, new byte[] { 0x54, 0x53 }, true, "TS", false);
        public static MizDevice D = new MizDevice(0xA8, new byte[] { 0x44, 0x2A }, false, "D", false);
        public static MizDevice W = new MizDevice(0xB4, new byte[] { 0x57, 0x2A }, false, "W", true);
        public static MizDevice SW = new MizDevice(0xB5, new byte[] { 0x53, 0x57 }, false, "SW", true);
        public static MizDevice R = new MizDevice(0xAF, new byte[] { 0x52, 0x2A }, false, "R", false);
        public static MizDevice ZR = new MizDevice(0xB0, new byte[] { 0x5A, 0x52 }, false, "ZR", false);
        #endregion
    }
}
