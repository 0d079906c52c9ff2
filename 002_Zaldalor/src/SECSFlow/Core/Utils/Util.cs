/*
 * Converts between byte arrays and integers by reversing the bytes around BitConverter. On
 * little-endian machines this reads and writes big-endian values.
 */
namespace Zaldalor.SECSFlow.Core.Utils {
    using System;

    public class Util {
        internal static int Byte2Int(byte[] bs4) {
            return BitConverter.ToInt32(Swap(bs4), 0);
        }

        internal static uint Byte2UInt(byte[] bs4) {
            return BitConverter.ToUInt32(Swap(bs4), 0);
        }

        internal static int ByteToInt1(byte b1) {
            int num = b1 & 0xff;
            // Reads the byte as signed: 0xFF gives -1 and 0x80 gives -128.
            return (num >= 0x80) ? ((num - 0xff) - 1) : num;
        }

        internal static ushort Byte2UShort(byte[] bs2) {
            return BitConverter.ToUInt16(Swap(bs2), 0);
        }

        /// <summary>
        /// Reverses the array in place and returns it, so the Byte2 methods also reorder the
        /// caller's array.
        /// </summary>
        internal static byte[] Swap(byte[] bs) {
            Array.Reverse(bs);
            return bs;
        }

        internal static byte[] Int2Byte(int i) {
            return Swap(BitConverter.GetBytes(i));
        }

        internal static byte[] UInt2Byte(uint ui) {
            return Swap(BitConverter.GetBytes(ui));
        }

        internal static byte[] UShort2Byte(ushort us) {
            return Swap(BitConverter.GetBytes(us));
        }
    }
}
