/*
 * Builds the Yok map's Group list from an ini whose section names take the form Device/GroupName;
 * any further slash parts are ignored. Each section gets a YokGroup whose device letter is
 * resolved case-insensitively. That device's IsBit decides whether the section's values become bit
 * blocks or word blocks. Block addresses are parsed as hexadecimal, and errors inside the block
 * builders are reported through Assert.Fail with the key name and the exception.
 */
using System;
using System.Collections.Generic;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;
using Zaldalor.PLC.F3LE;
using Zaldalor.PLC.F3LE.Model;

namespace Zaldalor.PLC.Map.Ini
{
	public class YokIniLoader : IniFileLoader
	{
		/// <summary>
		/// The letter is trimmed and upper-cased first, so "d" and " D " both give YokDevice.D;
		/// anything else fails through Assert.
		/// </summary>
		public YokDevice WhatDevice(string deviceName)
		{
			string n = deviceName.Trim().ToUpper();
			switch (n)
			{
				case "X": return YokDevice.X;
				case "Y": return YokDevice.Y;
				case "I": return YokDevice.I;
				case "E": return YokDevice.E;
				case "M": return YokDevice.M;
				case "T": return YokDevice.T;
				case "C": return YokDevice.C;
				case "L": return YokDevice.L;
				case "D": return YokDevice.D;
				case "B": return YokDevice.B;
				case "R": return YokDevice.R;
				case "V": return YokDevice.V;
				case "Z": return YokDevice.Z;
				case "W": return YokDevice.W;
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
				Assert.IsTrue(parts.Length >= 2, "Invalid Device --> [Device/GroupName] ({0})", section);
				string device = parts[0].Trim();
				string groupName = parts[1].Trim();
				YokGroup grp = new YokGroup();
				grp.Name = groupName;
				grp.Device = WhatDevice(device);
				// The header has no bit/word marker, so the device alone decides the block kind
				// for every key in the section.
				YokDevice yok = (YokDevice)grp.Device;

				grp.IsBit = yok.IsBit;
				string[] keys = ini.GetKeyNames(section);
				foreach (string key in keys)
				{
					string value = ini.GetString(section, key, string.Empty);
					Assert.IsTrue(value.Length > 0, "Invalid Map Definition");
					if (yok.IsBit)
						AddBitBlock(grp, key, value);
					else
						AddWordBlock(grp, key, value);
				}
				AddGroupName(groupName, grp);
				groups.Add(grp);
			}
			return groups;
		}

		void AddWordBlock(YokGroup grp, string name, string s)
		{
			try
			{
				YokDevice device = (YokDevice)grp.Device;
				YokWordBlock word = new YokWordBlock();
				word.Name = name;
				word.Device = device;

				// e.g. "1A/4/..." gives address 26 from hex "1A" and 4 points; the point part goes
				// to NumUtils.IntV untrimmed.
				string sAddr = s.Split('/')[0].Trim();
				word.Address = int.Parse(sAddr, System.Globalization.NumberStyles.HexNumber);
				word.Point = NumUtils.IntV(s.Split('/')[1]);
				string sFormat = s.Split('/')[2].Trim();
				word.Format = sFormat;
				DecideFormat(word); //encode / decode 방식 유추. 연산속도 빠르게 하기 위한 용도.
				WordWatchOption(word, s);
				WordWriteOnlyOption(word, s);
				grp.AddWordBlock(word);
			}
			catch (Exception e) { Assert.Fail("{0} Add Word Fail:{1}", name, e); }
		}

		void AddBitBlock(YokGroup grp, string name, string s)
		{
			try
			{
				s = s.Trim();
				// The suffix flags are read before a trailing "/" is stripped, so /R or /H counts
				// only when it is the very last text; e.g. "1F/R" sets auto-off and leaves "1F".
				bool autoOff = s.ToUpper().EndsWith("/R");
				bool autoHandshake = s.ToUpper().EndsWith("/H");
				if (s.EndsWith("/")) s = s.Substring(0, s.Length - 1);
				if (autoOff || autoHandshake) s = s.Substring(0, s.Length - 2);

				YokDevice device = (YokDevice)grp.Device;
				YokBitBlock bit = new YokBitBlock();
				bit.Name = name;
				bit.Device = device;
				// There is no ".bit" part in this format: the whole remaining value is one hex bit
				// address, "1F" giving 31.
				bit.Address = int.Parse(s, System.Globalization.NumberStyles.HexNumber);
				bit.IsAutoOff = autoOff;
				bit.IsAutoHandshake = autoHandshake;
				grp.AddBitBlock(bit);
			}
			catch (Exception e) { Assert.Fail("{0} Add Bit Fail:{1}", name, e); }
		}
	}
}
