/*
 * Tests build a 3-by-4 wafer map from a grade string and check bin counts, pick state, zoom
 * positions, conversion to and from origin coordinates, notch rotation and the rejection of bad
 * input. Parse fills the bins row by row and then calls Analyze, which the coordinate lookups
 * depend on. The rotation test calls Analyze again after it rotates the map.
 */
using System.Linq;
using Xunit;
using Assert = Xunit.Assert;
using Zaldalor.Utils;
using Zaldalor.WMF.Model;
using Zaldalor.WMF.Utils;

namespace Zaldalor.Tests
{
    public class WaferMapTests
    {
        // 3 rows of 4 dies: "121." / "11.2" / ".121"
        static MapData Parse(int orgLoc)
        {
            var md = new MapData { RowCount = 3, ColCount = 4, OrgLoc = orgLoc };
            md.MakeBinList("121.11.2.121", 1);
            md.Analyze();
            return md;
        }

        static string Grades(MapData md)
        {
            return string.Concat(md.BinList.Select(b => b.Grade));
        }

        [Fact]
        public void Map_ParsedWithCountsPicksAndZoom()
        {
            var md = Parse(OrgLocCode.LeftTop);
            // Counts per grade over the 12 dies: '1' appears six times, and '2' and '.' three
            // times each.
            Assert.Equal(6, md.GetBinCount("1"));
            Assert.Equal(3, md.GetBinCount("2"));
            Assert.Equal(3, md.GetBinCount("."));
            // With LeftTop the readable and raw coordinates coincide, so die (4,2) is the fourth
            // character of row 2, '2'.
            Bin b = md.GetBinReadableXY(4, 2);
            Assert.Equal("2", b.Grade);
            Assert.Equal(new[] { 4, 2, 4, 2 }, new[] { b.RawX, b.RawY, b.X, b.Y });
            b.IsPicked = true;
            Assert.Equal(1, md.GetPickupCount("2"));
            md.ResetPickup();
            Assert.Equal(0, md.GetPickupCount("2"));
            // The expected zoom positions are 1 and 2 for the left and right dies of row 1, and 3
            // and 4 for the left die of row 2 and the right die of row 3, so row 2 of three
            // already falls with the lower pair.
            Assert.Equal(new[] { 1, 2, 3, 4 },
                new[] { md.GetBinReadableXY(1, 1), md.GetBinReadableXY(3, 1), md.GetBinReadableXY(1, 2), md.GetBinReadableXY(4, 3) }.Select(x => x.ZoomPos));
        }

        [Fact]
        public void OrgLoc_ConvertsBothWaysForEveryOrigin()
        {
            foreach (int code in new[] { OrgLocCode.Custom, OrgLocCode.RightTop, OrgLocCode.LeftTop, OrgLocCode.LeftBottom, OrgLocCode.RightBottom })
            {
                var md = Parse(code);
                // Every bin must be found again, as the same object, from its own origin
                // coordinates.
                foreach (Bin b in md.BinList)
                    Assert.Same(b, md.GetBinOrgLocXY(b.OrgLocX, b.OrgLocY));
            }
            Bin corner = Parse(OrgLocCode.LeftBottom).GetBinReadableXY(1, 1);
            Assert.Equal(new[] { -3, 0 }, new[] { corner.OrgLocX, corner.OrgLocY });
            corner = Parse(OrgLocCode.RightTop).GetBinReadableXY(1, 1);
            Assert.Equal(new[] { 0, 2 }, new[] { corner.OrgLocX, corner.OrgLocY });
            // Custom: the centre die (2,2) is (-1,1); no coordinate is 0.
            var custom = Parse(OrgLocCode.Custom);
            Assert.Equal("1", custom.GetBinOrgLocXY(-1, 1).Grade);
            Assert.Same(custom.GetBinReadableXY(2, 2), custom.GetBinOrgLocXY(-1, 1));
            // Moving one die right or down from the centre skips 0: x goes from -1 to 1 and y goes
            // from 1 to -1, so y falls as the row number grows.
            Assert.Same(custom.GetBinReadableXY(3, 3), custom.GetBinOrgLocXY(1, -1));
        }

        [Fact]
        public void Notch_RotatesAQuarterTurnAndRestores()
        {
            var md = Parse(OrgLocCode.LeftTop);
            md.FNLOC = 270;
            md.FFROT = 180;
            // A notch at 270 against a flat rotation of 180 calls for one quarter turn.
            Assert.Equal(1, md.RotateCount);
            NotchUtils.Rotate(md);
            Assert.Equal(new[] { 3, 4 }, new[] { md.ColCount, md.RowCount });
            // After the turn each new row is an old column read top to bottom, starting with the
            // rightmost: column 4 becomes '.21' and column 1 becomes '11.'.
            Assert.Equal(".21" + "1.2" + "211" + "11.", Grades(md));
            md.Analyze();
            Bin first = md.GetBinReadableXY(1, 1);
            // After Analyze runs again, the new top-left die still records its raw position (4,1),
            // and RawBinList keeps the original order.
            Assert.Equal(new[] { 4, 1 }, new[] { first.RawX, first.RawY });
            Assert.Equal("121.11.2.121", string.Concat(md.RawBinList.Select(b => b.Grade)));
            NotchUtils.Restore(md);
            Assert.Equal(new[] { 4, 3 }, new[] { md.ColCount, md.RowCount });
            Assert.Equal("121.11.2.121", Grades(md));
        }

        [Fact]
        public void BadMaps_AreRejected()
        {
            var md = new MapData { RowCount = 3, ColCount = 4 };
            // Six characters cannot fill 3 × 4 = 12 dies.
            Assert.Throws<AssertException>(() => md.MakeBinList("121.11", 1));
            md.MakeBinList("121.11.2.121", 1);
            md.FNLOC = 45;
            Assert.Throws<AssertException>(() => md.Analyze());
            // FNLOC is put back to 0 first, so the next failure comes from OrgLoc 5 alone.
            md.FNLOC = 0;
            md.OrgLoc = 5;
            Assert.Throws<AssertException>(() => md.Analyze());
        }
    }
}
