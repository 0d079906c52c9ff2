/*
 * List node of a message format tree: it holds child formats, a Length and a fixed or variable
 * flag. A variable list keeps a single template child that DuplicateChildren expands into Length
 * indexed clones, and the list then becomes fixed; IsWellKnown and CopyName trigger this expansion
 * to match a received or required tree. Add fills this list up to Length and passes any extra
 * format to Parent, returning the list into which later adds should go. The same tree is written
 * to XML by MakeXml, read back by ReadNode, encoded into a MemoryBuffer by Encode and copied by
 * Duplicate, CloneWithIndex and Clone, each recursing through Children.
 */
namespace Zaldalor.SECSFlow.Core.Object
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml;
    using Zaldalor.SECSFlow.Core.Utils;
    using Zaldalor.Utils;

    [Serializable]
    public class ListFormat : Format
    {
        /// <summary>
        /// Type code reported by the Type property.
        /// </summary>
        public const int TYPE = 0;
        /// <summary>
        /// Counter kept per instance and never reset, so the first Duplicate passes 1, the second
        /// 2, and so on.
        /// </summary>
        int dupLoop;

        public ListFormat()
        {
        }

        public ListFormat(int length)
            : this(length, string.Empty, true)
        {
        }

        public ListFormat(int length, string name)
            : this(length, name, true)
        {
        }

        public ListFormat(int length, string name, bool fixedLength)
        {
            Length = length;
            Name = name;
            IsFixedLength = fixedLength;
        }


        public override XmlNode MakeXml(XmlDocument doc)
        {
            return MakeXml(doc, true);
        }


        /// <summary>
        /// Walks the tree one index per level: (2, 0) returns Children[2].GetByIndex(0). indexes
        /// must hold at least one entry.
        /// </summary>
        public override IFormat GetByIndex(params int[] indexes)
        {
            if (1 == indexes.Length)
            {
                return Children[indexes[0]];
            }

            int[] rest = new int[indexes.Length - 1];
            Array.Copy(indexes, 1, rest, 0, rest.Length);
            return Children[indexes[0]].GetByIndex(rest);
        }

        public override XmlNode MakeXml(XmlDocument doc, bool includeAlias)
        {
            XmlNode node = base.MakeXml(doc, includeAlias);

            if (!IsFixedLength)
            {
                // A variable list writes its current Length into the length attribute.
                node.Attributes[LENGTH].Value = Length.ToString();
            }

            // Drops the first child node produced by the base call before appending one element
            // per child; every child must be a Format.
            node.RemoveChild(node.ChildNodes[0]);
            foreach (IFormat f in Children)
            {
                Format fmt = f as Format;
                node.AppendChild(fmt.MakeXml(doc, includeAlias));
            }

            return node;
        }

        public override bool IsListFormat
        {
            get { return true; }
        }

        public override int Type
        {
            get
            {
                return TYPE;
            }
        }

        public override string LogType
        {
            get { return "L"; }
        }

        /// <summary>
        /// Parent.Duplicate 시에만 호출되게 보장해야함 
        /// 단순 Duplicate 는 의미없음.
        /// </summary>
        /// <returns></returns>
        public override IFormat Duplicate()
        {
            // Each Duplicate call passes a new attach value to CloneWithIndex for every child.
            dupLoop++;
            IFormat cloned = base.Duplicate();
            // The clone gets a new list, so its children come only from the loop below and are not
            // shared with this list.
            cloned.Children = new List<IFormat>();

            foreach (IFormat child in Children)
            {
                Format dupChild = child as Format;
                IFormat dup = dupChild.CloneWithIndex(dupLoop);
                cloned.Add(dup);
            }
            return cloned;
        }

        internal override IFormat CloneWithIndex(int attach)
        {
            // Unlike Duplicate, the same attach value is passed unchanged down the whole subtree.
            ListFormat cloned = (ListFormat)base.CloneWithIndex(attach);
            cloned.Children = new List<IFormat>();
            foreach (IFormat child in Children)
            {
                Format dupChild = child as Format;
                IFormat dup = dupChild.CloneWithIndex(attach);
                cloned.Add(dup);
            }
            return cloned;
        }

        public override IFormat Clone(SFMessage msg)
        {
            IFormat cloned = base.Clone(msg);
            // Children are cloned recursively against the same message, with capacity preset to
            // the child count.
            cloned.Children = new List<IFormat>(Children.Count);
            foreach (IFormat child in Children)
            {
                cloned.Add(child.Clone(msg));
            }
            return cloned;
        }

        /*
       * 	Attach new immediate child or sibling or child's child
       *	<L 2>
       *		<A 5>
       *		<L 200>
       *      <A|U2>
       *     	<A|U2>  <== Add at here
       *  */
        public override IFormat Add(IFormat format)
        {
            base.Add(format);

            // A list accepts children only while Children.Count is below Length; with Length 2 and
            // two children, a third format goes to Parent.
            if (Length > Children.Count)
            {
                format.Parent = this;
                Children.Add(format);
            }
            else
            {
                // A full list with no parent cannot place the format, so the assert fails.
                Assert.NotNull(Parent, "Must be ListFormat {0}'s Length:{1} >= Child:{2}", Name, Length, Children.Count + 1);
                Parent.Add(format);
            }

            // Returning a new list lets the next Add go into it; returning this keeps filling this
            // list, even when the format was forwarded to Parent.
            return format.IsListFormat ? format : this;
        }

        /// <summary>
        /// A list's value is its Length as text; assignments are ignored.
        /// </summary>
        public override string Value
        {
            get
            {
                return Length.ToString();
            }
            set
            {
            }
        }

        public override int IntValue
        {
            get { return Length; }
        }

        internal override int CalcRecvLength(byte[] bs, int pos)
        {
            int ret = base.CalcRecvLength(bs, pos);
            // Replaces any children with an empty list sized to the Length left by the base call.
            Children = new List<IFormat>(Length);
            return ret;
        }

        internal override void Encode(MemoryBuffer mb)
        {
            // Encoding fixes the list to its actual child count, so the written length always
            // equals the number of children encoded after it.
            IsFixedLength = true;
            Length = Children.Count;

            mb.Append(new byte[] { EncodeAddedLengthType });
            mb.Append(EncodeFormatLength);

            // Every child must be a Format, or the foreach cast throws InvalidCastException.
            foreach (Format fmt in Children)
            {
                fmt.Encode(mb);
            }
        }

        public override string TreeString()
        {
            string name = string.IsNullOrEmpty(Name) ? string.Empty : Name;
            string var = IsFixedLength ? string.Empty : "V";
            // Length 3 named "Alarms" gives "L 3 Alarms" when fixed and "L 3V Alarms" when
            // variable.
            return string.Format("{0} {1}{2} {3}", LogType, Length, var, name);
        }

        public override bool IsWellKnown(IFormat recdF)
        {
            if (!base.IsWellKnown(recdF))
            {
                return false;
            }

                  if(IsFixedLength){
			  //Dup 후에 바로 일치해야한다 
				  if(Children.Count != recdF.Children.Count ){
                        // A fixed list matches only the same child count.
                        Comment = "xxxxx List Count Not Equal";
					  return false;
				  }
			  } else {
				  if(recdF.Children.Count > Length){
                      // A variable list of Length 5 rejects a received list of 7 children,
                      // recording UnkCode 11.
                      recdF.Message.UnkCode = 11;
                        Comment = "xxxxx Too Long Child";
					  return false;
				  }
				  //확장하여 체크
				  DuplicateChildren(recdF.Children.Count);
			  }

			 return new Visitor().IsWellKnown(this, recdF);
		  }

        protected override bool CheckStrictValue(IFormat recd)
        {
            // Lists carry no scalar value, so there is nothing strict to compare.
            return true;
        }

        internal override void CopyName(IFormat require)
        {
            base.CopyName(require);

            if (!IsFixedLength)
            {
                // A variable list is first expanded to the required length so that the children
                // pair up one to one.
                this.DuplicateChildren(require.Length);
            }

            // require must have at least as many children as this list, or the index throws.
            for (int i = 0; i < Children.Count; i++)
            {
                Format mine = Children[i] as Format;
                Format target = require.Children[i] as Format;
                mine.CopyName(target);
            }
        }

        /// <summary>
        /// Works only on a variable list with exactly one template child, and leaves it fixed.
        /// Count 0 empties it with Length 0. Count 3 gives clones made with CloneWithIndex(0), CloneWithIndex(1)
        /// and CloneWithIndex(2).
        /// </summary>
        public override void DuplicateChildren(int count)
        {
            Assert.IsTrue(count >= 0, "DuplicateChildren must count >= 0");
            Assert.IsFalse(IsFixedLength, "Only support List Variable");
            Assert.IsTrue(Children.Count.Equals(1), "List Variable has only one child");

            if (count.Equals(0))
            {
                Children.Clear();
                IsFixedLength = true;
                Length = 0;
                return;
            }

            /*
            * Clone Child 후 Children Clear 하여야 하므로 reference 저장 
            */
            IFormat only = Children[0].Clone(Message);
            Children.Clear();
            IsFixedLength = true;
            // Length is set before the loop, so each Add below finds room and never forwards to
            // Parent.
            Length = count;

            int i;
            for (i = 0; i < count; i++)
            {
                Add((only as Format).CloneWithIndex(i));
            }
        }

        public override string LogFormat()
        {
            // Child levels are set before logging so that nesting is shown; the buffer starts with
            // about 20 characters per child.
            new Visitor().SetLevel(Level, Children);

            StringBuilder buff = new StringBuilder(Length * 20);
            buff.Append(base.LogFormat());
            new Visitor().LogFormat(buff, Children);
            return buff.ToString();
        }

        public override int Level
        {
            get
            {
                return base.Level;
            }
            // Each child gets this list's level plus one, and list children pass it on in turn, so
            // the whole subtree is renumbered.
            set
            {
                base.Level = value;
                foreach (IFormat f in Children)
                {
                    f.Level = Level + 1;
                }
            }
        }

        public override IFormat ReadNode(XmlNode node)
        {
            base.ReadNode(node);

            this.Value = string.Empty;
            foreach (XmlNode childNode in node.ChildNodes)
            {
                // Each XML element name selects the child type; the child shares this list's
                // Message and reads its own subtree before it is added.
                IFormat child = FormatFactory.NewInstance(childNode.Name);
                child.Message = this.Message;
                child.ReadNode(childNode);
                // Add takes children only below Length, so Length must already be set by the base
                // read.
                Add(child);
            }
            return this;
        }


        /// <summary>
        /// Returns pos unchanged and consumes no bytes.
        /// </summary>
        internal override int Decoding(byte[] bs_all, int pos)
        {
            return pos;
        }
    }
}
