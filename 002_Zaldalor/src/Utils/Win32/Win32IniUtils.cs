/*
 * Parses the file named by FileName into a map from each section to its key/value map, with names
 * matched without regard to case. The map is rebuilt from disk on every query. Section lists, key
 * lists and single values are answered from it. A missing file gives an empty map, so queries
 * return empty arrays or the default value.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zaldalor.Utils.Win32
{
    /// <summary>
    /// Reads an INI file as GetPrivateProfileString does: [section] and key=value lines, names
    /// matched without regard to case, values trimmed, ';' lines are comments. The file is read
    /// anew on each call.
    /// </summary>
    public class Win32IniUtils
    {
        public string FileName { get; set; }

        public string[] GetSectionNames()
        {
            return new List<string>(Read().Keys).ToArray();
        }

        public string[] GetKeyNames(string section)
        {
            Dictionary<string, string> keys;
            if (!Read().TryGetValue(section, out keys)) return new string[0];
            return new List<string>(keys.Keys).ToArray();
        }

        public string GetString(string section, string key, string defaultValue)
        {
            Dictionary<string, string> keys;
            string v;
            if (Read().TryGetValue(section, out keys) && keys.TryGetValue(key, out v)) return v;
            return defaultValue;
        }

        private Dictionary<string, Dictionary<string, string>> Read()
        {
            var map = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // File.Exists is also false for a null or empty FileName, so an unset name reads like
            // an empty file.
            if (!File.Exists(FileName)) return map;
            Dictionary<string, string> keys = null;
            foreach (string raw in File.ReadAllLines(FileName))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    // A repeated section header reuses the earlier section, so the keys of both
                    // headers merge into one.
                    if (!map.TryGetValue(name, out keys))
                    {
                        keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        map.Add(name, keys);
                    }
                    continue;
                }
                int eq = line.IndexOf('=');
                // Lines before the first section, lines without '=' and lines starting with '='
                // are skipped.
                if (keys == null || eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                // On a duplicate key the first value wins: "a=1" followed by "A=2" leaves a as 1.
                if (!keys.ContainsKey(key)) keys.Add(key, line.Substring(eq + 1).Trim());
            }
            return map;
        }
    }
}
