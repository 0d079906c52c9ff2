/*
 * Abstract base message with identity fields and a name-to-string table of format values. Names
 * are trimmed on both add and lookup, so " A " and "A" are one key. Missing lookups and duplicate
 * adds go through Assert with a message naming MsgName, and the indexer and GetIntValue both read
 * through GetValue.
 */
using System;
using System.Collections.Generic;
using Zaldalor.Utils;

namespace Zaldalor.FOL
{
    [Serializable]
    public abstract class FolObject : Foco
    {
        /// <summary>
        /// Keys are always stored trimmed, and values may be null.
        /// </summary>
        protected IDictionary<string, String> FormatValues { get; set; }

        public FolObject()
        {
            ReqName = string.Empty;
            HsmsGroupName = string.Empty;
            EqpName = string.Empty;
            // -1 stands for no system byte assigned yet.
            Systembyte = -1;
            MsgName = string.Empty;
            FormatValues = new Dictionary<string, String>();
            // Local time of construction unless a caller overwrites it.
            EditTime = DateTime.Now;
        }

        public string OrgFmqName { get; set; }
        public string HsmsGroupName { get; set; }
        public string EqpName { get; set; }
        public string ReqName { get; set; }
        public string MsgName { get; set; }

        public long Systembyte { get; set; }

        public DateTime EditTime { get; set; }

        public String this[string formatName]
        {
            get
            {
                return GetValue(formatName);
            }
        }

        public int GetIntValue(string formatName)
        {
            return NumUtils.IntV(GetValue(formatName));
        }

        public string GetValue(string formatName)
        {
            // A null formatName throws here at Trim; the dictionary indexer below throws
            // KeyNotFoundException for an absent name whatever Assert does.
            string fname = formatName.Trim();
            bool exist = FormatValues.ContainsKey(fname);
            Assert.IsTrue(exist, "Not exist formatName [{0}'s {1}]", MsgName, fname);

            return FormatValues[fname];
        }

        public void AddValue(string formatName, int v)
        {
            // Stored as int.ToString text, so GetIntValue can read it back.
            AddValue(formatName, v.ToString());
        }

        public void AddValue(string formatName, String v)
        {
            string fname = formatName.Trim();
            // Names that are empty or only whitespace after trimming are ignored without error.
            if (string.IsNullOrEmpty(fname)) return;
            Assert.IsFalse(FormatValues.ContainsKey(fname), "Already has name [{0}'s {1}]", MsgName, fname);
            // Dictionary.Add throws ArgumentException on a duplicate key whatever Assert does.
            FormatValues.Add(fname, v);
        }

        public ICollection<string> FormatNames
        {
            get
            {
                // Returns a live view of the keys, not a copy.
                return FormatValues.Keys;
            }
        }
    }
}
