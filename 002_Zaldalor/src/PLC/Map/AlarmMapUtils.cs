/*
 * Builds PLC alarm groups that turn numeric alarm ids into named bit blocks. For the Mew, Ls and
 * Om variants, MakeGroup creates the group and block types by reflection. It splits each id into a
 * word address (id / 100) and a bit index (the last two decimal digits). For id 6105 that gives
 * address 61, bit 5, and the name "ALARM_06105". MakeMizGroup instead uses the id itself as the
 * address, sets no bit index, and leaves IsBit unchanged.
 */
using System;
using System.Collections.Generic;

using Zaldalor.PLC.Aromat.Model;
using Zaldalor.PLC.LSIS.Model;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Mitsubishi.Model;
using Zaldalor.PLC.Omron.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.Map
{
    [Serializable]
    public class AlarmMapUtils
    {
        /// <summary>
        /// Every group built here shares this name.
        /// </summary>
        public static string GROUP_NAME = "ALARM";
        public static string BIT_NAME_PREFIX = "ALARM_";

        private static Group MakeGroup(IList<int> alarmIDList, Device device, 
            Type tgrp, Type tbit)
        {
            // tgrp must derive from Group and tbit from BitBlock; otherwise `as` yields null and
            // the next assignment throws.
            var group = Activator.CreateInstance(tgrp) as Group;
            group.Device = device;
            group.Name = GROUP_NAME;
            group.IsBit = true;

            BitBlock bb; 
            string str, last2; 
            int addr, bitindex; 
            foreach (int id in alarmIDList)
            {
                bb = Activator.CreateInstance(tbit) as BitBlock;
                bb.Name = BIT_NAME_PREFIX + id.ToString("d5");

                str = id.ToString("d");
                // Substring needs at least two digits, so ids from 0 to 9 throw here.
                last2 = str.Substring(str.Length - 2); // 06100 => 00 
                addr = id / 100;    // 061
                // The bit index equals id % 100, so it can run from 0 to 99.
                bitindex = NumUtils.IntV(last2);  // 00
                bb.Address = addr;
                bb.BitIndex = bitindex;

                group.AddBitBlock(bb);
            } // foreach 
            return group;
        }
    
        public static Group MakeMewGroup(IList<int> alarmIDList, Device device)
        {
            return MakeGroup(alarmIDList, device, typeof(MewGroup), typeof(MewBitBlock)); 
        }

        public static Group MakeLsGroup(IList<int> alarmIDList, Device device)
        {
            return MakeGroup(alarmIDList, device, typeof(LsGroup), typeof(LsBitBlock));
        }

        public static Group MakeOmGroup(IList<int> alarmIDList, Device device)
        {
            return MakeGroup(alarmIDList, device, typeof(OmGroup), typeof(OmBitBlock));
        }

        public static Group MakeMizGroup(IList<int> alarmIDList, Device device)
        {
            var group = new MizGroup();
            group.Device = device; 
            group.Name = GROUP_NAME;

            BitBlock bb; 
            foreach (int id in alarmIDList)
            {
                bb = new MizBitBlock();
                bb.Name = BIT_NAME_PREFIX + id.ToString("d5");
                // The whole id becomes the address, with no split into word and bit.
                bb.Address = id;
                group.AddBitBlock(bb);
            } // foreach 
            return group;
        }
    }
}
