/*
 * Group type that reports at most 1024 points, or 512 when IsAsciiMode is set, and creates
 * MewWordBlock and MewBitBlock instances for its blocks.
 */
using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Aromat.Model
{
    [Serializable]
    public class MewGroup : Group
    {
        public bool IsAsciiMode { get; set; }

        internal override int MaxPointSize
        {
            get
            {
                if (!IsAsciiMode) return 1024;
                return 512;
            }
        }
        protected override WordBlock NewWordInstance
        {
            get { return new MewWordBlock(); }
        }

        protected override BitBlock NewBitInstance
        {
            get { return new MewBitBlock(); }
        }
    }
}
