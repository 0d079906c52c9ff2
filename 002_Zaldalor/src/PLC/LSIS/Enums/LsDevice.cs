/*
 * Provides a fixed set of serializable device-area instances, one per letter, each holding its
 * ASCII letter as a byte code. Because the constructor is private, only these static fields exist.
 * ToString maps each known code back to its one-letter name and defers to the base class for any
 * other code.
 */
using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.LSIS.Enums
{
    [Serializable]
    public class LsDevice : Device
    {
        private LsDevice(byte code)
        {
            // code belongs to the Device base class; ToString reads it back through Code.
            this.code = code;
        }
        public override string ToString()
        {
            switch (Code)
            {
                case (byte)'P': return "P";
                case (byte)'M': return "M";
                case (byte)'L': return "L";
                case (byte)'F': return "F";
                case (byte)'K': return "K";
                case (byte)'C': return "C";
                case (byte)'D': return "D";
                case (byte)'T': return "T";
                case (byte)'N': return "N";
                case (byte)'R': return "R";
                case (byte)'Z': return "Z";
                // Reached only for codes not listed above, which none of the static instances
                // carry.
                default: return base.ToString();
            }
        }

        public static LsDevice P = new LsDevice((byte)'P');
        public static LsDevice M = new LsDevice((byte)'M');
        public static LsDevice L = new LsDevice((byte)'L');
        public static LsDevice F = new LsDevice((byte)'F');
        public static LsDevice K = new LsDevice((byte)'K');
        public static LsDevice C = new LsDevice((byte)'C');
        public static LsDevice D = new LsDevice((byte)'D');
        public static LsDevice T = new LsDevice((byte)'T');
        public static LsDevice N = new LsDevice((byte)'N');
        public static LsDevice R = new LsDevice((byte)'R');
        public static LsDevice Z = new LsDevice((byte)'Z');
    }
}
