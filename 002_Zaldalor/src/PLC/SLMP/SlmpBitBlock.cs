/*
 * SLMP bit block that defaults to device B. Encode returns three bytes: 0x01, a zero byte, then
 * the block's Byte value.
 */
using Zaldalor.PLC.Model;
using System;

namespace Zaldalor.PLC.SLMP {
	[Serializable]
	public class SlmpBitBlock : BitBlock {
		public SlmpBitBlock() {
			Device = SlmpDevice.B;
		}
		
		public override byte[] Encode {
			get {
				var bs = new byte[3];
				bs[0] = 0x01;
				bs[2] = this.Byte;
				return bs;
			}
		}
		
		public override string ToString() {
		    return string.Format("[{0}] [1] {1,-20} [{2}]{3} {4}",
				DspAddr, Name, IsBitOn ? "ON" : "OFF",
				IsAutoOff && !IsBitOn ? " /R":string.Empty, LogKind());
		}

		public override string DspAddr {
			get {
				// Hex-addressed devices show an x and four uppercase hex digits after the device,
				// so address 26 prints as x001A; other devices show 0026.
				bool hex = Device.HexAddrType;
				return string.Format("{0}{1}{2}",
				                     this.Device, hex ? "x" : string.Empty,
				                     hex ? Address.ToString("X4") : Address.ToString("d4"));
			}
		}
	} // c
} // ns
