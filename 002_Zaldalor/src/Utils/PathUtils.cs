/*
 * Reads folder paths from the environment. TempPath adds a trailing separator when it is missing,
 * so a file name can be joined by plain concatenation.
 */
using System;
using System.IO;

namespace Zaldalor.Utils
{
    public static class PathUtils
    {
        public static string Windows
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); }
        }

        /// <summary>The temporary folder, ending with a separator.</summary>
        public static string TempPath
        {
            get
            {
                string p = Path.GetTempPath();
                return p.EndsWith(Path.DirectorySeparatorChar.ToString()) ? p : p + Path.DirectorySeparatorChar;
            }
        }
    }
}
