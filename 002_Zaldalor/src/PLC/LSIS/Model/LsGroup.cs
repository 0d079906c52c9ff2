/*
 * Group for LSIS PLCs: the constructor sets MaxPointSize to 700, and the two factory property
 * overrides return a new LsBitBlock or LsWordBlock on every read.
 */
using System;

namespace Zaldalor.PLC.LSIS.Model
{
    [Serializable]
    public class LsGroup : Zaldalor.PLC.Model.Group
    {
        public LsGroup()
            : base()
        {
            MaxPointSize = 700;
        }

        protected override Zaldalor.PLC.Model.BitBlock NewBitInstance
        {
            get
            {
                return new LsBitBlock();
            }
        }

        protected override Zaldalor.PLC.Model.WordBlock NewWordInstance
        {
            get
            {
                return new LsWordBlock();
            }
        }
    }
}
