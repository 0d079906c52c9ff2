/*
 * Converts map column and row numbers between origin-relative values and readable ones, following
 * the origin chosen in md.OrgLoc. ReadableX and ReadableY go from origin form to readable form,
 * and OrgLocX and OrgLocY go back. They use ColCount, RowCount or, for Custom, the center
 * position. Origin values without a case return the number unchanged.
 */
using System;
using Zaldalor.Utils;
using Zaldalor.WMF.Model;

namespace Zaldalor.WMF.Utils
{
    [Serializable]
    public static class OrgLocUtils
    {

        /// <summary>
        /// Bottom origins add ColCount, so with 10 columns -3 reads as 7; top origins add one, so 0
        /// becomes 1.
        /// </summary>
        public static int ReadableX(int orgLocX, MapData md)
        {
            switch (md.OrgLoc)
            {
                default:
                    return orgLocX;
                case OrgLocCode.LeftBottom:
                    return md.ColCount + orgLocX;
                case OrgLocCode.LeftTop:
                    return orgLocX + 1;
                case OrgLocCode.RightTop:
                    return orgLocX + 1;
                case OrgLocCode.RightBottom:
                    return md.ColCount + orgLocX;
                case OrgLocCode.Custom:
                    // Negative values get one added: with center 50, -2 reads as 49 and 3 reads as
                    // 53.
                    int n = md.CenterPosX + orgLocX;
                    if (orgLocX < 0)
                    {
                        n = n + 1;
                    }

                    return n;

            }
        }
        public static int ReadableY(int orgLocY, MapData md)
        {
            switch (md.OrgLoc)
            {
                default:
                    return orgLocY;
                case OrgLocCode.LeftBottom:
                    // Left origins take the absolute value plus one, so -4 reads as 5. Right
                    // origins count down from RowCount, so 5 with 20 rows reads as 15.
                    return Math.Abs(orgLocY) + 1;
                case OrgLocCode.LeftTop:
                    return Math.Abs(orgLocY) + 1;
                case OrgLocCode.RightTop:
                    return md.RowCount - orgLocY;
                case OrgLocCode.RightBottom:
                    return md.RowCount - orgLocY;
                case OrgLocCode.Custom:
                    // With center 50, 2 reads as 49 (48 plus one for positive values) and -3 reads
                    // as 53.
                    int n = md.CenterPosY - orgLocY;
                    if (orgLocY > 0)
                    {
                        n = n + 1;
                    }

                    return n;

            }
        }




        public static int OrgLocX(int readableX, MapData md)
        {
            switch (md.OrgLoc)
            {
                default:
                    return readableX;
                case OrgLocCode.LeftBottom:
                    return -(md.ColCount - readableX);
                case OrgLocCode.LeftTop:
                    return readableX - 1;
                case OrgLocCode.RightTop:
                    return readableX - 1;
                case OrgLocCode.RightBottom:
                    return -(md.ColCount - readableX);
                case OrgLocCode.Custom:
                    int n = -(md.CenterPosX - readableX);
                    // Readable values up to the center lose one more, so with center 50, 49 gives
                    // -2 and 53 gives 3, matching ReadableX.
                    if (readableX <= md.CenterPosX)
                    {
                        n--;
                    }

                    return n;
            }
        }
        public static int OrgLocY(int readableY, MapData md)
        {
            switch (md.OrgLoc)
            {
                default:
                    return readableY;
                case OrgLocCode.LeftBottom:
                    return -readableY + 1;
                case OrgLocCode.LeftTop:
                    return -readableY + 1;
                case OrgLocCode.RightTop:
                    return md.RowCount - readableY;
                case OrgLocCode.RightBottom:
                    return md.RowCount - readableY;
                case OrgLocCode.Custom:
                    int n = md.CenterPosY - readableY;
                    // Readable values up to the center gain one: with center 50, 49 gives 2 and 53
                    // gives -3.
                    if (readableY <= md.CenterPosY)
                    {
                        n++;
                    }

                    return n;
            }
        }
    }
}
