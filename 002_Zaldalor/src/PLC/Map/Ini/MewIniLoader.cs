/*
 * Adapts the INI map loader with its own device names and its own block and group types.
 * WhatDevice trims the name and then matches it exactly and case-sensitively. Fp2IniLoader differs
 * only in that it creates groups with ASCII mode switched on.
 */
namespace Zaldalor.PLC.Map.Ini
{
	using System;

	using Zaldalor.Utils;
	using Zaldalor.PLC.Model;

	using Zaldalor.PLC.Aromat;
	using Zaldalor.PLC.Aromat.Model;

	public class MewIniLoader : OmronIniLoader
	{
		public override Device WhatDevice(string deviceName)
		{
			string key = deviceName.Trim();
			switch (key)
			{
				case "DT": return MewDevice.DT;
				case "EV": return MewDevice.EV;
				case "FL": return MewDevice.FL;
				case "LD": return MewDevice.LD;
				case "SDT": return MewDevice.SDT;
				case "SV": return MewDevice.SV;
				case "SWR": return MewDevice.SWR;
				case "WL": return MewDevice.WL;
				case "WR": return MewDevice.WR;
				case "WX": return MewDevice.WX;
				case "WY": return MewDevice.WY;
			}

			// An unknown name fails the assertion. The null below is returned only if Assert.Fail
			// itself returns.
			Assert.Fail("Unknown Device {0}", deviceName);
			return null;
		}

		protected override BitBlock NewBitBlock()
		{
			return new MewBitBlock();
		}

		protected override WordBlock NewWordBlock()
		{
			return new MewWordBlock();
		}

		internal override Group NewGroup()
		{
			return new MewGroup();
		}
	}

	public class Fp2IniLoader : MewIniLoader
	{
		internal override Group NewGroup()
		{
			return new MewGroup() { IsAsciiMode = true };
		}

	}
}
