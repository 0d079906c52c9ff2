/*
 * Turns the INI map into two X8Group objects on device N, both tagged with the G/DataTable value.
 * Section B gives bit blocks from "host.offset" values, where a "/R" ending marks auto-off.
 * Section W gives word blocks from "address/point/format" values, and the raw text also goes to
 * WordWatchOption. The list always holds the bit group then the word group, even when a section
 * has no keys.
 */
using System;
using System.Collections.Generic;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.X8;
using Zaldalor.PLC.X8.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.Map.Ini
{
    public class X8IniLoader : IniFileLoader
    {
        public override IList<Group> ReadFile(string path)
        {
            this.MapFile = path;

            List<Group> gList = new List<Group>();

            // Falls back to an empty string when the key is missing.
            string dataTable = this.ini.GetString("G", "DataTable", String.Empty);

            #region X8Device N
            string[] bitNames = ini.GetKeyNames("B");
            X8Group bitGroup = new X8Group
            {
                Device = X8Device.N,
                IsBit = true,
                DataTable = dataTable
            };

            foreach (string bitName in bitNames)
            {
                string bitAddress = ini.GetString("B", bitName, String.Empty);
                // "120.3" gives host 120 and bit offset 3; a value with no '.' throws
                // IndexOutOfRangeException at the [1] index.
                int bitHost = NumUtils.IntV(bitAddress.Split('.')[0]);
                int bitOffset = NumUtils.IntV(bitAddress.Split('.')[1]);

                X8BitBlock b = new X8BitBlock
                 {
                     Name = bitName,
                     Address = bitHost,
                     BitIndex = bitOffset,
                 };

                b.Device = X8Device.N;

                // Case-sensitive suffix test on the raw value.
                b.IsAutoOff = bitAddress.EndsWith("/R");
                b.Group = bitGroup;

                bitGroup.AddBitBlock(b);
            }
            gList.Add(bitGroup);

            string[] wordNames = ini.GetKeyNames("W");
            X8Group wordGroup = new X8Group
            {
                Device = X8Device.N,
                IsBit = false,
                DataTable = dataTable
            };

            foreach (string wordName in wordNames)
            {
                string word = ini.GetString("W", wordName, String.Empty);
                // "100/2/X" gives address 100, point 2 and format "X"; fewer than three
                // slash-separated parts throws IndexOutOfRangeException.
                int wordHost = NumUtils.IntV(word.Split('/')[0]);
                int point = NumUtils.IntV(word.Split('/')[1]);
                string format = word.Split('/')[2];

                X8WordBlock w = new X8WordBlock
                {
                    Name = wordName,
                    Address = wordHost,
                    Point = point,
                    Format = format
                };

                w.Device = X8Device.N;

                w.Group = wordGroup;

                // Receives the whole raw value, so parts after the third slash are only seen here.
                WordWatchOption(w, word);

                wordGroup.AddWordBlock(w);
            }
            gList.Add(wordGroup);

            #endregion
            return gList;
        }
    }
}
