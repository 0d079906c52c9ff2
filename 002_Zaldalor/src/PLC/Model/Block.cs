using System;

namespace Zaldalor.PLC.Model
{
    /// <summary>
    /// A named run of Point addresses on a device: the base of every bit and word block.
    /// </summary>
    [Serializable]
    public abstract class Block
    {
        public string Name { get; set; }
        public int Address { get; set; }
        public int Point { get; set; }
        /// <summary>"A", "N", "SI" or "F" for words.</summary>
        public string Format { get; set; }
        public virtual bool IsBit { get { return false; } }
        public virtual int BitIndex { get; set; }

        public Device Device { get; set; }
        public Group Group { get; set; }
        public Block Pre { get; set; }
        public Block Next { get; set; }

        public bool IsWatch { get; set; }
        public bool IsWriteOnly { get; set; }
        public int CallbackOrder { get; set; }
        public int SubNo { get; set; }
        public string SubText { get; set; }
        public Enum KindE { get; set; }

        public string OrgValue { get; internal set; }
        public virtual string Value
        {
            get { return OrgValue; }
            set { OrgValue = value; }
        }

        public bool IsChanged { get; set; }
        public int ChgdCount { get; set; }
        public bool FirstChgd { get; set; }
        public string ConfigID { get; set; }
        public PFManager Owner { get; set; }

        public virtual string DspAddr
        {
            get { return string.Format("{0}{1:d4}", Device, Address); }
        }

        /// <summary>
        /// The kind and sub text, for log lines.
        /// </summary>
        public string LogKind()
        {
            return string.Format("{0} {1}", KindE, SubText).Trim();
        }

        public abstract void Decode(byte[] bs);
        public abstract byte[] Encode { get; }

        public virtual T Clone<T>()
        {
            return (T)MemberwiseClone();
        }

        /// <summary>
        /// True when a read chunk must end at this block: it is the last one (Next is itself), or
        /// the next block starts more than gap points after this one ends.
        /// </summary>
        internal bool IsNeedNewPeken(int gap)
        {
            if (ReferenceEquals(Next, this)) return true;
            return Next.Address - (Address + Point) > gap;
        }
    }
}
