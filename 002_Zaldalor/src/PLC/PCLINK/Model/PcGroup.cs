/*
 * Group with PC-link defaults: MaxPointSize 64, SplitGapPointSize 50, device D, and PcBitBlock and
 * PcWordBlock as the block instances it creates.
 */
using System;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Support;

namespace Zaldalor.PLC.PCLINK.Model
{
    [Serializable]
    public class PcGroup : Group
    {
        public PcGroup()
        {
            MaxPointSize = 64;
            SplitGapPointSize = 50;
            Device = PcDevice.D;
        }


		protected override BitBlock NewBitInstance
		{
			get
			{
				return new PcBitBlock();
			}
		}

		protected override WordBlock NewWordInstance
		{
			get
			{
				return new PcWordBlock();
			}
		}
    }
}
