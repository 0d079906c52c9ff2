/*
 * Builds the GP map's Group list from an ini whose section names take the form
 * Device/B-or-W/GroupName. ReadFile walks each section, makes a GpGroup, resolves its device, and
 * sends every key and value to AddBitBlock or AddWordBlock according to the middle part. It then
 * registers the group by name. Malformed sections or values stop loading.
 */
using System;
using System.Collections.Generic;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;
using Zaldalor.PLC.GP;
using Zaldalor.PLC.GP.Model;

namespace Zaldalor.PLC.Map.Ini
{
	public class GpIniLoader : IniFileLoader
	{
		/// <summary>
		/// Only "SIO", trimmed and case-sensitive, is known; any other name fails through Assert.
		/// </summary>
		public Device WhatDevice(string deviceName)
		{
			string n = deviceName.Trim();
			switch (n)
			{
				case "SIO": return GpDevice.SIO;
			}
			Assert.Fail("Unknown Device {0}", deviceName);
			return null;
		}

		public override IList<Group> ReadFile(string path)
		{
			this.MapFile = path;
			List<Group> groups = new List<Group>();
			string[] sectionNames = ini.GetSectionNames();
			foreach (string section in sectionNames)
			{
				string[] parts = section.Split('/');
				Assert.IsTrue(parts.Length.Equals(3), "Invalid Device --> [Device/W/GroupName] ({0})", section);
				string device = parts[0].Trim();
				// Only an exact "B" marks a bit group; "b", "W" or anything else makes it a word
				// group.
				bool bitDevice = parts[1].Trim().Equals("B");
				string groupName = parts[2].Trim();
				GpGroup grp = NewGroup() as GpGroup;
				grp.Name = groupName;
				grp.Device = WhatDevice(device);
				grp.IsBit = bitDevice;
				string[] keys = ini.GetKeyNames(section);
				foreach (string key in keys)
				{
					string value = ini.GetString(section, key, string.Empty);
					Assert.IsTrue(value.Length > 0, "Invalid Map Definition");
					if (bitDevice)
						AddBitBlock(grp, key, value);
					else
						AddWordBlock(grp, key, value);
				}
				AddGroupName(groupName, grp);
				groups.Add(grp);
			}
			return groups;
		}

		void AddWordBlock(Group grp, string name, string v)
		{
			// The value reads address/points/format, and the whole value also goes to the two
			// option methods, which read any further parts; with fewer than three slash parts the
			// indexing throws IndexOutOfRangeException.
			string sAddr = v.Split('/')[0].Trim();
			string sPoints = v.Split('/')[1].Trim();
			string sFormat = v.Split('/')[2].Trim();
			Assert.IsTrue(v.Length > 0, "Invalid Map");

			WordBlock word = NewWordBlock();
			word.Name = name;
			word.Address = NumUtils.IntV(sAddr);
			word.Device = grp.Device;
			word.Point = NumUtils.IntV(sPoints);
			word.Format = sFormat;
			DecideFormat(word);
			WordWatchOption(word, v);
			WordWriteOnlyOption(word, v);
			grp.AddWordBlock(word);
		}

		void AddBitBlock(Group grp, string name, string v)
		{
			v = v.Trim();

			// A trailing "/" is removed before the /R and /H suffixes are checked, so "100.F/R/"
			// keeps the auto-off flag.
			if (v.EndsWith("/")) v = v.Substring(0, v.Length - 1);
			// The suffix check is case-insensitive, so "100.F/h" sets auto-handshake and leaves
			// "100.F".
			bool autoOff = v.ToUpper().EndsWith("/R");
			bool autoHandshake = v.ToUpper().EndsWith("/H");
			if (autoOff || autoHandshake) v = v.Substring(0, v.Length - 2);

			// e.g. "100.F" splits into "100", read by NumUtils.IntV, and "F", which parses as hex
			// to bit index 15.
			string[] sArr = v.Split('.');
			Assert.IsTrue(sArr.Length.Equals(2), "Bit map example, name_xxx=100.F");

			string sAddr = sArr[0];

			string sBitIdx = sArr[1];
			Assert.IsTrue(v.Length > 0, "Invalid Map");

			BitBlock bit = NewBitBlock();
			bit.Name = name;
			bit.Address = NumUtils.IntV(sAddr);
			bit.BitIndex = int.Parse(sBitIdx, System.Globalization.NumberStyles.HexNumber);
			bit.Device = grp.Device;
			bit.IsAutoOff = autoOff;
			bit.IsAutoHandshake = autoHandshake;
			grp.AddBitBlock(bit);
		}

		BitBlock NewBitBlock()
		{
			return new GpBitBlock();
		}

		WordBlock NewWordBlock()
		{
			return new GpWordBlock();
		}

		Group NewGroup()
		{
			return new GpGroup();
		}
	}
}
