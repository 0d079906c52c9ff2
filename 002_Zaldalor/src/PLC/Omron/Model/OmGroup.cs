/*
 * Group for Omron PLCs with a point limit of 990, kept in its own overriding auto-property rather
 * than the base storage; the factory overrides return a new OmWordBlock or OmBitBlock on every
 * read.
 */
using System;

namespace Zaldalor.PLC.Omron.Model
{
    [Serializable]
    public class OmGroup : Zaldalor.PLC.Model.Group
    {
        public OmGroup()
            : base()
        {
            MaxPointSize = 990;
        }

        internal override int MaxPointSize { get; set; }

        protected override Zaldalor.PLC.Model.WordBlock NewWordInstance
        {
            get
            {
                return new OmWordBlock();
            }
        }

        protected override Zaldalor.PLC.Model.BitBlock NewBitInstance
        {
            get
            {
                return new OmBitBlock();
            }
        }
    }
}
