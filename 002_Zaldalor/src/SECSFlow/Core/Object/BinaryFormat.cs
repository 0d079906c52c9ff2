/*
 * Represents a SECS binary item (type 32, logged as "B") whose text value is a list of decimal
 * bytes separated by spaces. The constructors and the Value setter store only text and leave the
 * byte array empty. Encode turns the text into Length bytes, appends EncodeAddedLengthType,
 * EncodeFormatLength and the bytes, and then refreshes the text from those bytes. Assigning
 * Arrays, as Decoding does, sets Length to the array size and rebuilds the text. Arrays of
 * BIG_LENGTH_KB kilobytes or more keep only their byte count as text.
 */
using System;
using System.Text;

using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
    [Serializable]
    public class BinaryFormat : Format
    {
        public const int TYPE = 32;

        /// <summary>
        /// This field is static and mutable, so changing it moves the IsBigLength limit for every
        /// instance; the default of 128 means 131072 bytes.
        /// </summary>
        public static int BIG_LENGTH_KB = 128;

        public BinaryFormat() : this(string.Empty, 0)
        {
        }

        public BinaryFormat(int value) : this(string.Empty, value)
        {
        }

        public BinaryFormat(string name, int value)
        {
            // A value outside 0 to 255, such as 300, fails the assertion; these constructors
            // always set Length to 1.
            bool ok = NumUtils.RangeCheck(value, 0, 255);
            Assert.IsTrue(ok, "B {0} 0~255, {1}", name, value);
            Length = 1;
            Name = name;
            OriginValue = value.ToString();
        }

        /// <summary>
        /// The enum constructor stores EnumValue without any range check and does not set
        /// OriginValue.
        /// </summary>
        public BinaryFormat(string name, Enum v)
        {
            Length = 1;
            Name = name;
            EnumValue = v;
        }

        [Obsolete("Deprecated Use BinaryFormat(string name, int value)")]
        public BinaryFormat(int length, string name, int value) : this(name, value)
        {
        }

        public override int Type
        {
            get { return TYPE; }
        }

        public override string LogType
        {
            get { return "B"; }
        }

        public override string Value
        {
            // A new value drops the bytes of an earlier encode, so the next encode sends it.
            set
            {
                OriginValue = value;
                base.Arrays = new byte[0];
            }
        }

        internal override void Encode(MemoryBuffer mb)
        {
            // Bytes are built from Value only when no array is set yet (setting Value empties it). Tokens beyond Length are
            // dropped and missing ones stay 0: with Length 1, "7 9" encodes the single byte 7.
            if (Arrays.Length.Equals(0))
            {
                base.Arrays = new byte[Length];
                if (!OriginValue.Equals(string.Empty))
                {
                    var parts = Value.Split(' ');
                    int count = Math.Min(Length, parts.Length);
                    for (int i = 0; i < count; i++)
                    {
                        Arrays[i] = OneValue(parts[i]);
                    }
                }
            }

            mb.Append(new byte[] { EncodeAddedLengthType });
            mb.Append(EncodeFormatLength);
            mb.Append(Arrays);

            if (!HasAlias)
            {
                // Without an alias, the text is rebuilt from the encoded bytes: at Length 2 the
                // text "5" becomes "5 0".
                OriginValue = ArrayToOrgValue(Arrays);
            }
        }

        private byte OneValue(string s)
        {
            // The range is checked first, so a bad token fails with the item's TreeString in the
            // message instead of an error from Convert.ToByte.
            bool ok = NumUtils.RangeCheck(s, 0, 255);
            Assert.IsTrue(ok, "{0} Value 0~255, Value:'{1}'", TreeString(), s);
            return Convert.ToByte(s);
        }

        public override byte[] Arrays
        {
            set
            {
                base.Arrays = value;
                // Length follows the array, so Decoding a 3-byte array sets Length to 3.
                Length = base.Arrays.Length;
                // For 131072 bytes or more, the text is just the count, such as "131072", instead
                // of about three characters per byte.
                if (IsBigLength)
                {
                    OriginValue = base.Arrays.Length.ToString();
                    return;
                }
                OriginValue = ArrayToOrgValue(base.Arrays);
            }
        }

        private string ArrayToOrgValue(byte[] bs)
        {
            // Capacity is set to three characters per byte: up to three digits plus a space.
            var sb = new StringBuilder(bs.Length * 3);
            foreach (byte b in bs)
            {
                sb.Append(Convert.ToString(b));
                sb.Append(" ");
            }
            return sb.ToString().TrimEnd();
        }

        public bool IsBigLength
        {
            get { return Arrays.Length >= BIG_LENGTH_KB * 1024; }
        }

        internal override int Decoding(byte[] bs_all, int pos)
        {
            // Decoding reads exactly the current Length bytes from pos and returns the position
            // after them: pos 10 with Length 4 returns 14. Array.Copy throws if fewer bytes
            // remain.
            var bs = new byte[Length];
            Array.Copy(bs_all, pos, bs, 0, bs.Length);
            Arrays = bs;
            return pos + bs.Length;
        }

        public override string TreeString()
        {
            string name = string.IsNullOrEmpty(Name) ? string.Empty : Name + " ";
            string value = Value == null ? string.Empty : Value;
            string alias = HasAlias ? string.Format(" [*{0}]", OriginValue) : string.Empty;
            // The second placeholder is always empty. Name "ACK", value "0", Length 1 and no alias
            // give: B [1] ACK '0'.
            return string.Format("{0} [{1}{2}] {3}'{4}'{5}", LogType, Length, string.Empty, name, value, alias);
        }
    }
}
