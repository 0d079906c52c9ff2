/*
 * A SECS format item for four-byte integers that holds Length values as space-separated text in
 * OriginValue. Decoding copies Length*4 bytes from a position, turns each ReadBeInt result into
 * text and returns the next position. Encode writes the header bytes, then Length AppendBeInt
 * values taken from Value, with zeros for missing ones and extra ones dropped.
 */
using System;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
    [Serializable]
    public class Int4Format : Format
    {
        public const int TYPE = 0x70;

        /// <summary>
        /// Four bytes per value, as used by Decoding and Encode.
        /// </summary>
        internal override int Multiple { get { return 4; } }

        public Int4Format()
            : this(string.Empty, 0)
        {
        }

        public Int4Format(int value)
            : this(string.Empty, value)
        {
        }

        public Int4Format(string name, int value)
        {
            Name = name;
            // The convenience constructors make a single-value item.
            Length = 1;
            OriginValue = value.ToString();
        }

        /// <summary>
        /// The length argument is ignored; Length is always set to 1.
        /// </summary>
        [Obsolete("Deprecated Use Int4Format(string name, int value)")]
        public Int4Format(int length, string name, int value)
            : this(name, value)
        {
        }
        /// <summary>
        /// 格式类型。
        /// </summary>
        public override int Type { get { return TYPE; } }

        public override string LogType { get { return "I4"; } }

        internal override int Decoding(byte[] bs_all, int pos)
        {
            // Length 3 at pos 10 copies bytes 10 through 21 and returns 22; too few bytes makes
            // Array.Copy throw.
            int len = Length * 4;
            byte[] bs = new byte[len];

            Array.Copy(bs_all, pos, bs, 0, len);
            OriginValue = ArrayToOrgValue(bs);

            return pos + len;
        }

        private String ArrayToOrgValue(byte[] bs4)
        {
            MemoryBuffer mb = new MemoryBuffer(bs4.Length);
            mb.Append(bs4);
            // Rewinds so reading starts at the first appended byte.
            mb.ResetSeek();

            System.Text.StringBuilder sb = new System.Text.StringBuilder(bs4.Length * 5);
            for (int i = 0; i < Length; i++)
            {
                sb.Append(mb.ReadBeInt());
                sb.Append(" ");
            }

            // Length 2 gives two numbers joined by one space; the trailing space is trimmed.
            return sb.ToString().TrimEnd();
        }

        #region Vector
        internal override void Encode(MemoryBuffer mb)
        {
            mb.Append(new byte[] { EncodeAddedLengthType });
            mb.Append(EncodeFormatLength);

            // 声明。-- 个数/每项字节数
            Arrays = new byte[Length * 4];

            bool isNonValue = OriginValue.Equals(String.Empty);
            if (!isNonValue)
            {
                // Splits on single spaces; a double space yields an empty entry, which
                // Convert.ToInt32 rejects with FormatException.
                string[] vals = this.Value.Split(' ');

                // With Length 3, "7 8" encodes 7, 8, 0, and "1 2 3 4" encodes only 1, 2, 3.
                int valid = Length > vals.Length ? vals.Length : Length;

                MemoryBuffer mb2 = new MemoryBuffer(Arrays.Length);

                for (int i = 0; i < valid; i++)
                {
                    mb2.AppendBeInt(Convert.ToInt32(vals[i]));
                }

                for (int i = valid; i < Length; i++)
                {
                    mb2.AppendBeInt(0);
                }

                Arrays = mb2.ToBytes;
            }

            mb.Append(Arrays);
            if (!this.HasAlias)
            {
                // Without an alias the text is rebuilt from the encoded bytes, so "7 8" with
                // Length 3 becomes "7 8 0".
                OriginValue = ArrayToOrgValue(Arrays);
            }
        }
        #endregion
    }
}
