/*
 * Drives each reader class against a stub from ReaderStubs. Each stub is started first, and serial
 * stubs are then linked under a COM name; the reader opens that name or the stub's TCP port.
 * Assertions check the decoded values and, through IffObject.Req, the exact frames sent, with
 * their byte sums traced. The Code128 test reaches an internal type by reflection. Error paths
 * cover NAK codes, error text, refused modes and a reader that has gone away.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using ReaderStubs;
using Xunit;
using Zaldalor.Barcode.Read;
using Zaldalor.IFF;
using Zaldalor.IFF.CEYON;
using Zaldalor.RFID.Ceyon;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    /// <summary>
    /// Barcode and RF readers against their stand-ins (stubs/Readers). Serial readers open "COMn",
    /// a link in the working folder to a socat pty (test.sh runs the tests under stubs/serial's shim).
    /// </summary>
    public class ReaderTests
    {
        /// <summary>
        /// Starts the stub and hands it back, so construction, start and use fit in one using
        /// statement.
        /// </summary>
        static T Started<T>(T stub) where T : ReaderStub
        {
            stub.Start();
            return stub;
        }

        /// <summary>
        /// Serial readers open "COMn" by name, so the stub's pty is linked under that name before
        /// the reader is built; each test uses its own number.
        /// </summary>
        static T OnPty<T>(T stub, int comNo) where T : ReaderStub
        {
            Started(stub).LinkPty("COM" + comNo);
            return stub;
        }

        static string Ascii(IffObject iff) { return Encoding.ASCII.GetString(iff.Req.ToBytes); }

        [Fact]
        public void Keyence_ReadsLabel_AndErrorAnswerGivesEmpty()
        {
            using (var stub = OnPty(new KeyenceStub { Code = "KY-0042" }, 91))
            {
                var reader = new KeyenceReader { PortName = "COM91", RetryCount = 2 };
                reader.Open();
                try
                {
                    Assert.Equal("KY-0042", reader.Read());
                    // A null code makes the stub answer with an error, which Read turns into an
                    // empty string rather than an exception.
                    stub.Code = null;
                    Assert.Equal(string.Empty, reader.Read());
                }
                finally { reader.Close(); }
            }
        }

        [Fact]
        public void Toray_ReadsLabel_AndNakGivesEmpty()
        {
            using (var stub = OnPty(new TorayStub { Code = "WF123456" }, 92))
            {
                var reader = new TorayReader { PortName = "COM92", RetryCount = 2 };
                reader.Open();
                try
                {
                    Assert.Equal("WF123456", reader.Read());
                    // An empty code makes the stub answer NAK, and Read again returns an empty
                    // string.
                    stub.Code = "";
                    Assert.Equal(string.Empty, reader.Read());
                }
                finally { reader.Close(); }
            }
        }

        static int[] Code128(string text)
        {
            // Code128Content is looked up by its full name and its Codes property is read by
            // reflection, so the test depends on both staying as they are.
            var t = typeof(KeyenceReader).Assembly.GetType("Zaldalor.Barcode.Print.Code128.Code128Content");
            object content = Activator.CreateInstance(t, text);
            return (int[])t.GetProperty("Codes").GetValue(content);
        }

        [Fact]
        public void Code128_ValuesInEachSet_ShiftSwitchAndChecksum()
        {
            // Set B: start 104, 'A'=33, 'B'=34, check (104 + 33 + 2*34) % 103 = 102, stop 106.
            Assert.Equal(new[] { 104, 33, 34, 102, 106 }, Code128("AB"));
            // Set A for control characters: 0x01 = 65, 0x02 = 66, check (103 + 65 + 132) % 103 = 94.
            Assert.Equal(new[] { 103, 65, 66, 94, 106 }, Code128("\u0001\u0002"));
            // One A character between B ones is shifted (98); two are switched to (101).
            Assert.Equal(new[] { 104, 65, 98, 65, 66, 0, 106 }, Code128("a\u0001b"));
            // The same with a switch: 104 + 65 + 101·2 + 65·3 + 66·4 = 830, and 830 − 824 = 6.
            Assert.Equal(new[] { 104, 65, 101, 65, 66, 6, 106 }, Code128("a\u0001\u0002"));
            // A start wins on a majority of A-only characters; a tie or none goes to B.
            Assert.Equal(103, Code128("\u0001A")[0]);
            // Empty text still gets start, check and stop; the check is just the start value, 104
            // % 103 = 1.
            Assert.Equal(new[] { 104, 104 % 103, 106 }, Code128(""));
        }

        [Fact]
        public void CeyonTcp_Binary_WriteThenReadOnOneSocket()
        {
            using (var stub = Started(new CeyonRfStub()))
            {
                var rf = new BinTcpReader { IpAddr = "127.0.0.1", PortNo = stub.Port };
                var w = new IffObject { Addr = 8, Size = 8, WriteV = "LOT-0001" };
                var r = new IffObject { Addr = 8, Size = 8 };
                // WR sends the write and then the read over one connection; each IffObject gets
                // its own result and error fields.
                rf.WR(w, r);
                Assert.True(w.NoError, w.ErrText);
                Assert.True(r.NoError, r.ErrText);
                Assert.Equal("LOT-0001", r.ReadV);
                Assert.Equal("LOT-0001", Encoding.ASCII.GetString(stub.Tag(0x80), 8, 8));
                // Write goes to channel 0x80 + 0x10; read: 05 01 80 08 08 and the byte sum 0x96.
                Assert.Equal(0x90, w.Req.ToBytes[2]);
                Assert.Equal(new byte[] { 5, 1, 0x80, 8, 8, 0x96 }, r.Req.ToBytes);
            }
        }

        [Fact]
        public void CeyonTcp_Ascii_ModeSwitch_HexFrames()
        {
            using (var stub = Started(new CeyonRfStub()))
            {
                var bin = new BinTcpReader { IpAddr = "127.0.0.1", PortNo = stub.Port };
                var asc = new AscTcpReader { IpAddr = "127.0.0.1", PortNo = stub.Port };
                // The binary reader sends the mode switch, and the stub's Ascii flag may change
                // after the call returns, so the test spins for up to 3 seconds instead of
                // checking at once.
                bin.ChgAsciiMode();
                Assert.True(SpinWait.SpinUntil(() => stub.Ascii, 3000));

                Assert.True(asc.Write(0, 4, "Az09"));
                Assert.Equal("Az09", Encoding.ASCII.GetString(stub.Tag(0x80), 0, 4));
                var r = new IffObject { Addr = 0, Size = 4 };
                asc.Read(r);
                Assert.Equal("Az09", r.ReadV);
                // ENQ, then "01" "80" "00" "04" and the hex of the byte sum 5+0x30+0x31+0x38+0x30+0x30+0x30+0x30+0x34 = 0x192.
                Assert.Equal("\x05" + "0180000492", Ascii(r));

                asc.ChgBinaryMode();
                Assert.True(SpinWait.SpinUntil(() => !stub.Ascii, 3000));
                Assert.Equal("Az09", bin.Read(0, 4));
                // The mode frame ends in its byte sum, which counts the reader id.
                new BinTcpReader { IpAddr = "127.0.0.1", PortNo = stub.Port, ReaderID = 2 }.ChgAsciiMode();
                Assert.True(SpinWait.SpinUntil(() => stub.Ascii, 3000));
            }
        }

        [Fact]
        public void Ceyon_NakCodes_AndErrorText()
        {
            using (var stub = Started(new CeyonRfStub()))
            {
                var bin = new BinTcpReader { IpAddr = "127.0.0.1", PortNo = stub.Port };
                var past = new IffObject { Addr = 120, Size = 16 };
                // The stub answers 0x0E for 16 bytes read from address 120 and 0x0F for a 33-byte
                // write; NoError goes false and ErrCode carries the code.
                bin.Read(past);
                Assert.False(past.NoError);
                Assert.Equal(0x0E, past.ErrCode);
                var over = new IffObject { Addr = 0, Size = 33, WriteV = "x" };
                bin.Write(over);
                Assert.Equal(0x0F, over.ErrCode);

                stub.Ascii = true;
                var asc = new AscTcpReader { IpAddr = "127.0.0.1", PortNo = stub.Port, ChNo = 5 };
                var badCh = new IffObject { Addr = 0, Size = 4 };
                asc.Read(badCh);
                Assert.Equal(0x09, badCh.ErrCode);
                Assert.StartsWith("Nak", badCh.ErrText);
                // A binary frame to a reader in ASCII mode is refused.
                var wrongMode = new IffObject { Addr = 0, Size = 4 };
                bin.Read(wrongMode);
                Assert.False(wrongMode.NoError);
            }
            var ceyon = new CeyonCommReader();
            // GetErrorText puts the code as two hex digits in brackets, and a code with no known
            // text reads "Unknown code".
            Assert.Equal("[0x0C] Check Sum Error", ceyon.GetErrorText(0x0C));
            Assert.Equal("[0x2B] Unknown code", ceyon.GetErrorText(0x2B));
        }

        [Fact]
        public void CeyonSerial_BinaryAndAscii_ReadWrite_OldReaderModeSwitch()
        {
            using (var stub = OnPty(new CeyonRfStub { Rs232 = true }, 93))
            {
                var bin = new BinCommReader { PortNo = 93 };
                Assert.True(bin.Write(16, 8, "CARRIER7"));
                var b = new IffObject { Addr = 16, Size = 8 };
                bin.Read(b);
                Assert.True(b.NoError);
                Assert.Equal("CARRIER7", b.ReadV);
                var past = new IffObject { Addr = 128, Size = 1 };
                bin.Read(past);
                Assert.Equal(0x0E, past.ErrCode);
                Assert.Empty(past.ReadV);

                stub.Ascii = true;
                var asc = new AscCommReader { PortNo = 93 };
                var w = new IffObject { Addr = 0, Size = 8, WriteV = "SER-ASC1" };
                asc.Write(w);
                Assert.True(w.NoError, w.ErrText);
                // STX, "01", channel 0x80 + 0x10, address, size in words (8 / 2), the text, the byte sum.
                Assert.StartsWith("\x02" + "01900004SER-ASC1", Ascii(w));
                var r = new IffObject { Addr = 0, Size = 8 };
                asc.Read(r);
                Assert.True(r.NoError);
                Assert.Equal("SER-ASC1", r.ReadV);
                var wPast = new IffObject { Addr = 124, Size = 8, WriteV = "SER-ASC2" };
                asc.Write(wPast);
                Assert.Equal(0x0D, wPast.ErrCode);

                var old = new CeyonCommReader();
                // CeyonCommReader takes the port number on each call; its mode switch has cleared
                // the stub's Ascii flag by the time the call returns, since the flag is checked
                // with no wait.
                old.ChangeBinaryMode(93);
                Assert.False(stub.Ascii);
                // The old reader returns the text directly, and an empty string when the stub
                // refuses the range, as the read from 120 shows.
                Assert.Equal("CARRIER7", old.Read(93, 500, 0x80, 16, 8, 1));
                Assert.Equal(string.Empty, old.Read(93, 500, 0x80, 120, 16, 1));
            }
            // The reader is gone: the failed reads say why.
            var noBin = new IffObject { Addr = 16, Size = 8 };
            new BinCommReader { PortNo = 93 }.Read(noBin);
            Assert.NotEmpty(noBin.ErrText);
            var noAsc = new IffObject { Addr = 0, Size = 8 };
            new AscCommReader { PortNo = 93 }.Read(noAsc);
            Assert.NotEmpty(noAsc.ErrText);
        }

        [Fact]
        public void LsisRf_ReadsWordsAsHex_SizeRule()
        {
            // The reader and the IffObject are built before the stub so the same objects can be
            // used again after the stub is gone.
            var rf = new Zaldalor.IFF.LSIS.AscCommReader { PortNo = 94 };
            var iff = new IffObject { Addr = 4, Size = 8 };
            using (var stub = OnPty(new LsisRfStub(), 94))
            {
                stub.Words[4] = 0x1234;
                stub.Words[5] = 0xABCD;
                rf.Read(iff);
                Assert.True(iff.NoError, iff.ErrText);
                // Each 16-bit word is shown as four hex digits, word 4 first: 0x1234 and then
                // 0xABCD.
                Assert.Equal("1234ABCD", iff.ReadV);
                stub.Words[4] = 0x5678;
                rf.Read(iff);
                Assert.Equal("5678ABCD", iff.ReadV);
                // Count = Size / 4 - 1; the last packet byte is the byte sum F0+09+03+03+23+04+01 = 0x127.
                Assert.Equal("\x05" + "F0000903032304" + "01" + "27\r\n", Ascii(iff));

                var odd = new IffObject { Addr = 4, Size = 6 };
                // Size 6 is not a multiple of 4, so the read is refused with an error text.
                rf.Read(odd);
                Assert.False(odd.NoError);
                Assert.Contains("4 multiple", odd.ErrText);
            }
            // The same object, once read, fails when the reader is gone.
            rf.Read(iff);
            Assert.False(iff.NoError);
        }
    }
}
