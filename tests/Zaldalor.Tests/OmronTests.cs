/*
 * Tests the Omron side against the FinsServer tester. It covers raw FINS/TCP frames on sockets,
 * OmManager over FINS/TCP and over Host Link on a pty, FinsManager, the tester's MainForm, and the
 * FINS INI loader. The server and MapUtils read and write one memory. A test can therefore write
 * through a socket or a manager and check the result with MapUtils.ReadMemory, or preset memory
 * and wait for the manager to report it. That memory is shared by every test in the process, so
 * each test keeps to its own addresses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Xunit;
using Zaldalor.OmronTester;
using Zaldalor.PLC;
using Zaldalor.PLC.FINS;
using Zaldalor.PLC.Map.Ini;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Omron;
using Zaldalor.Stubs.Hostlink;
using Zaldalor.Tests.Support;
using Zaldalor.Utils;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    public class OmronTests
    {
        /// <summary>
        /// Writes the map text to a new temp file and returns its path; the file is left in place.
        /// </summary>
        internal static string Map(string text)
        {
            string p = Path.GetTempFileName();
            File.WriteAllText(p, text);
            return p;
        }

        /// <summary>
        /// Port 0 lets the server pick a free port, which callers read back through Port.
        /// </summary>
        internal static FinsServer Server()
        {
            var s = new FinsServer(0);
            s.Start();
            return s;
        }

        /// <summary>
        /// Reads one word and tests one bit, taking the first byte as the high byte: for bytes
        /// 0x02, 0x00 and bit 9, (0x0200 &gt;&gt; 9) &amp; 1 is 1.
        /// </summary>
        internal static bool BitOf(int wordCode, int address, int bit)
        {
            var bs = MapUtils.ReadMemory(wordCode, address, 1);
            return ((bs[0] << 8 | bs[1]) >> bit & 1) == 1;
        }

        /// <summary>Sends one FINS/TCP frame and returns the reply after its length field.</summary>
        private static byte[] Fins(NetworkStream s, int command, params byte[] payload)
        {
            var mb = new MemoryBuffer(64);
            mb.Append(new byte[] { (byte)'F', (byte)'I', (byte)'N', (byte)'S' });
            // The length counts the command and error-code fields (4 bytes each) plus the payload;
            // the error code goes out as 0.
            mb.AppendBeInt(8 + payload.Length);
            mb.AppendBeInt(command);
            mb.AppendBeInt(0);
            mb.Append(payload);
            s.Write(mb.ToBytes, 0, mb.Length);
            var head = Read(s, 8);
            // The reply length is big-endian in header bytes 4..7, and the returned array starts
            // with the reply's command and error code.
            return Read(s, head[4] << 24 | head[5] << 16 | head[6] << 8 | head[7]);
        }

        /// <summary>
        /// Loops because NetworkStream.Read may return fewer bytes than asked for; 0 means the peer
        /// closed.
        /// </summary>
        private static byte[] Read(NetworkStream s, int n)
        {
            var bs = new byte[n];
            for (int got = 0; got < n;)
            {
                int k = s.Read(bs, got, n - got);
                Assert.True(k > 0, "closed");
                got += k;
            }
            return bs;
        }

        /// <summary>Header from node 'me' to node 1, SID 7, then MRC SRC area address bit count.</summary>
        private static byte[] Cmd(int me, int mrc, int src, int area, int address, int bit, int count, params byte[] data)
        {
            // The destination node is fixed at 1, the PLC node the handshake reports; address and
            // count go out big-endian.
            return new byte[] { 0x80, 0, 2, 0, 1, 0, 0, (byte)me, 0, 7, (byte)mrc, (byte)src, (byte)area,
                (byte)(address >> 8), (byte)address, (byte)bit, (byte)(count >> 8), (byte)count }.Concat(data).ToArray();
        }

        [Fact]
        public void FinsServer_HandshakeReadWriteThroughMapUtils_SeveralClients()
        {
            var server = Server();
            using (var c1 = new TcpClient("127.0.0.1", server.Port))
            using (var c2 = new TcpClient("127.0.0.1", server.Port))
            {
                var s1 = c1.GetStream();
                var s2 = c2.GetStream();
                s1.ReadTimeout = s2.ReadTimeout = 5000;
                // Node 0 asks for a node; each client gets its own, and the PLC's node is 1.
                var n1 = Fins(s1, 0, 0, 0, 0, 0);
                // The second client asks for node 12 in the last payload byte and gets it back in
                // reply byte 11.
                var n2 = Fins(s2, 0, 0, 0, 0, 12);
                // Reply bytes 0..3 are command 1 and bytes 4..7 error code 0; bytes 8..11 hold the
                // client's node and 12..15 the server's.
                Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 0, 0, 0 }, n1.Take(8));
                Assert.Equal(12, n2[11]);
                Assert.NotEqual(0, n1[11]);
                Assert.Equal(1, n1[15]);
                Assert.Equal(2, server.ClientCount);

                // MRC 1, SRC 2 writes two words from 2000 in area 0x82, the area PollAndWrite uses
                // for D maps.
                var w = Fins(s1, 2, Cmd(n1[11], 1, 2, 0x82, 2000, 0, 2, 0x12, 0x34, 0x56, 0x78));
                // 22 bytes: 8 for the command and error code, 10 for the header, then the two
                // command codes and a two-byte end code of 0.
                Assert.Equal(22, w.Length);
                Assert.Equal(new byte[] { 1, 2, 0, 0 }, w.Skip(18));
                Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, MapUtils.ReadMemory(0x82, 2000, 2));

                // Client 2 reads what client 1 wrote, which shows that both connections share one
                // memory.
                var r = Fins(s2, 2, Cmd(12, 1, 1, 0x82, 2000, 0, 2));
                // Reply header: ICF C0, addresses swapped, SID echoed; then 01 01, end code 0, data.
                Assert.Equal(new byte[] { 0xC0, 0, 2, 0, 12, 0, 0, 1, 0, 7, 1, 1, 0, 0, 0x12, 0x34, 0x56, 0x78 }, r.Skip(8));

                // A bit code (word code - 0x80) writes one bit of the word.
                Fins(s1, 2, Cmd(n1[11], 1, 2, 0x30, 300, 9, 1, 1));
                // Bit 9 of word 300 is bit 1 of its high byte, so the word reads 0x02, 0x00. Read
                // back through the bit code, the data starts at offset 22, one byte per bit:
                // 300.09 is 1 and 300.10 is 0.
                Assert.Equal(new byte[] { 0x02, 0x00 }, MapUtils.ReadMemory(0xB0, 300, 1));
                // Read back through the bit code, one byte per bit from 300.09.
                Assert.Equal(new byte[] { 1, 0 }, Fins(s2, 2, Cmd(12, 1, 1, 0x30, 300, 9, 2)).Skip(22));
                // Writing 0 to the same bit clears it again.
                Fins(s1, 2, Cmd(n1[11], 1, 2, 0x30, 300, 9, 1, 0));
                Assert.False(BitOf(0xB0, 300, 9));

                // MRC 5, SRC 1 gets end code 0x0401 back instead of data.
                var u = Fins(s1, 2, Cmd(n1[11], 5, 1, 0x82, 0, 0, 0));
                Assert.Equal(new byte[] { 5, 1, 4, 1 }, u.Skip(18));
            }
            server.Stop();
        }

        /// <summary>
        /// Connects, reports the first values, follows a change in the PLC memory, and writes a bit
        /// and a word that the memory then holds.
        /// </summary>
        private static void PollAndWrite(PFManager m, string w, string b1, string b2, int dAddr, int cioAddr)
        {
            // Memory is preset before Connect, so the first values reported are 7 and bit 2 ON.
            MapUtils.WriteWordMemory(0x82, dAddr, new byte[] { 0, 7 });
            MapUtils.WriteBitMemory(0xB0, cioAddr, 2, true);
            var ev = new PlcEvents(m);
            m.Connect();
            try
            {
                ev.Expect(w + "=7");
                ev.Expect(b1 + "=ON");
                Assert.True(m.IsConnected);
                // Bytes 1, 2 are high byte first: 0x0102 = 258.
                MapUtils.WriteWordMemory(0x82, dAddr, new byte[] { 1, 2 });
                ev.Expect(w + "=258");
                m.WriteBit(b2, true);
                ev.Expect(b2 + "=ON");
                // Callers place b2 at bit 3 of the same word as b1.
                Assert.True(BitOf(0xB0, cioAddr, 3));
                m.WriteWord(w, 42);
                ev.Expect(w + "=42");
                // 42 is stored high byte first, as 0, 42.
                Assert.Equal(new byte[] { 0, 42 }, MapUtils.ReadMemory(0x82, dAddr, 1));
            }
            finally
            {
                m.Disconnect();
            }
        }

        [Fact]
        public void OmManager_FinsTcp_AgainstTester()
        {
            var server = Server();
            var loader = new OmronIniLoader();
            // Sections are [device/type/group]. OW is D2100, one word, format N, watched; OB1 and
            // OB2 are CIO 310 bits 2 and 3, the bits PollAndWrite drives.
            loader.ReadFile(Map("[D/W/WORDS]\nOW=2100/1/N/*\n[CIO/B/BITS]\nOB1=310.2\nOB2=310.3\n"));
            var m = new OmManager();
            m.Config.Port = server.Port;
            m.Config.MonitorInterval = 100;
            m.AddGroup(loader.GetGroup("WORDS"));
            m.AddGroup(loader.GetGroup("BITS"));
            PollAndWrite(m, "OW", "OB1", "OB2", 2100, 310);
            server.Stop();
        }

        [Fact]
        public void FinsManager_AgainstTester()
        {
            var server = Server();
            var m = new FinsManager();
            m.Config.Port = server.Port;
            m.Config.MonitorInterval = 100;
            // Builds in code the same layout as the INI map, at 2110 and 311, so it does not
            // overlap the OmManager test in the shared memory.
            var words = new FinsGroup { Name = "FW", Device = FinsDevice.D };
            words.AddWordBlock("FW1", 2110, 1, "N", true);
            var bits = new FinsGroup { Name = "FB", Device = FinsDevice.CIO, IsBit = true };
            bits.AddBitBlock(new FinsBitBlock { Name = "FB1", Address = 311, BitIndex = 2 });
            bits.AddBitBlock(new FinsBitBlock { Name = "FB2", Address = 311, BitIndex = 3 });
            m.AddGroup(words);
            m.AddGroup(bits);
            PollAndWrite(m, "FW1", "FB1", "FB2", 2110, 311);
            server.Stop();
        }

        [Fact]
        public void OmManager_Hostlink_AgainstStandIn()
        {
            using (var pty = new PtyPair())
            {
                // Takes the first name COM60..COM99 not present in the current directory and links
                // it to one end of the pty; Config.Port below gets the same number.
                int n = Enumerable.Range(60, 40).First(i => !File.Exists("COM" + i));
                Process.Start(new ProcessStartInfo("ln", string.Format("-s {0} COM{1}", pty.A, n)) { UseShellExecute = false }).WaitForExit();
                var plc = new HostlinkPlc(pty.B);
                var m = new OmManager();
                try
                {
                    plc["D", 500] = 7;
                    plc["R", 20] = 1 << 4;
                    m.Config.TcpMode = false;
                    m.Config.Port = n;
                    m.Config.MonitorInterval = 100;
                    var loader = new OmronIniLoader();
                    // HW2 is two words from D502 in signed format.
                    loader.ReadFile(Map("[D/W/HW]\nHW1=500/1/N/*\nHW2=502/2/SI/*\n[CIO/B/HB]\nHB1=20.4\nHB2=21.0\n"));
                    m.AddGroup(loader.GetGroup("HW"));
                    m.AddGroup(loader.GetGroup("HB"));
                    var ev = new PlcEvents(m);
                    m.Connect();
                    ev.Expect("HW1=7");
                    ev.Expect("HB1=ON");
                    // Low word first, 0xFFFF << 16 | 0xFFFE is 0xFFFFFFFE, which is -2 as a signed
                    // 32-bit value.
                    plc["D", 502] = 0xFFFE;
                    plc["D", 503] = 0xFFFF;
                    ev.Expect("HW2=-2");
                    m.WriteBit("HB2", true);
                    ev.Expect("HB2=ON");
                    // HB2 is CIO 21.0, so R21 becomes 1.
                    Assert.Equal(1, plc["R", 21]);
                    m.WriteWord("HW1", 300);
                    ev.Expect("HW1=300");
                    Assert.Equal(300, plc["D", 500]);
                    m.ChgOpMode(2);
                    PlcEvents.Until(() => plc.Mode == 2, "mode change");
                }
                finally
                {
                    m.Disconnect();
                    plc.Dispose();
                    File.Delete("COM" + n);
                }
            }
        }

        [Fact]
        public void Tester_MainFormListsMapAndSetsValues()
        {
            // sample.ini is looked up next to the tester's assembly.
            string sample = Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "sample.ini");
            var f = new MainForm { map = sample, Port = 0 };
            f.Show();
            try
            {
                Assert.Equal(new[] { "START", "STOP", "ALARM", "COUNT", "SPEED", "RECIPE", "LAMP" }, f.Blocks.Select(b => b.Name));
                // Row 1 is STOP, shown with its group IN, device CIO, address 100.1 and value OFF.
                Assert.Equal(new[] { "IN", "STOP", "CIO", "100.1", "OFF" }, f.List.Items[1].SubItems.Cast<System.Windows.Forms.ListViewItem.ListViewSubItem>().Select(x => x.Text));
                var count = f.Blocks.Single(b => b.Name == "COUNT");
                MainForm.SetValue(count, "77");
                // COUNT is word 1000 in area 0x82, stored high byte first.
                Assert.Equal(new byte[] { 0, 77 }, MapUtils.ReadMemory(0x82, 1000, 1));
                MainForm.SetValue(f.Blocks.Single(b => b.Name == "LAMP"), string.Empty);
                // LAMP is bit 3 of word 10 in area 0xB1; SetValue with an empty value turns it ON.
                Assert.True(BitOf(0xB1, 10, 3));
                // 0xFFF0 at word 1001 is -16 as a signed word; with 0xFFFF after it, 0xFFFFFFF0
                // read as two words is also -16.
                MapUtils.WriteWordMemory(0x82, 1001, new byte[] { 0xFF, 0xF0, 0xFF, 0xFF });
                f.RefreshValues();
                Assert.Equal("-16", f.List.Items[4].SubItems[4].Text);
                // Row 6 is LAMP, still ON from the SetValue above.
                Assert.Equal("ON", f.List.Items[6].SubItems[4].Text);
            }
            finally
            {
                f.Close();
            }
        }

        [Fact]
        public void FinsLoader_SampleMapAndBadLine()
        {
            var groups = new FinsLoader().ReadFile(Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "sample.ini"));
            Assert.Equal(new[] { "IN", "DATA", "OUT" }, groups.Select(g => g.Name));
            // Block 1 of IN is STOP, and its auto-off flag comes from the sample map.
            var stop = (BitBlock)groups[0].BlockList[1];
            Assert.True(stop.IsAutoOff);
            Assert.Equal(15, groups[0].BlockList[2].BitIndex);
            Assert.Same(FinsDevice.W, groups[2].Device);
            // Bad lines throw AssertException with fixed messages: first a word line with nothing
            // after =, then a bit line with no .bit part.
            var e = Assert.Throws<AssertException>(() => new FinsLoader().ReadFile(Map("[D/W/X]\nA=\n")));
            Assert.Equal("Invalid Map Definition", e.Message);
            e = Assert.Throws<AssertException>(() => new FinsLoader().ReadFile(Map("[D/B/X]\nA=100\n")));
            Assert.Equal("Bit map example, name_xxx=100.F", e.Message);
        }
    }
}
