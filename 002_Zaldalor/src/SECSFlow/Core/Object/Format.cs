using System;
using System.Collections.Generic;
using System.Xml;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core.Object
{
    /// <summary>
    /// Base of every SECS-II item. On the wire an item is its format byte (type code | number of
    /// length bytes, SEMI E5), one to three big-endian length bytes (the byte count, or the item
    /// count for L), then the value bytes. In a .sfm file an item is an element named by its
    /// LogType with the attributes name, length and fixed, and the value as its text.
    /// </summary>
    [Serializable]
    public abstract class Format : IFormat
    {
        protected const string LENGTH = "length";
        private const string NAME = "name";
        private const string FIXED = "fixed";

        private string name = string.Empty;
        private string comment;
        private string alias;
        private byte[] arrays = new byte[0];

        protected Format()
        {
            OriginValue = string.Empty;
            IsFixedLength = true;
            Children = new List<IFormat>();
        }

        public abstract int Type { get; }

        public abstract string LogType { get; }

        public virtual bool IsXFormat { get { return false; } }

        public virtual bool IsAsciiFormat { get { return false; } }

        public virtual bool IsListFormat { get { return false; } }

        /// <summary>Bytes per item on the wire.</summary>
        internal virtual int Multiple { get { return 1; } }

        public string Name
        {
            get { return name; }
            set { name = value == null ? string.Empty : value.Trim(); }
        }

        public bool HasName { get { return Name.Length > 0; } }

        /// <summary>Item count: characters or bytes for A and B, values for numbers, children for L.</summary>
        public int Length { get; set; }

        public bool IsFixedLength { get; set; }

        /// <summary>The value as text, several values separated by spaces.</summary>
        public string OriginValue { get; protected set; }

        public virtual string Value
        {
            get { return OriginValue; }
            set { OriginValue = value; }
        }

        public virtual int IntValue
        {
            get { return NumUtils.IntV(Value); }
            set { Value = value.ToString(); }
        }

        public virtual byte[] Arrays
        {
            get { return arrays; }
            set { arrays = value; }
        }

        public SFMessage Message { get; set; }

        public ISF Parent { get; set; }

        public IList<IFormat> Children { get; set; }

        public virtual int Level { get; set; }

        /// <summary>Why a compare failed; shown in the log line of the item.</summary>
        public string Comment { set { comment = value; } }

        public bool HasAlias { get { return alias != null; } }

        /// <summary>Sets the value to the enum's number and keeps its name as the alias.</summary>
        public Enum EnumValue
        {
            set
            {
                OriginValue = Convert.ToInt64(value).ToString();
                alias = value.ToString();
            }
        }

        /// <summary>Format byte: the type code with the number of length bytes in its low two bits.</summary>
        public byte EncodeAddedLengthType
        {
            get { return (byte)(Type | LengthByteCount(Length * Multiple)); }
        }

        /// <summary>The byte count (item count for L), big-endian in one to three bytes.</summary>
        public byte[] EncodeFormatLength
        {
            get
            {
                int n = Length * Multiple;
                byte[] bs = new byte[LengthByteCount(n)];
                for (int i = bs.Length - 1; i >= 0; i--, n >>= 8)
                    bs[i] = (byte)n;
                return bs;
            }
        }

        private static int LengthByteCount(int n)
        {
            return n > 0xFFFF ? 3 : n > 0xFF ? 2 : 1;
        }

        internal abstract void Encode(MemoryBuffer mb);

        /// <summary>Value split at spaces into exactly Length tokens: missing ones are "0", extra ones dropped.</summary>
        protected string[] ValueTokens()
        {
            string[] given = OriginValue.Length == 0 ? new string[0] : Value.Split(' ');
            string[] tokens = new string[Length];
            for (int i = 0; i < Length; i++)
                tokens[i] = i < given.Length ? given[i] : "0";
            return tokens;
        }

        /// <summary>Writes format byte, length and value bytes; without an alias the value text is rebuilt from the bytes.</summary>
        protected void EncodeValues(MemoryBuffer mb, byte[] bytes)
        {
            Arrays = bytes;
            mb.Append(EncodeAddedLengthType);
            mb.Append(EncodeFormatLength);
            mb.Append(bytes);
            if (!HasAlias)
                OriginValue = ValuesText(bytes);
        }

        /// <summary>Takes the Length * Multiple value bytes at pos as the value; returns the position after them.</summary>
        protected int DecodeValues(byte[] all, int pos)
        {
            byte[] bs = new byte[Length * Multiple];
            Array.Copy(all, pos, bs, 0, bs.Length);
            OriginValue = ValuesText(bs);
            return pos + bs.Length;
        }

        /// <summary>The values of the bytes as text, separated by spaces.</summary>
        protected string ValuesText(byte[] bs)
        {
            MemoryBuffer mb = new MemoryBuffer(bs);
            string[] texts = new string[bs.Length / Multiple];
            for (int i = 0; i < texts.Length; i++)
                texts[i] = ReadValueText(mb);
            return string.Join(" ", texts);
        }

        /// <summary>Reads one value of this format; used by the formats that encode through EncodeValues.</summary>
        protected virtual string ReadValueText(MemoryBuffer mb)
        {
            throw new NotSupportedException(LogType);
        }

        /// <summary>Reads the value bytes from pos and returns the position after them.</summary>
        internal abstract int Decoding(byte[] all, int pos);

        /// <summary>Reads the format byte and length bytes at pos, sets Length, and returns the position of the value.</summary>
        internal virtual int CalcRecvLength(byte[] bs, int pos)
        {
            int count = bs[pos] & 0x03;
            int n = 0;
            for (int i = 1; i <= count; i++)
                n = (n << 8) | bs[pos + i];
            Length = n / Multiple;
            return pos + 1 + count;
        }

        /// <summary>
        /// A received item matches when its type is the same. A fixed-length item that holds a
        /// value in the definition also asks CheckStrictValue.
        /// </summary>
        public virtual bool IsWellKnown(IFormat recd)
        {
            Format other = recd as Format;
            if (other == null || other.Type != Type)
            {
                Comment = "xxxxx Format mismatch";
                return false;
            }
            if (IsFixedLength && OriginValue.Length > 0)
                return CheckStrictValue(recd);
            return true;
        }

        protected virtual bool CheckStrictValue(IFormat recd)
        {
            return true;
        }

        internal virtual void CopyName(IFormat require)
        {
            require.Name = Name;
            if (require.Message != null)
                require.Message.AddName(require);
        }

        public virtual IFormat Add(IFormat format)
        {
            if (Message != null)
            {
                format.Message = Message;
                Message.AddName(format);
            }
            return format;
        }

        public virtual IFormat GetByIndex(params int[] indexes)
        {
            Assert.Fail("{0} has no children", TreeString());
            return null;
        }

        public virtual void DuplicateChildren(int count)
        {
            Assert.Fail("{0} is not a list", TreeString());
        }

        private Format Copy()
        {
            Format copy = (Format)MemberwiseClone();
            copy.Children = new List<IFormat>();
            copy.arrays = (byte[])arrays.Clone();
            return copy;
        }

        public virtual IFormat Duplicate()
        {
            return Copy();
        }

        /// <summary>A copy whose name gets the index attached ("V" and 2 give "V2", or "V_2" with long indexes).</summary>
        internal virtual IFormat CloneWithIndex(int attach)
        {
            Format copy = Copy();
            if (HasName)
                copy.Name = Name + (Message != null && Message.UseLongIdx ? "_" : string.Empty) + attach;
            return copy;
        }

        public virtual IFormat Clone(SFMessage msg)
        {
            Format copy = Copy();
            copy.Message = msg;
            return copy;
        }

        public virtual XmlNode MakeXml(XmlDocument doc)
        {
            return MakeXml(doc, true);
        }

        /// <summary>Writes the element with its attributes and exactly one text child, the value.</summary>
        public virtual XmlNode MakeXml(XmlDocument doc, bool includeAlias)
        {
            XmlElement node = doc.CreateElement(LogType);
            node.SetAttribute(NAME, Name);
            node.SetAttribute(LENGTH, Length.ToString());
            node.SetAttribute(FIXED, IsFixedLength.ToString());
            node.AppendChild(doc.CreateTextNode(OriginValue));
            return node;
        }

        public virtual IFormat ReadNode(XmlNode node)
        {
            Name = node.Attributes[NAME].Value;
            Length = int.Parse(node.Attributes[LENGTH].Value);
            IsFixedLength = bool.Parse(node.Attributes[FIXED].Value);
            Value = node.InnerText;
            return this;
        }

        public virtual string TreeString()
        {
            string itemName = HasName ? Name + " " : string.Empty;
            string aliasName = HasAlias ? string.Format(" [*{0}]", alias) : string.Empty;
            return string.Format("{0} [{1}{2}] {3}'{4}'{5}", LogType, Length, IsFixedLength ? string.Empty : "V",
                                 itemName, Value, aliasName);
        }

        /// <summary>One log line, indented by Level.</summary>
        public virtual string LogFormat()
        {
            string note = string.IsNullOrEmpty(comment) ? string.Empty : " " + comment;
            return string.Empty.PadLeft((Level + 1) * 4) + TreeString() + note + Environment.NewLine;
        }

        public override string ToString()
        {
            return TreeString();
        }
    }
}
