/*
 * Base for PLC blocks of one or two 16-bit words that keeps the value as text in OrgValue and
 * converts it to and from raw bytes. Format picks the kind: "A" text, "F" float, "SI" signed word,
 * anything else unsigned word. Point 1 means one word, and any other value means two. Decode turns
 * bytes into text and records the previous text and a change flag, while the Encode helpers go the
 * other way. Multiple scales numbers: raw values are divided by it on decode and multiplied on
 * encode.
 */
using System;
using Zaldalor.Utils;

namespace Zaldalor.PLC.Model
{
    /// <summary>
    /// 所有单词块PLC的接口
    /// </summary>
    [Serializable]
    public abstract class WordBlock : Block
    {        
        public bool BitType { get; set; } /*以字类型读取, 但以位为模式定点访问 样本[T.MC页] */


        /// <summary>
        /// Holds the raw bytes from SetRawBytes. It starts empty so Clone can always copy it.
        /// </summary>
        private byte[] bs = new byte[0];


        public WordBlock()
        {
            Multiple = 1;
            MultipleFormatter = "F2";
            // Starts as "0" so PreValue parses as a number before the first Decode.
            PreValue = "0";
            Format = "N";
            Point = 1;
        }

        public string PreValue { get; private set; }

        public int PreIntValue
        {
            get { return NumUtils.IntV(PreValue); }
        }

        /// <summary>
        /// 多倍带小数解析
        /// </summary>
        public string MultipleFormatter { get; set; }

        /// <summary>
        /// 浮点时的乘法因子
        /// </summary>
        public int Multiple { get; set; }

        public bool? SwapChar { get; set; } //如果用户指定则以用户为准

        internal void SetRawBytes(byte[] bs)
        {
            this.bs = bs;
        }

        [Obsolete("Deprecated")]
        public byte[] RawBytes
        {
            get { return bs; }
        }

        public bool IsAscii
        {
            get { return Format.Equals("A"); }
        }

        public bool IsFloat
        {
            get { return Format.Equals("F"); }
        }

        /// <summary>
        /// 统一有符号处理 比较简单
        /// </summary>
        public bool IsSigned
        {
            get { return Format.Equals("SI") || IsFloat; }
        }

        public bool IsNumeric
        {
            get { return !IsAscii; }
        }

        public override bool IsBit
        {
            get { return false; }
        }

        public float FloatValue
        {
            get
            {
                // An unset value reads as 0; otherwise the trimmed text must parse as a number.
                if (string.IsNullOrEmpty(OrgValue)) return 0;
                return float.Parse(OrgTrimValue);
            }
        }

        public double DoubleValue
        {
            get
            {
                if (string.IsNullOrEmpty(OrgValue)) return 0;
                return double.Parse(OrgTrimValue);
            }
        }

        public override T Clone<T>()
        {
            // MemberwiseClone copies fields shallowly, so the raw byte array is copied by hand to
            // keep the clone from sharing it.
            var inst = (WordBlock) MemberwiseClone();
            inst.bs = new byte[bs.Length];
            Array.Copy(bs, inst.bs, bs.Length);
            return (T) (object) inst;
        }

        #region IPlcBit

        public override int BitIndex
        {
            // Word blocks have no bit position: reads always give 0, and the setter discards its
            // value.
            get { return 0; }
            set { }
        }

        #endregion

        internal bool IsMultiple
        {
            // Multiple 1 means no scaling. Any other value, such as 10, turns on scaled decode,
            // encode and display.
            get { return !Multiple.Equals(1); }
        }

        public int IntValue
        {
            get { return NumUtils.IntV(OrgValue); }
        }

        public string TrimValue
        {
            get { return Value.Trim(); }
        }

        private string OrgTrimValue
        {
            get { return OrgValue.Trim(); }
        }

        internal int MultipleV
        {
            get
            {
                // Scales the trimmed text and rounds with Convert.ToInt32 (to nearest, halves to
                // even). For example, "12.3" with Multiple 10 gives 123.
                return Convert.ToInt32(NumUtils.DoubleV(OrgTrimValue)*Multiple);
            }
        }

        /// <summary>
        /// 用数字的十六进制格式显示数值 字(4)必须 双字(8)选择
        /// </summary>
        public bool NumberHexValue { get; set; }

        public sealed override string Value
        {
            set { OrgValue = value; }
            get
            {
                // Empty text shows as "" for text and as 0 in MultipleFormatter when scaled
                // ("0.00" with the default F2). Otherwise it shows "0".
                if (string.IsNullOrEmpty(OrgValue)) return IsAscii ? string.Empty : (IsMultiple ? 0.0.ToString(MultipleFormatter) : "0");
                if (IsAscii) return OrgValue; //文本
                // Scaled values are reformatted on every read, e.g. "123.4" becomes "123.40" under
                // F2.
                if (IsMultiple) return double.Parse(OrgTrimValue).ToString(MultipleFormatter); //多倍 f四舍五入
                // Hex display uses four digits for one word and eight otherwise, so 255 gives
                // "00FF" or "000000FF".
                if (NumberHexValue) return Point != 1 ? IntValue.ToString("X8") : IntValue.ToString("X4");
                return OrgValue;
            }
        }

