using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.SLMP
{
	/// <summary>
	/// SLMP device kinds, with their one-byte binary device codes (the MC protocol codes). Only
	/// the static instances exist.
	/// </summary>
	[Serializable]
	public class SlmpDevice : Device
	{
		public static SlmpDevice B = new SlmpDevice(0xA0, true, "B", true);
		public static SlmpDevice D = new SlmpDevice(0xA8, false, "D", false);
		public static SlmpDevice W = new SlmpDevice(0xB4, false, "W", true);
		public static SlmpDevice R = new SlmpDevice(0xAF, false, "R", false);
		public static SlmpDevice ZR = new SlmpDevice(0xB0, false, "ZR", false);

		private readonly bool isBit;
		private readonly string name;

		private SlmpDevice(byte code, bool isBit, string name, bool isHexAddr)
		{
			this.code = code;
			this.isBit = isBit;
			this.name = name;
			base.HexAddrType = isHexAddr;
		}

		public override bool IsBit
		{
			get { return isBit; }
		}

		public override string ToString()
		{
			return name;
		}
	}
}
