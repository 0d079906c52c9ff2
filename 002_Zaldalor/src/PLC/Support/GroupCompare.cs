using System.Collections.Generic;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Support
{
    public class GroupCompare : IComparer<Group>
    {
        public int Compare(Group x, Group y)
        {
            if (!x.IsBit)
                return 0;
            else
                return 1;
        }

    }
}
