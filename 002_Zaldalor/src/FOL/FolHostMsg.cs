/*
 * Extends FolObject with a table of duplicate-child counts keyed by trimmed format name, kept
 * beside the inherited format values. AddDupChildCount fills the table once per name. ToString
 * prints the base text, then each format name with its value, then each duplicate name with its
 * count, all as "name:value " pairs.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using Zaldalor.Utils;

namespace Zaldalor.FOL
{
    [Serializable]
    public class FolHostMsg : FolObject
    {
        IDictionary<string, int> DupChildCount
        {
            get; set;
        }

        public FolHostMsg()
        {
            DupChildCount = new Dictionary<string, int>();
        }

        /// <summary>
        /// The name is used as given, not trimmed as in AddDupChildCount; an unknown name throws
        /// KeyNotFoundException.
        /// </summary>
        public int GetDupChildCount(string formatName)
        {
            return DupChildCount[formatName];
        }

        public void AddDupChildCount(string formatName, int v)
        {
            // Trim throws on a null name; blank or whitespace-only names are skipped without
            // storing anything.
            String key = formatName.Trim();
            if (String.IsNullOrEmpty(key))
            {
                return;
            }
            Assert.IsFalse(DupChildCount.ContainsKey(key),
                "Already has name [{0}'s {1}]", MsgName, key);
            DupChildCount.Add(key, v);
        }

        public ICollection<String> DupChildFormatNames
        {
            get
            {
                return DupChildCount.Keys;
            }
        }

        public override string ToString()
        {
            var s = base.ToString();
            StringBuilder sb = new StringBuilder(512);
            sb.Append(s);
            foreach (var n in FormatNames)
            {
                sb.AppendFormat("{0}:{1} ", n, FormatValues[n]);
            }
            foreach (var n in DupChildFormatNames)
            {
                sb.AppendFormat("{0}:{1} ", n, DupChildCount[n]);
            }
            return sb.ToString();
        }
    }
}
