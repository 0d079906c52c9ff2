/*
 * Maps each Boolean value between its text and one wire byte. Encode turns exactly Length tokens
 * into 0 or 1 and hands the bytes to EncodeValues, which writes the format byte, length and
 * values, then rebuilds the text from those bytes. Decoding copies the value bytes, and
 * ReadValueText reads each one back as True or False.
 */
using System;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
    /// <summary>
    /// SECS-II Boolean: one byte per value, 0 is False and any other byte True. The text value
    /// is "True"/"False" (a number reads as its truth: 0 False, else True).
    /// </summary>
    [Serializable]
    public class BooleanFormat : Format
    {
        public const int TYPE = 0x24;

        public BooleanFormat() : this(string.Empty, false) { }

        public BooleanFormat(bool value) : this(string.Empty, value) { }

        public BooleanFormat(string name, bool value)
        {
            Name = name;
            // Length counts values, and with Multiple 1 it is also the byte count.
            Length = 1;
            OriginValue = value.ToString();
        }

        public override int Type { get { return TYPE; } }

        public override string LogType { get { return "BOOLEAN"; } }

        internal override int Decoding(byte[] bs_all, int pos)
        {
            return DecodeValues(bs_all, pos);
        }

        protected override string ReadValueText(MemoryBuffer mb)
        {
            return (mb.ReadByte() != 0).ToString();
        }

        internal override void Encode(MemoryBuffer mb)
        {
            MemoryBuffer values = new MemoryBuffer(Length);
            foreach (string s in ValueTokens())
            {
                bool b;
                if (!bool.TryParse(s, out b))
                {
                    // A token that is not True/False must be a number from 0 to 255, so "7"
                    // encodes as 1 and is read back as "True".
                    Assert.IsTrue(NumUtils.RangeCheck(s, 0, 255), "{0} Illegal value:'{1}' not True/False", TreeString(), s);
                    b = Convert.ToByte(s) != 0;
                }
                values.Append((byte)(b ? 1 : 0));
            }
            EncodeValues(mb, values.ToBytes);
        }
    }
}
