/*
 * Base for OPC blocks. The constructor gives every block an empty value and config id and marks
 * both handles as unset with -1. Subclasses say whether the block is a bit, and Clone makes a
 * shallow member-wise copy cast to the requested type.
 */
using System;
using Zaldalor.Utils;

namespace Zaldalor.OPC.Model {
    /// <summary>
    /// Note, OPC Block names include following symbols.
    /// ! # $ & ( ) ; < > [ \ ] ^` | { } ~
    /// </summary>
    [Serializable]
    public abstract class OpcBlock : IOpcBlock {
        public abstract bool IsBit { get; }
        public OpcBlock() {
            Value = string.Empty;
            HandleClient = -1;
            HandleServer = -1;
            ConfigID = string.Empty;
        }
        public string ConfigID { get; set; }
        /// <summary>
        /// not use in server side
        /// </summary>
        public bool IsWatch { get; set; }
        public string AliasName { get; internal set; }
        /// <summary>
        /// Computed on each read from the current AliasName through NumUtils.IntV; nothing is
        /// stored.
        /// </summary>
        public int AliasIntName { get { return NumUtils.IntV(AliasName); } }
        public int IntName { get { return NumUtils.IntV(Name); } }
        public string Name { get; set; }
        public virtual string Value { get; set; }
        internal int HandleServer { get; set; }
        internal int HandleClient { get; set; }
        /// <summary>
        /// Shallow copy, so reference members are shared with the original; the cast throws
        /// InvalidCastException if the runtime type is not a T.
        /// </summary>
        public T Clone<T>() where T : IOpcBlock {
            return (T)this.MemberwiseClone();
        }
    }
}
