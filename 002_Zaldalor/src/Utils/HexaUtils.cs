using System;
using System.Text;

namespace Zaldalor.Utils
{
    /// <summary>
    /// Hexadecimal text of bytes: "FF" forms are two upper-case digits a byte with no separator.
    /// </summary>
    public static class HexaUtils
    {
        /// <summary>"0A 1B 2C " : every byte followed by a space.</summary>
        public static string ToString(byte[] bs)
        {
            return ToString(bs, int.MaxValue);
        }

        /// <summary>Like ToString(bs), with a line break after every perLine bytes.</summary>
        public static string ToString(byte[] bs, int perLine)
        {
            var sb = new StringBuilder(bs.Length * 3);
            for (int i = 0; i < bs.Length; i++)
            {
                if (i > 0 && i % perLine == 0) sb.AppendLine();
                sb.Append(Hex2StringSpace(bs[i]));
            }
            return sb.ToString();
        }

        public static string Hex2StringSpace(byte b)
        {
            return b.ToString("X2") + " ";
        }

        public static string ToFF(byte[] bs)
        {
            return BitConverter.ToString(bs).Replace("-", string.Empty);
        }

        public static byte[] FromFF(string s)
        {
            var bs = new byte[s.Length / 2];
            for (int i = 0; i < bs.Length; i++) bs[i] = StringToByte(s.Substring(i * 2, 2));
            return bs;
        }

        /// <summary>Two hex digits to their byte.</summary>
        public static byte StringToByte(string ff)
        {
            return Convert.ToByte(ff, 16);
        }
    }
}
