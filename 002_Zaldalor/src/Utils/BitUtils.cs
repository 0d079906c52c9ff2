/*
 * Converts between integers, binary strings, BitArray and byte arrays, and rewrites byte buffers
 * in place. Bit order follows BitArray: index 0 is the lowest bit of the first byte or int, so the
 * one-byte-per-bit arrays from ChgBytes and Enlarge8 list bits from low to high.
 */
using System.Collections;

namespace Zaldalor.Utils
{
    public static class BitUtils
    {
        private const byte BYTE_1 = 1, BYTE_0 = 0;

        public static void ReplaceNullToSpace(this byte[] bs)
        {
            // Changes the caller's array in place; only zero bytes are replaced.
            for (int i = 0; i < bs.Length; i++)
            {
                byte b = bs[i];
                if (b.Equals(BYTE_0))
                {
                    bs[i] = 32;
                }
            }
        }
        [System.Obsolete("Use ReplaceNonAsciiToSpace")]
        public static void ReplaceInValidAsciiToSpace(byte[] bs)
        {
            ReplaceNonAsciiToSpace(bs);
        }
        public static void ReplaceNonAsciiToSpace(byte[] bs)
        {
            for (int i = 0; i < bs.Length; i++)
            {
                byte b = bs[i];
                // Bytes 0–31 and 128–255 are replaced; 127 is kept.
                if (b < 32 || b > 127)
                {
                    bs[i] = 32;
                }
            }
        }

        public static string ChgString(int i, int len)
        {
            // Pads on the left and, when the string is too long, keeps the rightmost len digits:
            // ChgString(5, 8) is "00000101", while ChgString(10, 2) cuts "1010" to "10".
            string bits = ChgString(i).PadLeft(len, '0');
            if (bits.Length <= len)
            {
                return bits;
            }
            return bits.Substring(bits.Length - len);
        }

        public static string ChgString(int i)
        {
            // Negative numbers come out as 32 two's-complement digits, so -1 gives 32 ones.
            return System.Convert.ToString(i, 2);
        }

        public static int ChgInt32(string v)
        {
            // A 32-digit string that starts with 1 parses as a negative number; any character
            // other than 0 or 1 throws FormatException.
            return System.Convert.ToInt32(v, 2);
        }
        public static byte[] ChgBytes(int v)
        {
            BitArray ba = ChgBitArray(v);
            byte[] bs = new byte[32];
            for (int j = 0; j < 32; j++)
            {
                // 5 gives bs[0] = 1, bs[1] = 0, bs[2] = 1 and zeros above that.
                bs[j] = ba[j] ? BYTE_1 : BYTE_0;
            }
            return bs;
        }
        public static byte[] ChgBytes(short v)
        {
            // The short widens to int and calls the int overload; the low 16 bits match the
            // short's own bits even when it is negative.
            BitArray ba = ChgBitArray(v);
            byte[] bs = new byte[16];
            for (int j = 0; j < 16; j++)
            {
                bs[j] = ba[j] ? BYTE_1 : BYTE_0;
            }
            return bs;
        }
        public static byte[] ChgBytes(BitArray ba)
        {
            Assert.IsTrue((ba.Length % 8).Equals(0), "BitArray is not 8 multiple");
            int bytesize = ba.Length / 8;
            byte[] bs = new byte[bytesize];
            // Packs bit 0 into the lowest bit of byte 0.
            ba.CopyTo(bs, 0);
            return bs;
        }
        public static BitArray ChgBitArray(int i)
        {
            return new BitArray(new int[] { i });
        }
        public static BitArray ChgBitArray(byte[] bs)
        {
            return new BitArray(bs);
        }

        public static int ChgInt32(BitArray ba)
        {
            int[] ints = new int[1];
            // Bits beyond the BitArray's length stay 0; a BitArray longer than 32 bits does not
            // fit and CopyTo throws.
            ba.CopyTo(ints, 0);
            return ints[0];
        }

        public static byte[] Enlarge8(byte[] bs)
        {
            byte[] ret = new byte[bs.Length * 8];
            BitArray ba = new BitArray(bs);

            // The new array starts as all zeros, so only set bits are written: {3} gives 1, 1
            // followed by six zeros.
            for (int j = 0; j < ret.Length; j++)
            {
                if (ba[j])
                {
                    ret[j] = BYTE_1;
                }
            }
            return ret;
        }
    }
}
