/*
 * Unit tests pin the byte buffer, checksum, bit, number, date, hex and map helpers by feeding
 * small fixed inputs and comparing against exact expected outputs. Each test builds its own
 * objects, so the tests share no state. Only the date test touches a thread-wide setting, the
 * culture, and it puts that back afterwards.
 */
using System;
using Xunit;
using Assert = Xunit.Assert;
using System.Collections.Generic;
using System.Linq;
using Zaldalor.Collections;
using Zaldalor.IO;
using Zaldalor.Utils;

namespace Zaldalor.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void MemoryBuffer_ByteOrderAndCursor()
        {
            var mb = new MemoryBuffer();
            mb.AppendBeShort(0x0102);
            mb.AppendLeUshort(0x0304);
            mb.Append(0x1FF);                 // one byte: the low byte
            mb.AppendBeInt(-2);
            // The nine bytes come from each write in turn: 01 02 from the big-endian short, 04 03
            // from the little-endian ushort, FF from 0x1FF, then FF FF FF FE for -2 in big-endian
            // two's complement.
            Assert.Equal(new byte[] { 1, 2, 4, 3, 0xFF, 0xFF, 0xFF, 0xFF, 0xFE }, mb.ToBytes);
            // Append leaves the cursor at the end: a step back reads the last byte.
            mb.PosShift(-1);
            Assert.Equal(0xFE, mb.Read1Byte());
            // ResetSeek returns the cursor to 0, so the reads walk the same nine bytes in write
            // order, each read moving the cursor by its own width.
            mb.ResetSeek();
            Assert.Equal(0x0102, mb.ReadBeShort());
            Assert.Equal(0x0304, mb.ReadLeUshort());
            Assert.Equal(0xFF, mb.ReadByte());
            Assert.Equal(-2, mb.ReadBeInt());
            // After the four reads the cursor sits at 9, the end, so asking for even one more byte
            // throws.
            Assert.Throws<System.IO.EndOfStreamException>(() => mb.ReadBytes(1));
            // Writing starts from index 1 of the array, so only 8 and 7 land, at positions 9 and
            // 10.
            mb.Append(new byte[] { 9, 8, 7 }, 1);
            // An append writes at the cursor: a step back makes the next one overwrite.
            mb.AppendLeInt(0x030201);
            // AppendLeInt wrote 01 02 03 00 at positions 11 to 14. Stepping back one lets Fill put
            // two 0x20 bytes at 14 and 15, replacing the 00.
            mb.PosShift(-1);
            mb.Fill(2, 0x20);
            // PosChange sets an absolute position, so the rest read from 9 is the seven bytes
            // written after the first read pass.
            mb.PosChange(9);
            Assert.Equal(new byte[] { 8, 7, 1, 2, 3, 0x20, 0x20 }, mb.ReadBytesRest());
        }

        [Fact]
        public void Checksums_Crc16ModbusAndCrc8()
        {
            // The ANSI table with the 0xFFFF start value gives the Modbus CRC, whose standard
            // check value for the ASCII digits 1 to 9 is 0x4B37.
            var table = ChksumUtils.Crc16GenTable(CHKSUM_CRC.ANSI);
            byte[] check = System.Text.Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x4B37, ChksumUtils.Crc16IBM(table, 0xFFFF, check));
            // A Modbus RTU read request carries its CRC low byte first.
            Assert.Equal("01 03 00 00 00 0A C5 CD", MbCommUtils.ReadReqCrcRTU(1, 3, 0, 10).ToHex);
            // This eight-byte frame passes CrcCheck without error, while the same frame with its
            // last byte changed from CD to CE makes it throw AssertException.
            var frame = new MemoryBuffer(new byte[] { 1, 3, 0, 0, 0, 10, 0xC5, 0xCD });
            MbCommUtils.CrcCheck(frame);
            var bad = new MemoryBuffer(new byte[] { 1, 3, 0, 0, 0, 10, 0xC5, 0xCE });
            Assert.Throws<AssertException>(() => MbCommUtils.CrcCheck(bad));
            // Inputs past 65535 bytes end.
            ChksumUtils.Crc16IBM(table, 0xFFFF, new byte[70000]);
            // CRC-8 with poly 0x07 (ATM): check value 0xF4.
            Assert.Equal(0xF4, ChksumUtils.Crc8(ChksumUtils.Crc8GenTable(0x07), check));
        }

        [Fact]
        public void BitUtils_Conversions()
        {
            // The width either pads with leading zeros (5 becomes 00000101) or keeps only the low
            // bits (width 2 keeps the 01 of 101).
            Assert.Equal("00000101", BitUtils.ChgString(5, 8));
            Assert.Equal("01", BitUtils.ChgString(5, 2));
            Assert.Equal(5, BitUtils.ChgInt32("101"));
            // Bits come out least significant first: the low byte 0x02 gives 0, 1 and then six
            // zeros, and bit 8 is the 1 from the high byte 0x01.
            byte[] bits = BitUtils.ChgBytes((short)0x0102);
            Assert.Equal(16, bits.Length);
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 0, 0, 0, 1, 0 }, bits.Take(10).ToArray());
            Assert.Equal(0x0102, BitUtils.ChgInt32(BitUtils.ChgBitArray(0x0102)));
            Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0, 0, 1 }, BitUtils.Enlarge8(new byte[] { 0x81 }));
            var text = new byte[] { 0x41, 0, 0x09, 0xC8 };
            // Only the zero byte becomes a space (32); the tab and 0xC8 survive this pass.
            BitUtils.ReplaceNullToSpace(text);
            Assert.Equal(new byte[] { 0x41, 32, 0x09, 0xC8 }, text);
            // This pass also turns the tab and 0xC8 into spaces, so control bytes count as
            // non-ASCII here, while 'A' stays.
            BitUtils.ReplaceNonAsciiToSpace(text);
            Assert.Equal(new byte[] { 0x41, 32, 32, 32 }, text);
            // UTF-16 holds zero bytes inside its characters.
            Assert.Equal("AB", CharsetUtils.Change(System.Text.Encoding.Unicode.GetBytes("AB"), CharsetUtils.CODE_PAGE_UTF16));
        }

        /// <summary>
        /// The public No, the internal Name and an indexer give GetChgdProp a non-public property
        /// to find and an indexed one it must pass over.
        /// </summary>
        private class Tagged
        {
            public int No { get; set; }
            internal string Name { get; set; }
            public int this[int i] { get { return i; } }
        }

        [Fact]
        public void AssemblyUtils_GetChgdPropReadsNonPublicAndSkipsIndexers()
        {
            // Only Name differs between the two objects, so the result holds that single key,
            // mapped to the second object's value.
            var changed = AssemblyUtils.GetChgdProp(new Tagged { No = 1, Name = "a" }, new Tagged { No = 1, Name = "b" });
            Assert.Equal(new[] { "Name" }, changed.Keys.ToArray());
            Assert.Equal("b", changed["Name"]);
        }

        [Fact]
        public void NumUtils_Conversions()
        {
            // 5 / 2 = 2.5, which Ceiling rounds up to 3 and Floor rounds down to 2.
            Assert.Equal(3, NumUtils.Ceiling(5, 2));
            Assert.Equal(2, NumUtils.Floor(5, 2));
            Assert.True(NumUtils.IsOddNumber(5));
            // IntV trims surrounding spaces and yields 0 for text that is not a number, and
            // IntHexV accepts lower-case hex digits.
            Assert.Equal(12, NumUtils.IntV(" 12 "));
            Assert.Equal(0, NumUtils.IntV("x"));
            Assert.Equal(0x1F, NumUtils.IntHexV("1f"));
            Assert.True(NumUtils.RangeCheck("7", 1, 9));
            Assert.False(NumUtils.RangeCheck("10", 1, 9));
            // Median takes the middle of the sorted values. 3,1,2 gives 2; 4,1,3,2 sorts to
            // 1,2,3,4 and gives the mean of 2 and 3, which is 2.5; no values give 0.
            Assert.Equal(2, NumUtils.Median(3, 1, 2));
            Assert.Equal(2.5, NumUtils.Median(4, 1, 3, 2));
            Assert.Equal(0, NumUtils.Median());
            // Text that is no number is refused, not read as 0.
            Assert.Throws<AssertException>(() => NumUtils.RangeCheck("x", 0, 9));
            Assert.Throws<AssertException>(() => NumUtils.RangeCheck("x", 0.0, 9.0));
            // Min and Max leave the caller's array in its order.
            var ds = new double[] { 3, 1, 2 };
            Assert.Equal(1, NumUtils.Min(ds));
            Assert.Equal(3, NumUtils.Max(ds));
            Assert.Equal(new double[] { 3, 1, 2 }, ds);
            // Only the bounds are checked here: the result must lie in 5..6 inclusive.
            int r = NumUtils.Random(5, 6);
            Assert.InRange(r, 5, 6);
        }

        [Fact]
        public void DateUtils_WeekNumberByTheDatesOwnYear()
        {
            // The expected week numbers are set for the invariant culture, so the thread is
            // switched to it. The finally block restores the old culture even when an assert
            // fails, so later tests on this thread are not affected.
            var thread = System.Threading.Thread.CurrentThread;
            var culture = thread.CurrentCulture;
            thread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            try
            {
                // 28 Dec 2025 falls in week 53 of 2025, and 1 Jan 2027 falls in week 1 of 2027
                // rather than in a late week of 2026.
                Assert.Equal(53, DateUtils.WeekNumber(new DateTime(2025, 12, 28)));
                Assert.Equal(1, DateUtils.WeekNumber(new DateTime(2027, 1, 1)));
            }
            finally
            {
                thread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void HexaUtilsAndHashMap()
        {
            // ToFF writes two upper-case hex digits per byte with no separator, and FromFF reads
            // that form back.
            Assert.Equal("0A1BFF", HexaUtils.ToFF(new byte[] { 0x0A, 0x1B, 0xFF }));
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0xFF }, HexaUtils.FromFF("0A1BFF"));
            // Each byte is followed by a space, and a new line follows every second byte.
            Assert.Equal("01 02 " + Environment.NewLine + "03 ", HexaUtils.ToString(new byte[] { 1, 2, 3 }, 2));
            var map = new HashMap<string, int>();
            // A second Add with the same key replaces the value instead of throwing as
            // Dictionary.Add would, leaving the single pair a=2.
            map.Add("a", 1);
            map.Add("a", 2);
            Assert.Equal(new[] { new KeyValuePair<string, int>("a", 2) }, map.ToList());
        }
    }
}
