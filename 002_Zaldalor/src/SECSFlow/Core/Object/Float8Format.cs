/*
 * Carries SECS-II F8 items as eight big-endian bytes per value. Multiple 8 makes Length count
 * doubles rather than bytes. Values are kept as "R" text so that a decoded or re-encoded double
 * keeps its exact value.
 */
using System;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
    [Serializable]
    public class Float8Format : Format
    {
        public const int TYPE = 0x80;

        internal override int Multiple { get { return 8; } }

        public Float8Format() : this(string.Empty, 0) { }

        public Float8Format(double value) : this(string.Empty, value) { }

        public Float8Format(string name, double value)
        {
            Name = name;
            Length = 1;
            OriginValue = value.ToString("R");
        }

        public override int Type { get { return TYPE; } }

        public override string LogType { get { return "F8"; } }

        internal override int Decoding(byte[] bs_all, int pos)
        {
            return DecodeValues(bs_all, pos);
        }

        protected override string ReadValueText(MemoryBuffer mb)
        {
            return mb.ReadBeDouble().ToString("R");
        }

        internal override void Encode(MemoryBuffer mb)
        {
            MemoryBuffer values = new MemoryBuffer(Length * 8);
            // Each token must parse as a double. ValueTokens pads a short value with "0" tokens,
            // so "1.5" with Length 2 encodes 1.5 and 0.
            foreach (string s in ValueTokens())
                values.AppendBeDouble(Convert.ToDouble(s));
            EncodeValues(mb, values.ToBytes);
        }
    }
}
