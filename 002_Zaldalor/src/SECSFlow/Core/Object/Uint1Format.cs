/*
 * Carries SECS-II U1 items as one unsigned byte per value. Both the constructor and Encode check
 * the 0 to 255 range with Assert.IsTrue. A number given to the constructor and text set later
 * through Value are therefore both checked.
 */
using System;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
    [Serializable]
    public class Uint1Format : Format
    {
        public const int TYPE = 0xA4;

        public Uint1Format() : this(string.Empty, 0) { }

        public Uint1Format(int value) : this(string.Empty, value) { }

        public Uint1Format(string name, int value)
        {
            Assert.IsTrue(NumUtils.RangeCheck(value, 0, 255), "U1 {0} 0~255, {1}", name, value);
            Name = name;
            Length = 1;
            OriginValue = value.ToString();
        }

        public override int Type { get { return TYPE; } }

        public override string LogType { get { return "U1"; } }

        internal override int Decoding(byte[] bs_all, int pos)
        {
            return DecodeValues(bs_all, pos);
        }

        protected override string ReadValueText(MemoryBuffer mb)
        {
            return mb.ReadByte().ToString();
        }

        internal override void Encode(MemoryBuffer mb)
        {
            MemoryBuffer values = new MemoryBuffer(Length);
            foreach (string s in ValueTokens())
            {
                // The check runs per token because Value may be any text. With Length 2, "12 300"
                // is flagged at "300".
                Assert.IsTrue(NumUtils.RangeCheck(s, 0, 255), "{0} Overflow value:'{1}' not 0~255", TreeString(), s);
                values.Append(Convert.ToByte(s));
            }
            EncodeValues(mb, values.ToBytes);
        }
    }
}
