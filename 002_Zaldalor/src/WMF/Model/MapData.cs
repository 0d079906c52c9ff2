/*
 * Holds one wafer map as a list of bins cut from a fixed-width grade string, with counts, rotation
 * settings and position helpers. MakeBinList cuts the string into bins in row-major order and
 * gives each its raw column and row. Analyze then recomputes each bin's position, origin-location
 * coordinates and map quarter from the current list and counts. BinList and RawBinList start with
 * the same bin objects, so flags set through one show in the other. NotchUtils swaps the row and
 * column counts when rotating.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Zaldalor.Utils;
using Zaldalor.WMF.Model;
using Zaldalor.WMF.Utils;

namespace Zaldalor.WMF.Model {
    /// <summary>
    /// Add x,y as necessary
    /// </summary>
    [Serializable]
    public class MapData : Foco {
        string nullBin = " ";
        string bCEQU = "1";
        public MapData() {
            Clear();
        }
        /// <summary>
        /// Starts an empty map with new lists; OrgLoc, NullBin and BCEQU are not reset.
        /// </summary>
        public virtual void Clear() {
            WaferID = "-";
            ColCount = 0;
            RowCount = 0;
            FFROT = 0;
            FNLOC = 0;
            ProcAxis = 0;//mm_SEC-PP pro_dat.cpp
            BinList = new List<Bin>(8192);
            RawBinList = new List<Bin>(8192);
            SelectedBin = new Bin();
            TargetBin = new Bin();
        }
        public Bin TargetBin { get; set; }
        public List<Bin> BinList { get; set; }  /////would be rotated
        public List<Bin> RawBinList { get; set; }  /////would not be rotated
        public Bin SelectedBin { get; set; }
        public string WaferID { get; set; }
        public int FFROT { get; set; }
        public int FNLOC { get; set; }
        public int RotateCount {
            get {
                // Combined angle in quarter turns, e.g. FNLOC 270 + FFROT 180 = 450, less 360 =
                // 90, gives 1; only one 360 is taken off, so sums up to 630 give 0 to 3.
                int degree = FNLOC + FFROT;
                if (degree >= 360) degree -= 360;
                return degree / 90;
            }
        }
        internal string MakeBinListAscii() {
            // Sized from the first bin's grade, so an empty BinList throws
            // ArgumentOutOfRangeException here.
            int estimated = BinList.Count * BinList[0].Grade.Length;
            StringBuilder sb = new StringBuilder(estimated);
            foreach (Bin bin in BinList) {
                sb.Append(bin.Grade);
            }
            return sb.ToString();
        }
        public int GetPickupCount(string grade) {
            int i = 0;
            // Counts over RawBinList with an ordinal, case-sensitive grade match.
            foreach (Bin bin in this.RawBinList) {
                if (bin.IsPicked && bin.Grade.Equals(grade))
                    i++;
            }
            return i;
        }
        public void ResetPickup() {
            // Goes through BinList; while it holds the same bins as RawBinList, this also brings
            // GetPickupCount to zero.
            foreach (Bin bin in BinList)
                bin.IsPicked = false;
        }
        /// <summary>
        /// case sensitive
        /// </summary>
        public int GetBinCount(string grade) {
            int i = 0;
            foreach (Bin bin in this.RawBinList)
                if (bin.Grade.Equals(grade)) i++;
            return i;
        }
        public void MakeBinList(string binAscii, int eachBinLength) {
            // E.g. 3 rows by 4 columns with 2-character grades needs exactly 24 characters.
            Assert.AreEqual(binAscii.Length,
                RowCount * ColCount * eachBinLength,
                "Must equal BinAsciiLength[{0}] = Row[{1}] * Col[{2}] * BinLength[{3}]",
                binAscii.Length, RowCount, ColCount, eachBinLength);
            RawBinList.Clear();
            BinList.Clear();
            for (int i = 0; i < binAscii.Length; i += eachBinLength) {
                string ascii = binAscii.Substring(i, eachBinLength);
                Bin bin = new Bin();
                bin.Grade = ascii;
                BinList.Add(bin);
            }
            for (int i = 0; i < BinList.Count; i++) {
                Bin bin = BinList[i];
                // Row-major and 1-based: with 4 columns, index 5 gets RawX 2 and RawY 2.
                bin.RawX = i % ColCount + 1;
                bin.RawY = i / ColCount + 1;
            }
            // Same Bin objects in the original order, so reordering BinList leaves this list as it
            // was, but field changes show in both.
            RawBinList.AddRange(BinList);
        }
        public void Analyze() {
            Assert.IsTrue(NumUtils.RangeCheck(OrgLoc, 0, 4), "OrgLoc 0~4");
            Assert.IsTrue(NumUtils.RangeCheck(ProcAxis, 0, 7), "ProcAxis 0~7");
            // Only multiples of 90 are required, so negative angles also pass.
            int rotate = FNLOC % 90;
            Assert.IsTrue(rotate.Equals(0),
                "FNLOC 0,90,180,270 Support Only");
            Assert.IsTrue(FFROT % 90 == 0,
                "FFROT 0,90,180,270 Support Only");
            for (int i = 0, j = BinList.Count; i < j; i++) {
                Bin bin = BinList[i];
                // Taken from the bin's place in BinList and the current ColCount, unlike RawX and
                // RawY, which MakeBinList set once.
                bin.X = i % ColCount + 1;
                bin.Y = i / ColCount + 1;
                // X and Y are set first because the origin-location helpers read them.
                bin.OrgLocX = OrgLocUtils.OrgLocX(bin.X, this);
                bin.OrgLocY = OrgLocUtils.OrgLocY(bin.Y, this);
                ZoomPosition(bin);
            }
        }
        /// <summary>
        /// Zoom1 : 1 | 3
        /// Zoom2 : 2 | 4
        /// </summary>
        void ZoomPosition(Bin bin) {
            // Integer halves: with 5 columns, X 1 to 2 is the left half and 3 to 5 the right, so
            // the middle column goes right.
            if (bin.X > ColCount / 2) {
                if (bin.Y > RowCount / 2) {
                    bin.ZoomPos = 4;
                } else {
                    bin.ZoomPos = 2;
                }
            } else {
                if (bin.Y > RowCount / 2) {
                    bin.ZoomPos = 3;
                } else {
                    bin.ZoomPos = 1;
                }
            }
        }
        public Bin GetBinReadableXY(int readX, int readY) {
            // 1-based coordinates to a row-major index, e.g. (2,3) with 4 columns gives 1 + 8 = 9;
            // an X beyond ColCount wraps into the next row.
            int i = readX - 1 + (readY - 1) * ColCount;
            return BinList[i];
        }
        public Bin GetBinOrgLocXY(int x, int y) {
            int readableX = OrgLocUtils.ReadableX(x, this);
            int readableY = OrgLocUtils.ReadableY(y, this);
            return GetBinReadableXY(readableX, readableY);
        }
        /// <summary>
        /// Def=' '
        /// </summary>
        public string NullBin {
            get {
                return nullBin;
            }
            set {
                // Null or empty input is ignored and the old value kept; BCEQU follows the same
                // rule.
                if (value == null) return;
                if (value.Length < 1) return;
                this.nullBin = value;
            }
        }
        /// <summary>
        /// Def='1'
        /// </summary>
        public string BCEQU {
            get {
                return bCEQU;
            }
            set {
                if (value == null) return;
                if (value.Length < 1) return;
                this.bCEQU = value;
            }
        }
        public int OrgLoc { get; set; }
        public int ProcAxis { get; set; }
        public int RowCount { get; set; }
        public int ColCount { get; set; }
        /// <summary>
        /// Middle column, 1-based, rounding up: 5 columns give 3 and 4 give 2.
        /// </summary>
        public int CenterPosX { get { return (this.ColCount + 1) / 2; } }
        public int CenterPosY { get { return (this.RowCount + 1) / 2; } }
    }
}
