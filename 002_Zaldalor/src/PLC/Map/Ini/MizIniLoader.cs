/*
 * Reads a Mitsubishi PLC map from an INI file into groups of bit or word blocks. Each section is
 * named Device/GroupName with an optional third field, and each key in it is one block whose value
 * holds its address and options. ReadFile sets the map file first. Then, for every section, it
 * builds a group, maps the device letters to a device and parses each key as a bit or word block
 * according to the device kind. Each group is registered by name and returned in section order,
 * and any parse failure becomes an assertion failure naming the block.
 */
using System;
using System.Collections.Generic;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Mitsubishi.Model;
using Zaldalor.PLC.Mitsubishi.Enums;
using Zaldalor.Utils;

namespace Zaldalor.PLC.Map.Ini {
    public class MizIniLoader : IniFileLoader {
        /// <summary>
        /// Case and surrounding spaces are ignored, so " zr " gives ZR; any name not listed fails
        /// the assertion.
        /// </summary>
        public MizDevice WhatDevice(string deviceName) {
            switch (deviceName.Trim().ToUpper()) {
                case "B": return MizDevice.B;
                case "CS": return MizDevice.CS;
                case "D": return MizDevice.D;
                case "L": return MizDevice.L;
                case "M": return MizDevice.M;
                case "R": return MizDevice.R;
                case "SB": return MizDevice.SB;
                case "SW": return MizDevice.SW;
                case "TS": return MizDevice.TS;
                case "W": return MizDevice.W;
                case "X": return MizDevice.X;
                case "Y": return MizDevice.Y;
                case "ZR": return MizDevice.ZR;
            }
            Assert.Fail("Unknown Device {0}", deviceName);
            return null;
        }
        public override IList<Group> ReadFile(string path) {
            MapFile = path;
            List<Group> grpList = new List<Group>();
            string[] groupArr = ini.GetSectionNames();
            foreach (string devGrpName in groupArr) {
                // E.g. "D/Status/10" gives device D, group Status and a third field of 10; extra
                // fields beyond three are ignored.
                string[] devGrp = devGrpName.Split('/');
                Assert.IsTrue(devGrp.Length >= 2,
                    "Invalid Device --> [Device/GroupName] ({0})", devGrpName);
                string device = devGrp[0].Trim();
                string grpName = devGrp[1].Trim();
                MizGroup grp = new MizGroup();
                grp.Name = grpName;
                grp.Device = WhatDevice(device);
                // The third field depends on the device kind: for bit devices it is a bool
                // first-scan flag ("true" or "false", anything else throws FormatException), and
                // for word devices it is the split gap point size.
                if (devGrp.Length.Equals(3)) {
                    if (grp.Device.IsBit) {
                        grp.IsFirstScanInvoke = bool.Parse(devGrp[2].Trim());
                    } else {
                        grp.SplitGapPointSize = NumUtils.IntV(devGrp[2].Trim());
                    }
                }
                MizDevice typed = grp.Device as MizDevice;
                grp.IsBit = typed.IsBit;
                string[] keys = ini.GetKeyNames(devGrpName);

                foreach (string blockName in keys) {
                    string v = ini.GetString(devGrpName, blockName, string.Empty);
                    // A key with an empty value fails here; the empty default passed to GetString
                    // makes an unreadable value fail too.
                    Assert.IsTrue(v.Length > 0, "Invalid Map Definition");
                    if (typed.IsBit) {
                        AddBitBlock(grp, blockName, v);
                    } else {
                        AddWordBlock(grp, blockName, v);
                    }
                }
                // Only the part after the slash is the key, so the same group name under two
                // devices fails as a duplicate.
                AddGroupName(grpName, grp);
                grpList.Add(grp);
            }
            return grpList;
        }
        void AddWordBlock(MizGroup grp, string name, string v) {
            try {
                MizDevice type = grp.Device as MizDevice;
                MizWordBlock block = new MizWordBlock();
                block.Name = name;
                block.Device = type;
                string addr = v.Split('/')[0].Trim();
                block.Address = type.HexAddrType ? 
                    int.Parse(addr, System.Globalization.NumberStyles.HexNumber) :
                    NumUtils.IntV(addr);
                block.Point = NumUtils.IntV(v.Split('/')[1]);
                block.Format = v.Split('/')[2].Trim();
                DecideFormat(block);
                WordWatchOption(block, v);
                WordWriteOnlyOption(block, v);
                grp.AddWordBlock(block);
            } catch (Exception e) {
                Assert.Fail("{0} add word fail:{1}", name, e);
            }
        }
        void AddBitBlock(MizGroup group, string name, string v) {
            try {
                v = v.Trim();
                // The suffix is checked case-insensitively on the trimmed value, before any
                // trailing slash is removed.
                bool ar = v.ToUpper().EndsWith("/R");
                bool hs = v.ToUpper().EndsWith("/H");
                if (v.EndsWith("/")) //For J compatibility
                    v = v.Substring(0, v.Length - 1);
                // Drops the two-character "/R" or "/H", e.g. "1F/H" on a hex-address device leaves
                // "1F", giving address 31 with auto-handshake.
                if (ar || hs)
                    v = v.Substring(0, v.Length - 2);
                MizDevice type = group.Device as MizDevice;
                MizBitBlock block = new MizBitBlock();
                block.Name = name;
                block.Device = type;
                block.Address = type.HexAddrType ? 
                    int.Parse(v, System.Globalization.NumberStyles.HexNumber)
                    : NumUtils.IntV(v);
                block.IsAutoOff = ar;
                block.IsAutoHandshake = hs;
                group.AddBitBlock(block);
            } catch (Exception e) {
                Assert.Fail("{0} add bit fail:{1}", name, e);
            }
        }
    }
}
