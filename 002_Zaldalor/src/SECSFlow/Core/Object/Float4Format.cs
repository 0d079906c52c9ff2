/*
 * Represents a SECS-II F4 item whose value is kept as text: Length space-separated numbers in
 * OriginValue, each taking four bytes on the wire. Encode writes the headers and converts the text
 * into Length four-byte values, filling missing ones with zero, then rebuilds OriginValue from
 * those bytes. Decoding reads Length*4 bytes and turns them back into the same text form through
 * ArrayToOrgValue.
 */
using System;
using System.Text;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
    /// <summary>
    /// <code>SECS-II Float4 Format</code>
    /// <param name="Value">space 로 Length 만큼 분리한 실수</param>
    /// <seealso cref="Format"/>
    /// </summary>
    [Serializable]
    public class Float4Format : Format
    {
        /// <summary> Format Type </summary>
        public const int TYPE = 144;

        #region APIs
        /// <summary>
        /// Bytes per element.
        /// </summary>
        internal override int Multiple
        {
            get { return 4; }
        }

        public override int Type
        {
            get { return TYPE; }
        }

        public override string LogType
        {
            get { return "F4"; }
        }

        public Float4Format() : this(string.Empty, 0)
        {            
        }

        public Float4Format(float value) : this(string.Empty, value.ToString())
        {           
        }

        public Float4Format(int value) : this(string.Empty, value.ToString())
        {
        }

        public Float4Format(string value) : this(string.Empty, value)
        {
        }

        public Float4Format(string name, float value) : this(name, value.ToString())
        {          
        }

        public Float4Format(string name, int value) : this(name, value.ToString())
        {
        }

        /// <summary>
        /// The text must parse as one float. Length is 1 after construction whatever the text, and
        /// the parameterless constructor stores "0".
        /// </summary>
        public Float4Format(string name, string value)
        {
            float temp;
            bool ret = float.TryParse(value, out temp);
            Assert.IsTrue(ret, "F4 {0}'s Value [{1}] Illegal", name, value);
            
            Name = name;
            Length = 1;
            OriginValue = value;
        }
        #endregion

        #region Decoding
        internal override int Decoding(byte[] bs_all, int pos)
        {
            // Length counts values, not bytes, so Length 3 reads 12 bytes and returns pos + 12.
            int actLen = Length * 4;
            byte[] temp = new byte[actLen];
            Array.Copy(bs_all, pos, temp, 0, actLen);
            OriginValue = ArrayToOrgValue(temp);

            return pos + actLen;
        }

        /// <summary>
        /// Reads Length values with ReadBeSingle rather than bs4.Length / 4, so the array must hold
        /// at least Length * 4 bytes. Values are joined with spaces and the trailing space is
        /// trimmed, so 1.5 and 2 give "1.5 2".
        /// </summary>
        private string ArrayToOrgValue(byte[] bs4)
        {
            MemoryBuffer mb = new MemoryBuffer(bs4.Length);
            mb.Append(bs4);
            mb.ResetSeek();

            StringBuilder sb = new StringBuilder(bs4.Length*5);
            for (int i = 0; i < Length; i++)
            {
                sb.Append(mb.ReadBeSingle());
                sb.Append(' ');
            }
            return sb.ToString().TrimEnd();
        }
        #endregion

        #region Encoding
        internal override void Encode(MemoryBuffer mb)
        {
            mb.Append(EncodeAddedLengthType);
            mb.Append(EncodeFormatLength);

            // Zero-filled buffer. When OriginValue is empty the buffer is written unchanged, so
            // every element encodes as 0.
            this.Arrays = new byte[Length * 4];

            if (!OriginValue.Equals(string.Empty))
            {
                string[] s4 = Value.Split(' ');                
                // Uses the smaller of Length and the token count. Length 3 with Value "1 2" writes
                // 1, 2 and then 0 for the third slot; Length 1 with "1 2" writes only 1.
                int min = Length > s4.Length ? s4.Length : Length; 
                MemoryBuffer bf = new MemoryBuffer(Arrays.Length);
                
                for (int i = 0; i < min; i++)
                    bf.AppendBeFloat(Convert.ToSingle(s4[i]));
                
                for (int i = min; i < Length; i++)
                    bf.AppendBeFloat(0f);
                
                this.Arrays = bf.ToBytes;
            }
            
            mb.Append(this.Arrays);
            // Rewrites the text from the bytes actually written, so zero padding and dropped extra
            // values show in OriginValue afterwards.
            OriginValue = ArrayToOrgValue(Arrays);
        }
        #endregion
    }
}
