using System;
using Zaldalor.PLC.Mitsubishi.Model;

namespace Zaldalor.PLC.SLMP
{
	/// <summary>
	/// SLMP word block: the MC protocol word block (little-endian words) on an SLMP device.
	/// </summary>
	[Serializable]
	public class SlmpWordBlock : MizWordBlock
	{
		public SlmpWordBlock()
		{
			Device = SlmpDevice.W;
		}

		/// <summary>MizWordBlock's form without its MizDevice cast: "Wx01A0", "D00100".</summary>
		public override string DspAddr
		{
			get { return string.Format("{0}{1}", Device, Device.HexAddrType ? "x" + Address.ToString("X4") : Address.ToString("D5")); }
		}
	}
}
