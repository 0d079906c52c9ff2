/*
 * Encodes an X8 word block for writing: non-numeric formats go out as ASCII, and numeric values as
 * one or two words using WordBlock's encoders.
 */
using System;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.X8.Model
{
    /// <summary>
    /// Words are little-endian on the wire, as WordBlock encodes and decodes them.
    /// </summary>
    [Serializable]
    public class X8WordBlock : WordBlock
    {
        public override byte[] Encode
        {
            get
            {
                Assert.IsTrue(Point > 0, "{0} Point Size Error", Point);
                if (!IsNumeric) return EncodeAscii();
                // Numeric blocks are limited to 1 or 2 points, so a numeric Point 3 fails here,
                // while an ASCII block only needs a positive Point.
                Assert.IsTrue(Point < 3, "{0} Point Size Error", Point);
                return Point == 1 ? Encode1Point() : Encode2Point();
            }
        }

        public override string ToString()
        {
            // A missing group shows as "UNK"; any other group is cast to X8Group to show its
            // DataTable.
            return string.Format("[W][{0}.{1:d2}] [{2:d2}] {3,-20} [{4}]",
                Group == null ? "UNK" : ((X8Group)Group).DataTable, Address, Point, Name, Value);
        }
    }
}
