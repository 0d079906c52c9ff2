using System;
using Xunit;
using Assert = Xunit.Assert;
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
            Assert.Equal(new byte[] { 1, 2, 4, 3, 0xFF, 0xFF, 0xFF, 0xFF, 0xFE }, mb.ToBytes);
            // Append leaves the cursor at the end: a step back reads the last byte.
            mb.PosShift(-1);
            Assert.Equal(0xFE, mb.Read1Byte());
            mb.ResetSeek();
            Assert.Equal(0x0102, mb.ReadBeShort());
            Assert.Equal(0x0304, mb.ReadLeUshort());
            Assert.Equal(0xFF, mb.ReadByte());
            Assert.Equal(-2, mb.ReadBeInt());
            Assert.Throws<System.IO.EndOfStreamException>(() => mb.ReadBytes(1));
            mb.Append(new byte[] { 9, 8, 7 }, 1);
            mb.Fill(2, 0x20);
            mb.PosChange(9);
            Assert.Equal(new byte[] { 8, 7, 0x20, 0x20 }, mb.ReadBytesRest());
        }
    }
}
