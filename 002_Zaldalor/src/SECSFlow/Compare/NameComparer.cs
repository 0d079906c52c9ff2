/*
 * Orders SFMessage objects by Name using string.CompareTo, which compares under the current
 * culture.
 */
using System;
using System.Collections.Generic;
using Zaldalor.SECSFlow.Core.Object;

namespace Zaldalor.SECSFlow.Compare
{
    public class NameComparer : IComparer<SFMessage>
    {
        public int Compare(SFMessage x, SFMessage y)
        {
            return x.Name.CompareTo(y.Name);
        }
    }
}
