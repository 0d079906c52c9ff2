/*
 * Represents a SECS-II ASCII item whose text is held in OriginValue and converted to bytes with
 * the shared CharSet encoding. Encode writes the length-type and format-length headers and then
 * the text bytes, padding fixed-length items with spaces. Decoding reads Length bytes back and
 * marks the item fixed-length. IsWellKnown and CheckStrictValue compare a received item with this
 * one: IsWellKnown rejects text longer than a fixed length, and CheckStrictValue compares values
 * with surrounding whitespace trimmed.
 */
using System;
using System.Text;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
    /// <summary>
    /// <code>SECS-II A Format</code>
    /// <param name="IsPadLeft"> 최소 길이로 처리할때 남는 공간을 좌측에 사용한다.</param>
    /// <param name="CharSet"> ASCII, UTF-8, EUC-KR, ...</param>
    /// <seealso cref="Format"/>
    /// </summary>
    [Serializable]
    public class AsciiFormat : Format
    {
        /// <summary> Format Type </summary>
        public const int TYPE = 64;
        /// <summary>
        /// One encoding for all instances, used by both Encode and Decoding. Changing it affects
        /// every AsciiFormat, and both sides of a link must use the same encoding for text to
        /// round-trip.
        /// </summary>
        public static Encoding CharSet = Encoding.Default;

        #region APIs
        public AsciiFormat() : this(string.Empty)
        {
        }

        public AsciiFormat(string value) : this(string.Empty, value)
        {
        }

        /// <summary>
        /// Makes a variable-length item whose Length starts as the character count, so "ABC" gives
        /// 3. Encode later replaces that count with the encoded byte count.
        /// </summary>
        public AsciiFormat(string name, string value)
        {
            this.IsFixedLength = false;
            this.Length = value.Length;
            this.Name = name;
            this.Value = value;
        }

        public AsciiFormat(int length, string name, string value) : this(length, name, value, false)
        {
        }

        public AsciiFormat(int length, string name, string value, bool padLeft)
        {
            Length = length;
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Deprecated
        /// </summary>
        [Obsolete("Deprecated")]
        public bool IsPadLeft { get; set; }

        protected override bool CheckStrictValue(IFormat recd)
        {
            // Both sides are trimmed, so "AB " and "AB" match. A mismatch also records a note in
            // Comment.
            bool isMatch = recd.OriginValue.Trim().Equals(OriginValue.Trim());
            
            if (!isMatch)
                Comment = "xxxxx StrictValue mismatch";

            return isMatch;
        }

        public override bool IsWellKnown(IFormat recdF)
        {
            if (!base.IsWellKnown(recdF))
                return false;

            // Only fixed-length items check size. A received item longer than Length, for example
            // 12 against 10, sets the message's UnkCode to 11 and fails; shorter or equal text
            // passes.
            if (IsFixedLength)
                if (recdF.Length > Length)
                {
                    recdF.Message.UnkCode = 11;
                    Comment = "xxxxx Data Too Long";
                    return false;
                }
            return true;
        }
        
        public override int Type
        {
            get { return TYPE; }
        }

        public override bool IsAsciiFormat
        {
            get { return true; }
        }

        public override int IntValue
        {
            // Stores the integer as decimal text, so 42 becomes "42".
            set { OriginValue = value.ToString(); }
        }

        public override string Value
        {
            set
            {
                Assert.NotNull(value,"{0} value is null", Name);
                OriginValue = value;
            }
        }

        public override string TreeString()
        {         
            // With Length 5, variable length, Name "MDLN" and Value "ABCDE", the result is "A [5V]
            // MDLN 'ABCDE'". With an alias, the original text follows as " [*...]".
            string asciiName = string.IsNullOrEmpty(Name) ? string.Empty : Name + " ";
            string asciiValue = Value == null ? string.Empty : Value;
            string aliasRestore = HasAlias ? string.Format(" [*{0}]", OriginValue) : string.Empty;            
            
            return string.Format("{0} [{1}{2}] {3}'{4}'{5}",
                                  LogType,
                                  Length,
                                  !IsFixedLength ? "V" : string.Empty,
                                  asciiName,
                                  asciiValue,
                                  aliasRestore);
        }

        public override string LogType
        {
            get { return "A"; }
        }
        #endregion

        #region Encoding
        internal override void Encode(MemoryBuffer mb)
        {
            string val = base.Value;
            // Fixed-length text is padded with spaces on the right to Length characters, so "AB"
            // with Length 6 becomes "AB    ". PadRight does not shorten text that is already
            // longer.
            if (IsFixedLength)
                val = val.PadRight(Length, ' ');

            if (!HasAlias)
                Value = val;

            byte[] asciiBytz = CharsetUtils.Change(val, CharSet);
            BitUtils.ReplaceNullToSpace(asciiBytz);
            
            // For variable length, Length becomes the byte count after encoding, which can exceed
            // the character count in a multi-byte CharSet. It is set before the headers are
            // appended and is the count passed to the final Append.
            if (!IsFixedLength)
                Length = asciiBytz.Length;

            mb.Append(EncodeAddedLengthType);
            mb.Append(EncodeFormatLength);
            // Writes exactly Length bytes, so any encoded bytes past Length are left out.
            mb.Append(asciiBytz, 0, Length);
        }
        #endregion

        #region Decoding
        /// <summary>
        /// Length must be set before the call. The method reads that many bytes from pos, decodes
        /// them with CharSet and returns the next read position; pos 10 with Length 4 reads bytes
        /// 10 to 13 and returns 14.
        /// </summary>
        internal override int Decoding(byte[] bs_all, int pos)
        {
            IsFixedLength = true;
            byte[] temp = new byte[Length];
            Array.Copy(bs_all, pos, temp, 0, temp.Length);
            OriginValue = CharsetUtils.Change(temp, CharSet);
            
            return pos + Length;
        }
        #endregion
    }
}
