using System.Collections.Generic;
using Zaldalor.WMF.Model;

namespace Zaldalor.WMF.Utils {
    /// <summary>
    /// Turns BinList a quarter turn. Both calls expect ColCount and RowCount to hold the turned
    /// map's sizes already, as NotchUtils arranges; RawBinList is never turned.
    /// </summary>
    public static class ProcAxisUtils {
        /// <summary>
        /// A quarter turn counter-clockwise: the last column becomes the first row.
        /// </summary>
        public static void Rotate6(MapData md) {
            int oldColCount = md.RowCount;
            List<Bin> turned = new List<Bin>(md.BinList.Count);
            for (int r = 0; r < md.RowCount; r++)
                for (int c = 0; c < md.ColCount; c++)
                    turned.Add(md.BinList[c * oldColCount + oldColCount - 1 - r]);
            md.BinList = turned;
        }
        /// <summary>
        /// Undoes one Rotate6: a quarter turn clockwise, into the sizes before the swap.
        /// </summary>
        public static void Restore6(MapData md) {
            List<Bin> restored = new List<Bin>(md.BinList.Count);
            for (int r = 0; r < md.ColCount; r++)
                for (int c = 0; c < md.RowCount; c++)
                    restored.Add(md.BinList[(md.RowCount - 1 - c) * md.ColCount + r]);
            md.BinList = restored;
        }
    }
}
