/*
 * Represents an unsigned 4-byte item whose value is kept as text: one or more space-separated
 * numbers in OriginValue. Decoding reads Length big-endian uints from a byte buffer into that
 * text. Encode writes the type and length header, then parses the text back into Length big-endian
 * uints, filling any missing ones with zero.
 */
using System;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
    [Serializable]
    public class Uint4Format : Format
    {
        public const int TYPE = 176;
        internal override int Multiple { get { return 4; } }

        public Uint4Format() : this(string.Empty, 0) { }

        public Uint4Format(int value) : this(string.Empty, value) { }
        public Uint4Format(string name, int value)
        {
            // The value is an int, so negatives are rejected and values above int.MaxValue cannot
            // be passed here.
            Assert.IsTrue(value >= 0, "U4 {0} greater 0", name);
            Length = 1;
            Name = name;
            OriginValue = value.ToString();
        }

        [Obsolete("Deprecated Use Uint4Format(string name, int value)")]
        public Uint4Format(int length, string name, int value) : this(name, value) { }

        public override int Type { get { return TYPE; } }

        public override string LogType { get { return "U4"; } }

        internal override int Decoding(byte[] bs_all, int pos)
        {
            // Example: Length 3 copies 12 bytes starting at pos and returns pos + 12 as the next
            // read position.
            int size = Length * 4;
            var bs4 = new byte[size];
            Array.Copy(bs_all, pos, bs4, 0, bs4.Length);
            OriginValue = ArrayToOrgValue(bs4);
            return pos + bs4.Length;
        }

        string ArrayToOrgValue(byte[] bs4)
        {
            var mb = new MemoryBuffer(bs4.Length);
            mb.Append(bs4);
            mb.ResetSeek();

            var sb = new System.Text.StringBuilder(bs4.Length * 5);
            // Example: bytes 00 00 00 05 00 00 00 07 with Length 2 give "5 7"; the trailing space
            // is trimmed.
            for (int i = 0; i < Length; i++)
            {
                sb.Append(mb.ReadBeUint());
                sb.Append(" ");
            }
            return sb.ToString().TrimEnd();
        }

        internal override void Encode(MemoryBuffer mb)
        {
            mb.Append(new byte[] { EncodeAddedLengthType });
            mb.Append(EncodeFormatLength);

            Arrays = new byte[Length * 4];
            // With empty text, Arrays stays Length × 4 zero bytes.
            bool bEmpty = OriginValue.Equals(string.Empty);
            if (!bEmpty)
            {
                string[] ss = Value.Split(' ');
                // Uses the smaller of Length and the word count. E.g. Length 3 with "1 2" writes
                // 1, 2, 0, and any words beyond Length are ignored.
                int count = Length > ss.Length ? ss.Length : Length;

                var mbw = new MemoryBuffer(Arrays.Length);
                for (int i = 0; i < count; i++)
                    mbw.AppendBeUint(OneV(ss[i]));
                for (int i = count; i < Length; i++)
                    mbw.AppendBeUint(0);

                Arrays = mbw.ToBytes;
            }
            mb.Append(Arrays);

            // Rebuilds the text from the bytes just written; e.g. "1 2" with Length 3 becomes "1 2
            // 0".
            if (!HasAlias) OriginValue = ArrayToOrgValue(Arrays);
        }

        uint OneV(string s)
        {
            uint uiVal = 0;
            bool ok = uint.TryParse(s, out uiVal);
            // Rejects text that does not parse as a number from 0 to uint.MaxValue, naming the
            // item by its TreeString.
            Assert.IsTrue(ok, "{0} Overflow value:'{1}' not 0~{2}",
                TreeString(), s, uint.MaxValue);

            return Convert.ToUInt32(s);
        }
    }
}
