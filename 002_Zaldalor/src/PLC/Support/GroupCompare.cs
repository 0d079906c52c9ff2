/*
 * Orders groups by IsBit alone, since false sorts before true; groups of the same kind compare
 * equal.
 */
using System.Collections.Generic;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Support
{
    public class GroupCompare : IComparer<Group>
    {
        public int Compare(Group x, Group y)
        {
            // Word groups before bit groups.
            return x.IsBit.CompareTo(y.IsBit);
        }

    }
}
