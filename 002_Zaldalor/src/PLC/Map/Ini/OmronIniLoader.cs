/*
 * Turns an INI map file into PLC groups: every section becomes one Group and every key in it one
 * bit or word block. Subclasses supply the concrete Group, block and Device types by overriding
 * the virtual factory methods. Section names take the form Device/B or W/GroupName with an
 * optional fourth gap part. Word values read Address/Point/Format, and bit values read
 * Address.HexBit with an optional /R or /H suffix; malformed entries are checked with Assert.
 */
using Zaldalor.PLC.Map.Ini;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Omron;
using Zaldalor.PLC.Omron.Model;
using Zaldalor.Utils;
using System;
using System.Collections.Generic;

namespace Zaldalor.PLC.Map.Ini
{
    public class OmronIniLoader : IniFileLoader
    {
        public virtual Device WhatDevice( string deviceName )
        {
            // The name is trimmed and upper-cased, so "cio" and " D " map like "CIO" and "D";
            // unmatched names go to Assert.Fail, with null returned after it.
            switch (deviceName.Trim().ToUpper()) {
                case "A": return OmDevice.A;
                case "C": return OmDevice.C;
                case "CIO": return OmDevice.CIO;
                case "D": return OmDevice.D; //DM
                case "DR": return OmDevice.DR;
                case "H": return OmDevice.H; //HR
                case "IR": return OmDevice.IR;
                case "T": return OmDevice.T;
                case "TK": return OmDevice.TK;
                case "W": return OmDevice.W; //WR
                case "E0": return OmDevice.E0;
                case "E1": return OmDevice.E1;
                case "E2": return OmDevice.E2;
                case "E3": return OmDevice.E3;
                case "E4": return OmDevice.E4;
                default: Assert.Fail( "Unknown Device {0}", deviceName ); return null;
            }
        }

        public override IList<Group> ReadFile( string path )
        {
            this.MapFile = path;
            var groups = new List<Group> ();
            var grpNames = ini.GetSectionNames ();
            foreach (var grpName in grpNames) {
                var parts = grpName.Split( new char[] { '/' } );
                Assert.IsTrue( parts.Length >= 3, "Invalid Device --> [Device/B or W/GroupName] ({0})", grpName );
                var deviceName = parts [0].Trim ();
                // Only an exact "B" marks a bit group; "b", "W" or anything else gives a word
                // group.
                var isBit = parts [1].Trim ().Equals( "B" );
                var name = parts [2].Trim ();
                var grp = NewGroup ();
                grp.Name = name;
                grp.Device = WhatDevice( deviceName );
                grp.IsBit = isBit;
                // Only exactly four parts set SplitGapPointSize; three parts or five or more leave
                // it unset. "D/W/G1/10" sets it from 10.
                if (parts.Length.Equals( 4 )) { //옵션이 존재하면
                    grp.SplitGapPointSize = parts [3].Trim ().IntV ();
                }

                var keys = ini.GetKeyNames( grpName );

                foreach (var key in keys) {
                    var val = ini.GetString( grpName, key, string.Empty );
                    // Each key needs a non-empty value; the group's isBit flag decides whether the
                    // value is parsed as a bit entry or a word entry.
                    Assert.IsTrue( val.Length > 0, "Invalid Map Definition" );
                    if (isBit) {
                        AddBitBlock( grp, key, val );
                    }
                    else {
                        AddWordBlock( grp, key, val );
                    }
                }

                // The group is registered under the third part of the section name, after all its
                // blocks are added.
                AddGroupName( name, grp );
                groups.Add( grp );
            }

            return groups;
        }

        internal virtual Group NewGroup()
        {
            return new OmGroup ();
        }

        protected virtual BitBlock NewBitBlock()
        {
            return new OmBitBlock ();
        }

        protected virtual WordBlock NewWordBlock()
        {
            return new OmWordBlock ();
        }

        private void AddWordBlock( Group grp, string name, string v )
        {
            // DM1000/4/-17791
            // 최종 값 -17791 는 UInt16 값을 int로 강제로 cast한것이니, 시스템에서 알아서 해석해 주어야 한다.
            var addr = v.Split( new char[] { '/' } ) [0].Trim ();

            // Indexing [1] and [2] needs at least two slashes in the value, or it throws
            // IndexOutOfRangeException.
            var point = v.Split( new char[] { '/' } ) [1].Trim ();
            var format = v.Split( new char[] { '/' } ) [2].Trim ();

            Assert.IsTrue (v.Length > 0, "Invalid Map" );
            var wb = NewWordBlock ();
            wb.Name = name;
            wb.Address = addr.IntV ();
            wb.Device = grp.Device;
            wb.Point = point.IntV ();
            wb.Format = format;
            // DecideFormat and the two option methods run after Format is set, and the option
            // methods see the whole original value string.
            this.DecideFormat( wb );
            this.WordWatchOption( wb, v );
            this.WordWriteOnlyOption( wb, v );
            grp.AddWordBlock( wb );
        }

        private void AddBitBlock( Group grp, string name, string v )
        {
            v = v.Trim ();
            // Suffixes match in any case and are checked before a trailing '/' is dropped. So
            // "100.F/" gives "100.F" with neither flag, while "100.f/r" sets IsAutoOff and becomes
            // "100.f".
            var isAO = v.ToUpper ().EndsWith( "/R" );
            var isHS = v.ToUpper ().EndsWith( "/H" );
            if (v.EndsWith( "/" )) {
                v = v.Substring( 0, v.Length - 1 );
            }
            if (isAO || isHS) {
                v = v.Substring( 0, v.Length - 2 );
            }
            // 주소를 bit index 로 분리A
            var addrBitIndex = v.Split( new char[] { '.' } );
            // Exactly one '.' must remain: "100.F" splits into address "100" and bit "F".
            Assert.IsTrue( addrBitIndex.Length.Equals( 2 ), "Bit map example, name_xxx=100.F" );

            var addr = addrBitIndex [0];
            var bitIndex = addrBitIndex [1];
            Assert.IsTrue (v.Length > 0, "Invalid Map" );
            var bb = NewBitBlock ();
            bb.Name = name;
            bb.Address = addr.IntV ();
            // The bit index is hex: "F" gives 15, "10" gives 16.
            bb.BitIndex = Int32.Parse( bitIndex, System.Globalization.NumberStyles.HexNumber );
            bb.Device = grp.Device;
            bb.IsAutoOff = isAO;
            bb.IsAutoHandshake = isHS;
            grp.AddBitBlock( bb );
        }
    }
}
