/*
 * Keeps FINS memory areas in process as byte arrays of 262144 bytes each, chosen by device code
 * through WhichMemory. WriteBitMemory and WriteWordMemory change them, and ReadMemory reads them
 * back. Bits sit in big-endian 16-bit words that start at address*2. IsBitDevice tells ReadMemory
 * whether a code reads single bits or whole words. FinsLoader turns the sections of an INI file
 * into groups of bit or word blocks, using WhatDevice for device names and virtual factory methods
 * for the group and block types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Zaldalor.LINQ;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.FINS;
using Zaldalor.Utils;
using Zaldalor.Utils.Win32;

namespace Zaldalor.OmronTester
{
    public static class MapUtils
    {
        /// <summary>
        /// Each area holds 131072 two-byte words, high byte first, indexed at address*2.
        /// </summary>
        private static byte[] IR = new byte[262144];
        private static byte[] TK = new byte[262144];
        private static byte[] DR = new byte[262144];
        private static byte[] T = new byte[262144];
        private static byte[] C = new byte[262144];
        private static byte[] D = new byte[262144];
        private static byte[] W = new byte[262144];
        private static byte[] CIO = new byte[262144];
        private static byte[] H = new byte[262144];
        private static byte[] A = new byte[262144];
        private static byte[] E0 = new byte[262144];
        private static byte[] E1 = new byte[262144];
        private static byte[] E2 = new byte[262144];
        private static byte[] E3 = new byte[262144];
        private static byte[] E4 = new byte[262144];
        private static byte[] E5 = new byte[262144];
        private static byte[] E6 = new byte[262144];
        private static byte[] E7 = new byte[262144];
        private static byte[] E8 = new byte[262144];
        private static byte[] E9 = new byte[262144];
        private static byte[] EA = new byte[262144];
        /// <summary>
        /// Masks are indexed by bit number 0 to 15, and the second row repeats the first. Bits 8 to
        /// 15 sit in the high byte of a word at the same positions that bits 0 to 7 take in the low
        /// byte.
        /// </summary>
        private static byte[] ONs = new byte[] {
                0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80,
                0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80,
        };

        private static byte[] OFFs = new byte[] {
                0xFE, 0xFD, 0xFB, 0xF7, 0xEF, 0xDF, 0xBF, 0x7F,
                0xFE, 0xFD, 0xFB, 0xF7, 0xEF, 0xDF, 0xBF, 0x7F,
        };

        /// <summary>
        /// Synchronized locks on the MapUtils type, so concurrent bit writes cannot interleave
        /// their read-modify-write of the same byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
		public static void WriteBitMemory(int deviceCode, int address, int bitIndex, bool on)
		{
			var bs = WhichMemory(deviceCode);
			int n = address * 2;
            // Bits 0 to 7 go in the second (low) byte of the word and bits 8 to 15 in the first.
            // Address 10, bit 3 sets byte 21 with 0x08, and bit 12 sets byte 20 with 0x10. A
            // bitIndex outside 0 to 15 throws IndexOutOfRangeException at the mask lookup.
            n += LinqNumber.btw(bitIndex, 0, 7) ? 1 : 0;
			if (on) bs[n] |= ONs[bitIndex];
			else bs[n] &= OFFs[bitIndex];
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void WriteWordMemory(int dcode, int address, byte[] bs)
		{
			var map = WhichMemory(dcode);
			int n = address * 2;
			// Bytes are stored exactly as given, so callers must put each word's high byte first
			// for bit reads to see matching bits. An array running past the end of the area makes
			// Array.Copy throw.
			Array.Copy(bs, 0, map, n, bs.Length);
		}

		public static byte[] ReadMemory(int dcode, int address, int point, int bitIndex = 0)
		{
			bool isBit = IsBitDevice(dcode);
			// A bit code reads one byte per point, 1 or 0, for the bits from address.bitIndex on,
			// in the words WriteBitMemory writes; a word code reads two bytes per point at
			// address*2. Word address 100 with 3 points returns bytes 200 to 205.
			int bytes = isBit ? point : point * 2;
			int n = address * 2;

			var ys = new byte[bytes];
			var map = WhichMemory(dcode);
			if (isBit)
			{
				for (int i = 0; i < point; i++)
				{
					// Bit numbers past 15 carry into the following words. Address 5, bitIndex 14
					// and 3 points read bits 14 and 15 of bytes 10 to 11, then bit 0 of bytes 12
					// to 13.
					int b = bitIndex + i;
					int w = n + b / 16 * 2;
					// The two bytes are joined high byte first before shifting, which matches
					// where WriteBitMemory puts each bit.
					ys[i] = (byte)((map[w] << 8 | map[w + 1]) >> b % 16 & 1);
				}
				return ys;
			}
			Array.Copy(map, n, ys, 0, bytes);
			return ys;
		}

        public static byte[] WhichMemory(int dcode)
		{
			// Each area answers to two codes: one below 0x80 and the same code with 0x80 set. Both
			// return the same array, so bit and word access to an area share storage.
			switch (dcode)
			{
				case 0x41:
				case 0xC1:
					return A;
				case 0x09:
				case 0x89:
					return C;
				case 0x30:
				case 0xB0:
					return CIO;
				case 0x02:
				case 0x82:
					return D;

				case 0x4C:
				case 0xCC:
					return DR;

				case 0x20:
				case 0xA0:
					return E0;

				case 0x21:
				case 0xA1:
					return E1;

				case 0x22:
				case 0xA2:
					return E2;

				case 0x23:
				case 0xA3:
					return E3;

				case 0x24:
				case 0xA4:
					return E4;

				case 0x25:
				case 0xA5:
					return E5;

				case 0x26:
				case 0xA6:
					return E6;

				case 0x27:
				case 0xA7:
					return E7;

				case 0x28:
				case 0xA8:
					return E8;

				case 0x29:
				case 0xA9:
					return E9;

				case 0x2A:
				case 0xAA:
					return EA;
				case 0x32:
				case 0xB2:
					return H;

				case 0x50:
				case 0xD0:
					return IR;

				case 0x54:
				case 0xD4:
					return T;

				case 0x4D:
				case 0xCD:
					return TK;

				case 0x31:
				case 0xB1:
					return W;
			}
			Assert.Fail("Unknown Device {0}", dcode);
			return null;
		}
		/// <summary>
		/// CIO, D, E0-EA, H, W
		/// </summary>
		public static FinsDevice WhatDevice(string deviceName)
		{
			// Matching ignores case and surrounding spaces. Areas such as A, T or C that
			// WhichMemory serves are not accepted here and go to Assert.Fail.
			switch (deviceName.Trim().ToUpper())
			{
				case "CIO": return FinsDevice.CIO;
				case "D"  : return FinsDevice.D;
				case "E0" : return FinsDevice.E0;
				case "E1" : return FinsDevice.E1;
				case "E2" : return FinsDevice.E2;
				case "E3" : return FinsDevice.E3;
				case "E4" : return FinsDevice.E4;
				case "E5" : return FinsDevice.E5;
				case "E6" : return FinsDevice.E6;
				case "E7" : return FinsDevice.E7;
				case "E8" : return FinsDevice.E8;
				case "E9" : return FinsDevice.E9;
				case "EA" : return FinsDevice.EA;
				case "H"  : return FinsDevice.H;
				case "W"  : return FinsDevice.W;
			}
			Assert.Fail("Unknown Device {0}", deviceName);
			return null;
		}
		public static bool IsBitDevice(int deviceCode)
		{
			// Codes below 0x80 are the bit forms of the codes in WhichMemory, but for A, DR, TK,
			// IR and T, whose word codes lie below 0x80 and bit codes above.
			switch (deviceCode & 0x7F)
			{
				case 0x41: case 0x4C: case 0x4D: case 0x50: case 0x54:
					return deviceCode >= 0x80;
			}
			return deviceCode < 0x80;
		}
		public static FinsDevice WhichDevice(int deviceCode)
		{
			// Only the codes with 0x80 set for CIO, D, E0, H and W map to a device. Every other
			// code, including those of the other E banks, goes to Assert.Fail.
			switch (deviceCode)
			{
				case 0xB0: return FinsDevice.CIO;
				case 0x82: return FinsDevice.D;
				case 0xA0: return FinsDevice.E0;
				case 0xB2: return FinsDevice.H;
				case 0xB1: return FinsDevice.W;
			}
			Assert.Fail("Unknown Device {0}", deviceCode);
			return null;
		}
    }


	public class FinsLoader 
    {

		public virtual Device WhatDevice(string deviceName)
		{
			switch (deviceName.Trim().ToUpper())
			{
				case "CIO":
					return FinsDevice.CIO;
				case "D":
					return FinsDevice.D;
				case "H":
					return FinsDevice.H;
				case "W":
					return FinsDevice.W;
				case "E0":
					return FinsDevice.E0;
				case "E1":
					return FinsDevice.E1;
				case "E2":
					return FinsDevice.E2;
				case "E3":
					return FinsDevice.E3;
				case "E4":
					return FinsDevice.E4;
				case "E5":
					return FinsDevice.E5;
				case "E6":
					return FinsDevice.E6;
				case "E7":
					return FinsDevice.E7;
				case "E8":
					return FinsDevice.E8;
				case "E9":
					return FinsDevice.E9;
				case "EA":
					return FinsDevice.EA;
			}
			Assert.Fail("Unknown Device {0}", deviceName);
			return null;
		}

		public List<Group> ReadFile(string path)
		{
			var ini = new Win32IniUtils { FileName = path };
			var gs = new List<Group>();
			var sections = ini.GetSectionNames();
			// Each section becomes one group and each key in it one block, in the order the INI
			// reader returns them.
			foreach (var sectionName in sections)
			{
				var parsed = sectionName.Split('/');
				Assert.IsTrue(parsed.Length >= 3, "Invalid Device --> [Device/B or W/GroupName] ({0})", sectionName);
				//[A500/W/C.BR]
				var deviceName = parsed[0].Trim();
				// Only an exact upper-case B after trimming makes a bit group; W or any other text
				// gives a word group.
				var isBit = parsed[1].Trim().Equals("B");
				var groupName = parsed[2].Trim();
				var grp = NewGroup();
				grp.Name = groupName;
				grp.Device = WhatDevice(deviceName);
				grp.IsBit = isBit;
                // A fourth part sets SplitGapPointSize, while five or more parts leave it unset.
                if (parsed.Length.Equals(4))
                {
                    grp.SplitGapPointSize = parsed[3].intOf(0);
                }

				var keys = ini.GetKeyNames(sectionName);
				foreach (var key in keys)
				{
					var v = ini.GetString(sectionName, key, string.Empty);
					Assert.IsTrue(v.Length > 0, "Invalid Map Definition");
					if (isBit) AddBitBlock(grp, key, v);
					else AddWordBlock(grp, key, v);
				}
				gs.Add(grp);
			}
			return gs;
		}

        /// <summary>
        /// These virtual factories let a derived loader supply its own group and block types to
        /// ReadFile and the Add methods.
        /// </summary>
        internal virtual Group NewGroup()
        {
            return new FinsGroup();
        }
        protected virtual BitBlock NewBitBlock()
        {
            return new FinsBitBlock();
        }
        protected virtual WordBlock NewWordBlock()
        {
            return new FinsWordBlock();
        }
        private void AddWordBlock(Group grp, string name, string v)
		{
			// The value is address/point/format, so 100/4/fmt gives Address 100 and Point 4 and
			// keeps fmt as Format. A value with fewer than three parts throws
			// IndexOutOfRangeException here.
			var addr = v.Split('/')[0].Trim();
			var point = v.Split('/')[1].Trim();
			var fmt = v.Split('/')[2].Trim();

			Assert.IsTrue(v.Length!=0, "Invalid Map");
			var blk = NewWordBlock();
			blk.Name = name;
			blk.Address = addr.intOf(0);
			blk.Device = grp.Device;
			blk.Point = point.intOf(0);
			blk.Format = fmt;
			grp.AddWordBlock(blk);
		}

        private void AddBitBlock(Group grp, string name, string v)
		{
			v = v.Trim();
			// A trailing /R in either case sets IsAutoOff. A trailing slash is dropped before the
			// two characters of /R are cut, so 100.F/R, 100.F/r and 100.F/ all reduce to 100.F.
			bool autoOff = v.ToUpper().EndsWith("/R");
			if (v.EndsWith("/")) v = v.Substring(0, v.Length-1);
			if (autoOff) v = v.Substring(0, v.Length-2);
			// The remaining text must split on the dot into exactly an address part and a bit
			// part.
			var parts = v.Split('.');

			Assert.IsTrue(parts.Length.Equals(2), "Bit map example, name_xxx=100.F");
			var addr = parts[0];
			var bit = parts[1];

			Assert.IsTrue(v.Length!=0, "Invalid Map");
            var blk = NewBitBlock();
			blk.Name = name;
			blk.Address = addr.intOf(0);
			blk.BitIndex = bit.intOf(true);
			blk.Device = grp.Device;
			blk.IsAutoOff = autoOff;

			grp.AddBitBlock(blk);
		}
    }
}
