/*
 * Holds a SECS item of two-byte signed integers as a space-separated decimal string and converts
 * it to and from big-endian bytes. Decoding reads Length values from a received buffer into
 * OriginValue, while Encode writes the base class's type and length header followed by exactly
 * Length values, padding or truncating the text to fit.
 */
using System;
using Zaldalor.Utils;
using System.Text;

namespace Zaldalor.SECSFlow.Core.Object
{
    [Serializable]
    public class Int2Format : Format
    {
        public const int TYPE = 0x68;

        internal override int Multiple { get { return 2; } }

        public Int2Format() : this(string.Empty, 0) { }

        public Int2Format(Int32 value) : this(string.Empty, value) { }

        /// <summary>
        /// Starts as a single-element item; the assert rejects values outside -32768..32767.
        /// </summary>
        public Int2Format(string name, Int32 value)
        {
            var chk = NumUtils.RangeCheck(value, short.MinValue, short.MaxValue);
            Assert.IsTrue(chk, "I2 {0} {1}~{2}, {3}", name, short.MinValue, short.MaxValue, value);

            Length = 1;
            Name = name;
            OriginValue = value.ToString();
        }

        [Obsolete("Deprecated Use Int2Format(string name, int value)")]
        public Int2Format(int length, string name, Int32 value)
            : this(name, value)
        {
        }

        public override int Type { get { return TYPE; } }

        public override string LogType { get { return "I2"; } }
        /// <summary>
        /// Copies Length*2 bytes from pos and returns the position just past them; e.g. Length 2
        /// with bytes 00 05 FF FF gives "5 -1" and returns pos+4.
        /// </summary>
        internal override int Decoding(byte[] bs_all, int pos)
        {
            var valueLen = Length * 2;
            var bsv = new byte[valueLen];
            System.Array.Copy(bs_all, pos/*Start*/, bsv, 0, valueLen);

            OriginValue = ArrayToOrgValue(bsv);

            return pos + valueLen;
        }

        private string ArrayToOrgValue(byte[] bs2)
        {
            var mb = new MemoryBuffer(bs2.Length);
            mb.Append(bs2);
            mb.ResetSeek();
            var sb = new StringBuilder(bs2.Length * 5);
            for (int i = 0; i < Length; ++i)
            {
                sb.Append(mb.ReadBeShort());
                sb.Append(" ");
            }
            return sb.ToString().TrimEnd();
        }

        internal override void Encode(MemoryBuffer mb)
        {
            mb.Append(EncodeAddedLengthType);
            mb.Append(EncodeFormatLength);

            // With an empty OriginValue the item is sent as Length zero-valued shorts.
            Arrays = new byte[Length * 2];
            if (!OriginValue.Equals(string.Empty))
            {
                var ss = Value.Split(' ');
                // 2015.5.21 FormatLength 보다 길면 파일의 item 를 포멧 길이 만큼만 Array 에 추가한다.
                var szLength = Length > ss.Length ? ss.Length : Length;

                var buffer = new MemoryBuffer(Arrays.Length);                
                for (var i = 0; i < szLength; ++i)
                {
                    buffer.AppendBeShort(OneV(ss[i]));
                }

                //파일의 데이터를 포멧 보다 적게 놓았을경우 0으로채운다.
                for (var i = szLength; i < Length; i++)
                {
                    buffer.AppendBeShort(0);
                }
                Arrays = buffer.ToBytes;
            }

            mb.Append(Arrays);

            if (!HasAlias)
            {
                // Rewrites OriginValue from the bytes actually sent, so the example above becomes
                // "7 8 0".
                OriginValue = ArrayToOrgValue(Arrays);            
            }
        }

        private Int16 OneV(string s)
        {
            // Asserts the text is within the Int16 range before parsing it.
            var chk = NumUtils.RangeCheck(s, short.MinValue, short.MaxValue);
            Assert.IsTrue(chk, "{0} Overflow value:'{1}' not {2}~{3}", TreeString(), s, short.MinValue, short.MaxValue);

            return Int16.Parse(s);
        }
    }
}
