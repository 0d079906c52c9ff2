/*
 * Moves a map between its read and rotated layouts in quarter-turn steps counted by RotateCount.
 * Rotate swaps the row and column counts before each ProcAxisUtils.Rotate6 call. Restore reverses
 * that order, calling Restore6 before each swap.
 */
using System;
using Zaldalor.WMF.Model;

namespace Zaldalor.WMF.Utils {
    /// <summary>
    /// For rotate & save mapdata
    /// </summary>
    [Serializable]
    public static class NotchUtils {
        public static void Rotate(MapData md) {
            // Read once per call, so changing FNLOC or FFROT between Rotate and Restore makes them
            // take a different number of steps.
            int rotateCount = md.RotateCount;
            for (int i = 0; i < rotateCount; i++) {
                int c = md.ColCount;
                int r = md.RowCount;
                md.ColCount = r;
                md.RowCount = c;
                ProcAxisUtils.Rotate6(md);
            }
        }
        public static void Restore(MapData md) {
            int rotateCount = md.RotateCount;
            for (int i = 0; i < rotateCount; i++) {
                ProcAxisUtils.Restore6(md);
                int c = md.ColCount;
                int r = md.RowCount;
                md.ColCount = r;
                md.RowCount = c;
            }
        }
    }
}
