/*
 * A serializable bit block that defaults to device B and channel 0x33. It encodes a write as three
 * bytes and formats its address in hex or decimal depending on the device.
 */
using System;

using Zaldalor.PLC.Mitsubishi.Enums;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.Mitsubishi.Model
{
	[Serializable]
	public class MizBitBlock : BitBlock
	{
		private static readonly byte[] subCommandCodes = new byte[] { 1, 0 };

		public int Channel { get; set; }

		public MizBitBlock()
		{
			Channel = 0x33;
			Device = MizDevice.B;
		}

		public override byte[] Encode
		{
			get
			{
				// The first byte is 1, the middle byte stays zero and the last byte holds the bit
				// value.
				byte[] raw = new byte[1 + 1 + 1];
				raw[0] = 1;
				raw[2] = Byte;
				return raw;
			}
		}

		public override string ToString()
		{
			return string.Format(
				"[{0}] [1] {1,-20} [{2}]{3}{4} {5}",
				DspAddr,
				Name, //label
				IsBitOn ? "ON" : "OFF",
				IsAutoOff && !IsBitOn ? " /R" : string.Empty,
				IsAutoHandshake ? " /H" : string.Empty,
				LogKind()
			);
		}

		public override string DspAddr
		{
			get
			{
				// Hex devices show "x" and 4 hex digits, and others show 5 decimal digits, so
				// address 26 shows as "x001A" or "00026".
				bool isHex = (Device as MizDevice).HexAddrType;
				return string.Format("{0}{1}{2}", Device,
					isHex ? "x" : string.Empty,
					isHex ? Address.ToString("X4") : Address.ToString("D5"));
			}
		}
	}
}
