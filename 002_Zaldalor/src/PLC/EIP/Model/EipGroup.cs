/*
 * Group variant for the EIP driver: it produces EipWordBlock and EipBitBlock instances and reports
 * 999 as MaxPointSize.
 */
using System;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.EIP.Model
{
    [Serializable]
    public class EipGroup : Group
    {
        protected override WordBlock NewWordInstance {
            get { return new EipWordBlock(); }
        }

        protected override BitBlock NewBitInstance {
            get { return new EipBitBlock(); }
        }

        internal override int MaxPointSize {
            get { return 999; }
        }
    }
}
