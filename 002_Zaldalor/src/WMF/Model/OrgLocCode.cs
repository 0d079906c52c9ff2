namespace Zaldalor.WMF.Model {
    /// <summary>
    /// Where the coordinate origin of a map lies (MapData.OrgLoc, 0~4): the centre die, or one of
    /// the four corners.
    /// </summary>
    public static class OrgLocCode {
        public const int Custom = 0;
        public const int RightTop = 1;
        public const int LeftTop = 2;
        public const int LeftBottom = 3;
        public const int RightBottom = 4;
    }
}
