using System;

namespace Zaldalor.WMF.Model {
    /// <summary>
    /// One die of a wafer map: its grade text, the pick flag, the raw position as parsed, the
    /// readable position after rotation, the origin-relative position and the zoom quadrant.
    /// </summary>
    [Serializable]
    public class Bin : Foco {
        public string Grade { get; set; }
        public bool IsPicked { get; set; }
        public int RawX { get; set; }
        public int RawY { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int OrgLocX { get; set; }
        public int OrgLocY { get; set; }
        public int ZoomPos { get; set; }
    }
}
