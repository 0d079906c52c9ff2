/*
 * Base for loaders that read a PLC map from an INI file through a Win32 INI reader. Setting
 * MapFile trims the path, checks that the file exists and points the reader at it, so it has to
 * happen before any section is read. Helpers check a word block's format and point size and set
 * its watch and write-only flags from its slash-separated definition. Groups are kept by name, so
 * each name can be registered once and looked up later.
 */
using System;
using Zaldalor.Collections;
using System.IO;
using Zaldalor.Logging;
using Zaldalor.Utils;
using Zaldalor.Utils.Win32;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Map;

namespace Zaldalor.PLC.Map.Ini {
    public abstract class IniFileLoader : MapFileLoader {
        /// <summary>
        /// Group name to group; filled by AddGroupName and read by GetGroup.
        /// </summary>
        private HashMap<string, Group> grpMap = new HashMap<string, Group>();
        protected Win32IniUtils ini = new Win32IniUtils();
        protected string MapFile {
            get { return ini.FileName; }
            set {
                string path = value.Trim();
                Assert.IsTrue(File.Exists(path),
                "Not found ini map file '{0}'", path);
                ini.FileName = path;
            }
        }
        protected void WordWatchOption(WordBlock block, string v) {
            if (v.Split('/').Length < 4) return;
            block.IsWatch = v.Split('/')[3].Trim().Equals("*");
        }
        protected void WordWriteOnlyOption(WordBlock block, string v) {
            if (v.Split('/').Length < 4) return;
            // Both flags read the same fourth field, so "*" sets watch and clears write-only, "-"
            // does the reverse, and any other text clears both.
            block.IsWriteOnly = v.Split('/')[3].Trim().Equals("-");
        }
        protected void DecideFormat(WordBlock block) {
            Assert.NotNull(block.Device, "Device Not Set");
            string fmt = block.Format;
            Assert.IsTrue(
                fmt.Equals("A")
                || fmt.Equals("SI")
                || fmt.Equals("N")
                || fmt.Equals("F"),
                "Formats A,N,F,SI Only '{0}'", fmt);
            // Any format needs at least one point; numeric formats are further limited to 1 or 2.
            Assert.IsTrue(block.Point > 0,
                "{0} invalid point size", block);
            if (block.IsNumeric) { //if one word, A8=2, if 2 word, A8=4
                Assert.IsTrue(block.Point <= 2,
                    "Numeric type point 1 or 2:{0}", block);
            }
        }
        public override Group GetGroup(string name) {
            Assert.IsTrue(grpMap.ContainsKey(name),
                "Not exist group:{0}", name);
            return grpMap[name];
        }
        protected override void AddGroupName(string name, Group group) {
            // A repeated group name fails here, before the map is changed.
            Assert.IsFalse(grpMap.ContainsKey(name),
                "Already Exist Group:{0}", name);
            grpMap.Add(name, group);
        }
    }
}
