using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.FINS
{
    /// <summary>
    /// FINS point group: makes FINS blocks, read in chunks of at most 990 words.
    /// </summary>
    [Serializable]
    public class FinsGroup : Group
    {
        public FinsGroup()
        {
            MaxPointSize = 990;
        }

        protected override WordBlock NewWordInstance
        {
            get { return new FinsWordBlock(); }
        }

        protected override BitBlock NewBitInstance
        {
            get { return new FinsBitBlock(); }
        }
    }
}
