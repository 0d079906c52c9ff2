/*
 * SLMP group that defaults to NetNo 0 and StNo 255. It accepts only an SlmpDevice, takes IsBit
 * from it, and creates SLMP block types.
 */
using System;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.SLMP {
	/// To Handle CPU BUFFER for model 'QnUD'. Setting NetNo 0 StNo 255 for controlling local CPU
	[Serializable]
	public class SlmpGroup : GroupV2 {
		public SlmpGroup() {
			NetNo = 0;
			StNo = 255;
		}
		
		public int NetNo { get; set; }
		public int StNo { get; set; }
		
		public override Device Device {
			set {
				// A device that isn't an SlmpDevice casts to null and fails the assert.
				var dev = value as SlmpDevice;
				Assert.NotNull(dev, "Use SLMP Device");
				IsBit = dev.IsBit;
				base.Device = value;
			}
		}
		
		public override int SplitGapPointSize {
			// Bit groups use a split gap of 2048 points; word groups keep the base value.
			get { return IsBit ? 2048 : base.SplitGapPointSize; }
		}
		
		protected override WordBlock NewWordInstance {
			get { return new SlmpWordBlock(); }
		}
		protected override BitBlock NewBitInstance {
			get { return new SlmpBitBlock(); }
		}
	}
}