        /// <summary>
        /// Example: Point 1, Format "N", Multiple 10 and bytes D2 04 on a little-endian machine
        /// read as ushort 1234, stored as "123.40".
        /// </summary>
        public sealed override void Decode(byte[] bs)
        {
            string v = string.Empty;
            if (IsNumeric)
            {
                if (Point.Equals(1))
                {
                    if (IsSigned) v = Decode1Short(bs);
                    else v = Decode1Ushort(bs);
                }
                else
                {
                    if (IsFloat) v = Decode2Float(bs);
                    else v = Decode2Int(bs);
                }
            }
            else
            {
                v = DecodeAscii(bs);
            }
            CheckWordChgdPropAndSetValue(v);
        }

        private void CheckWordChgdPropAndSetValue(string v)
        {
            // Captured before OrgValue is replaced. On the first decode OrgValue is null, so
            // Value's default, such as "0", becomes PreValue.
            PreValue = OrgValue ?? Value;
            // The comparison is on text, so the first decode always counts as a change, and "1"
            // against "1.0" would too.
            IsChanged = !v.Equals(OrgValue);
            OrgValue = v;
        }

        protected virtual byte[] Encode2Point()
        {
            // A float is not scaled by Multiple. Bytes come out in BitConverter's machine order.
            if (!IsFloat) return BitConverter.GetBytes(MultipleV);
            return BitConverter.GetBytes(FloatValue);
        }

        protected virtual byte[] Encode1Point()
        {
            // The cast keeps only the low 16 bits of MultipleV, so 70000 becomes 4464.
            if (!IsSigned) return BitConverter.GetBytes((ushort) MultipleV);
            return BitConverter.GetBytes((short) MultipleV);
        }

        protected virtual byte[] EncodeAscii()
        {
            int len = Point*2;//一词为两个字节
            // Pads the stored text itself, so OrgValue keeps the padding after encoding. For
            // example, Point 2 and "AB" become "AB  ".
            OrgValue = OrgValue.PadRight(len, ' ');
            var ary = CharsetUtils.Change(OrgValue); //工作时编码为Ascii(I)
            AsciiSwapChar(ary);
            var reply = new byte[len];
            // Only Point*2 bytes are copied, so longer text is cut off.
            System.Array.Copy(ary, reply, reply.Length);
            return reply;
        }

        protected void AsciiSwapChar(byte[] bs)
        {
            // Without a group, no swapping happens even if SwapChar is true.
            if (Group == null) return;
            // The block's own SwapChar wins when set; otherwise the group decides. Each byte pair
            // is reversed, so "ABCD" becomes "BADC".
            if (SwapChar ?? Group.SwapChar)
            {
                for (int i = 0; i < bs.Length; i += 2) Array.Reverse(bs, i, 2);
            }
        }

        #region Decode方法标准化

        protected virtual string DecodeAscii(byte[] bs)
        {
            bs.ReplaceNullToSpace();
            AsciiSwapChar(bs);
            return CharsetUtils.Change(bs); //工作时编码为Ascii(I)
        }

        protected virtual string Decode2Float(byte[] bs)
        {
            return BitConverter.ToSingle(bs, 0).ToString();
        }
        /// <summary>
        /// Two-word integers are always read as signed; "SI" matters only for one word.
        /// </summary>
        protected virtual string Decode2Int(byte[] bs)
        {
            if (IsMultiple)
            {
                double doubleValue = BitConverter.ToInt32(bs, 0);
                // Example: raw 1234 with Multiple 100 gives "12.34" under F2.
                return (doubleValue/Multiple).ToString(MultipleFormatter);
            }
            return BitConverter.ToInt32(bs, 0).ToString();
        }
        protected virtual string Decode1Ushort(byte[] bs)
        {
            if (IsMultiple)
            {
                double doubleValue = BitConverter.ToUInt16(bs, 0);
                return (doubleValue/Multiple).ToString(MultipleFormatter);
            }
            return BitConverter.ToUInt16(bs, 0).ToString();
        }
        protected virtual string Decode1Short(byte[] bs)
        {
            if (IsMultiple)
            {
                double doubleValue = BitConverter.ToInt16(bs, 0);
                return (doubleValue/Multiple).ToString(MultipleFormatter);
            }
            return BitConverter.ToInt16(bs, 0).ToString();
        }
        #endregion

        public override string ToString()
        {
            return string.Format("[{0}] [{1:d2}] {2,-20} [{3}] {4}", DspAddr, Point, Name, Value, LogKind());
        }

        public override string DspAddr
        {
            get
            {
                // Device text followed by the address padded to at least four digits, so address
                // 12 gives "0012".
                return string.Format("{0}{1:d4}", Device, Address);
            }
        }
    }
}
