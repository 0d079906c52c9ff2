/*
 * Carries SECS-II U8 items as eight big-endian bytes per value. Multiple 8 makes the length bytes
 * count eight per value, so two values give a length of 16 and the format byte 0xA1.
 */
using System;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
    [Serializable]
    public class Uint8Format : Format
    {
        public const int TYPE = 0xA0;

        internal override int Multiple { get { return 8; } }

        public Uint8Format() : this(string.Empty, 0) { }

        public Uint8Format(ulong value) : this(string.Empty, value) { }

        public Uint8Format(string name, ulong value)
        {
            Name = name;
            Length = 1;
            OriginValue = value.ToString();
        }

        public override int Type { get { return TYPE; } }

        public override string LogType { get { return "U8"; } }

        internal override int Decoding(byte[] bs_all, int pos)
        {
            return DecodeValues(bs_all, pos);
        }

        protected override string ReadValueText(MemoryBuffer mb)
        {
            return mb.ReadBeUlong().ToString();
        }

        internal override void Encode(MemoryBuffer mb)
        {
            MemoryBuffer values = new MemoryBuffer(Length * 8);
            foreach (string s in ValueTokens())
            {
                ulong v;
                // ulong.TryParse fails on negatives, fractions and numbers above ulong.MaxValue,
                // and leaves v at 0 when it fails.
                Assert.IsTrue(ulong.TryParse(s, out v), "{0} Overflow value:'{1}' not 0~{2}", TreeString(), s, ulong.MaxValue);
                values.AppendBeUlong(v);
            }
            EncodeValues(mb, values.ToBytes);
        }
    }
}
