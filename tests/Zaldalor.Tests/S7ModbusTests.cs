/*
 * Runs the S7 and Modbus managers against in-process servers: S7Plc serves data blocks, and
 * ModbusSlave serves coils, inputs and registers over TCP or over RTU on a pty pair. Each test
 * builds groups of bit and word blocks and adds them to a manager. It then subscribes to the
 * manager's change and write events and makes its calls inside Session, which connects, logs to
 * memory and disconnects. Polled values are awaited with Until because the manager reports changes
 * from its own 50 ms polling. After the session, the server's memory is checked for what the
 * writes put there.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using log4net.Appender;
using StandIns;
using Xunit;
using Zaldalor.IO;
using Zaldalor.Logging;
using Zaldalor.PLC;
using Zaldalor.PLC.Modbus;
using Zaldalor.PLC.Modbus.Model;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.S7;
using Zaldalor.Tests.Support;
using Zaldalor.Utils;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    public class S7ModbusTests
    {
        /// <summary>
        /// Polls every 100 ms up to 100 times, about 10 seconds, then checks once more so a late
        /// success still counts.
        /// </summary>
        static bool Until(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            return done();
        }

        /// <summary>Last value each block reported through OnBitChanged / OnWordChanged.</summary>
        static ConcurrentDictionary<string, string> Watch(PFManager m)
        {
            var seen = new ConcurrentDictionary<string, string>();
            // Handlers overwrite the entry, so only the latest value per name is kept, and a name
            // that never fired is absent.
            m.OnBitChanged += b => seen[b.Name] = b.Value;
            m.OnWordChanged += w => seen[w.Name] = w.Value;
            return seen;
        }

        static bool Saw(ConcurrentDictionary<string, string> seen, string name, string value)
        {
            // Waits until the named block's latest reported value is exactly this string.
            return Until(() => seen.TryGetValue(name, out var v) && v == value);
        }

        /// <summary>Names of the blocks whose writes completed.</summary>
        static ConcurrentQueue<string> Wrote(PFManager m)
        {
            var wrote = new ConcurrentQueue<string>();
            m.OnWriteComplete += b => wrote.Enqueue(b.Name);
            return wrote;
        }

        /// <summary>Connects, runs body, disconnects; returns what was logged meanwhile.</summary>
        static string Session(PFManager m, Action body)
        {
            // The appender is named so it can be removed by name in finally. The log is read
            // before disconnecting because the returned value is built before finally runs.
            LogUtils.Configure();
            var mem = new MemoryAppender { Name = "M7" };
            LogUtils.AddAppender(mem);
            m.Connect();
            try
            {
                body();
                return string.Join("\n", mem.GetEvents().Select(e => e.RenderedMessage + e.GetExceptionString()));
            }
            finally
            {
                // Runs even when an assertion in body throws, so neither the connection nor the
                // appender carries into the next test.
                m.Disconnect();
                LogUtils.RemoveAppender("M7");
            }
        }

        /// <summary>Set once the manager has connected and polled: the handshake is over.</summary>
        static ManualResetEventSlim Ready(PFManager m)
        {
            var ready = new ManualResetEventSlim();
            // The array tests add no groups, so no change events tell them the connection is up;
            // they wait on this instead.
            m.OnConnect += id => ready.Set();
            return ready;
        }

        static S7Manager S7(S7Plc plc)
        {
            var m = new S7Manager();
            m.Config.Port = plc.Port;
            m.Config.MonitorInterval = 50;
            return m;
        }

        [Fact]
        public void S7_PollsChangesAndBitWordWritesReadBack()
        {
            using (var plc = new S7Plc(0))
            {
                // Db returns the block's backing array. Changing it here changes what the manager
                // polls, and the writes can be checked in it afterwards.
                byte[] db = plc.Db(3, 256);
                // High byte first: 0x12 0x34 is 0x1234 = 4660, the first value W10 reports.
                db[10] = 0x12; db[11] = 0x34;
                var m = S7(plc);
                var words = new S7Group { Name = "W", DbNo = 3 };
                words.AddWordBlock("W10", 10, 1, "N", true);
                words.AddWordBlock("D100", 100, 2, "N", true);
                var bits = new S7Group { Name = "B", DbNo = 3, IsBit = true };
                bits.AddBitBlock(new S7BitBlock { Name = "B20_3", Address = 20, BitIndex = 3 });
                bits.AddBitBlock(new S7BitBlock { Name = "B21_0", Address = 21, BitIndex = 0 });
                m.AddGroup(words);
                m.AddGroup(bits);
                var seen = Watch(m);
                var wrote = Wrote(m);
                Session(m, () =>
                {
                    Assert.True(Saw(seen, "W10", "4660"));
                    Assert.True(Saw(seen, "B20_3", "0"));
                    // 0x08 sets bit 3 of byte 20, so B20_3 turns to 1. 0x01 at byte 101 makes
                    // D100's four bytes 00 01 00 00, which is 65536.
                    db[20] = 0x08;
                    db[101] = 0x01;
                    Assert.True(Saw(seen, "B20_3", "1"));
                    Assert.True(Saw(seen, "D100", "65536"));

                    m.WriteWord("W10", 99);
                    m.WriteWord("D100", -2);
                    m.WriteBit("B21_0", true);
                    m.WriteBit("B20_3", false);
                    Assert.True(Saw(seen, "W10", "99"));
                    Assert.True(Saw(seen, "D100", "-2"));
                    Assert.True(Saw(seen, "B21_0", "1"));
                    Assert.True(Saw(seen, "B20_3", "0"));
                    Assert.True(Until(() => wrote.Count == 4));
                });
                Assert.Equal(new byte[] { 0, 99 }, db.Skip(10).Take(2));
                // −2 as a 32-bit value is FF FF FF FE, high byte first.
                Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFE }, db.Skip(100).Take(4));
                Assert.Equal(new byte[] { 0x00, 0x01 }, db.Skip(20).Take(2));
                // DspAddr shows the block number and the byte as three digits each, with the bit
                // after a dot.
                Assert.Equal("DB003,021.0", m.ReadBit("B21_0").DspAddr);
            }
        }

        [Fact]
        public void S7_ArraysChunkToThePduAndErrorCodesThrow()
        {
            using (var plc = new S7Plc(0))
            using (var small = new S7Plc(0) { PduSize = 240 })
            {
                byte[] db = plc.Db(1, 1200);
                // Each byte holds i * 7, wrapped at 256, so a misplaced chunk shows up in the
                // comparison.
                for (int i = 0; i < db.Length; i++) db[i] = (byte)(i * 7);
                small.Db(1, 1200);
                var m = S7(plc);
                var ready = Ready(m);
                Session(m, () =>
                {
                    Assert.True(ready.Wait(10000));
                    // 1000 bytes go as 400 + 400 + 200, each within the 480-byte PDU.
                    Assert.Equal(db.Skip(100).Take(1000), m.ReadArray(1, 100, 1000).ToBytes);
                    m.WriteArray(1, 2, new byte[] { 9, 8, 7 });
                    Assert.Equal(new byte[] { 9, 8, 7 }, m.ReadArray(1, 2, 3).ToBytes);

                    // Block 2 does not exist, and a 4-byte read from 1198 passes the end of the
                    // 1200-byte block 1; each raises AssertException with the code in its message.
                    Assert.Contains("DB number check, 0A", Assert.Throws<AssertException>(() => m.ReadArray(2, 0, 4)).Message);
                    Assert.Contains("Invalid address, 05", Assert.Throws<AssertException>(() => m.ReadArray(1, 1198, 4)).Message);
                    Assert.Contains("DB number check, 0A", Assert.Throws<AssertException>(() => m.WriteArray(2, 0, new byte[2])).Message);
                    // The stream stays in step after each error.
                    Assert.Equal(db.Skip(4).Take(2), m.ReadArray(1, 4, 2).ToBytes);
                });
                // A PLC that settles on a 240-byte PDU refuses a 400-byte read with error class 85.
                var m2 = S7(small);
                var ready2 = Ready(m2);
                Session(m2, () =>
                {
                    Assert.True(ready2.Wait(10000));
                    Assert.Contains("Err class not 0, code85", Assert.Throws<AssertException>(() => m2.ReadArray(1, 0, 400)).Message);
                });
            }
        }

        static MbGroup Mb(string name, MbDevice device, params int[] bits)
        {
            var g = new MbGroup { Name = name, Device = device };
            // Each block is named by group name plus address, e.g. "C9" for coil 9; Words uses the
            // same naming.
            foreach (int a in bits) g.AddBitBlock(new MbBitBlock { Name = name + a, Address = a });
            return g;
        }

        static MbGroup Words(string name, MbDevice device, params (int address, int point, string format)[] blocks)
        {
            var g = Mb(name, device);
            // point is the register count: 1 for 16-bit values and 2 for 32-bit ones such as H5
            // and H11.
            foreach (var b in blocks) g.AddWordBlock(name + b.address, b.address, b.point, b.format, true);
            return g;
        }

        static MbManager Modbus(int port, params MbGroup[] groups)
        {
            var m = new MbManager();
            m.Config.Port = port;
            m.Config.MonitorInterval = 50;
            foreach (var g in groups) m.AddGroup(g);
            return m;
        }

        [Fact]
        public void ModbusTcp_EachMemoryTypePollsAndWritesReadBack()
        {
            using (var slave = new ModbusSlave())
            {
                slave.ListenTcp(0);
                slave.Inputs[7] = true;
                slave.InputRegisters[3] = 0xFFFE;
                // Holding[12] stays 0, so H11 reads 0x40480000.
                slave.Holding[11] = 0x4048; // 3.125f as two registers, high word first
                var hold = Words("H", MbDevice.W_HOLD, (1, 1, "N"), (5, 2, "N"), (11, 2, "F"));
                var inreg = Words("R", MbDevice.W_INPUT, (3, 1, "SI"));
                var m = Modbus(slave.Port, Mb("C", MbDevice.B_COIL, 0, 9), Mb("I", MbDevice.B_INPUT, 7), hold, inreg);
                var seen = Watch(m);
                Session(m, () =>
                {
                    Assert.True(Saw(seen, "I7", "1"));
                    // "SI" reads 0xFFFE as a signed 16-bit value, giving −2.
                    Assert.True(Saw(seen, "R3", "-2"));
                    Assert.True(Saw(seen, "H11", "3.125"));
                    Assert.True(Saw(seen, "C9", "0"));
                    m.WriteBit("C9", true);
                    m.WriteWord("H1", 513);
                    // 70000 = 1·65536 + 4464, so registers 5 and 6 hold 1 and 4464 afterwards.
                    m.WriteWord("H5", 70000);
                    Assert.True(Saw(seen, "C9", "1"));
                    Assert.True(Saw(seen, "H1", "513"));
                    Assert.True(Saw(seen, "H5", "70000"));
                    // Inputs are read-only: refused before anything is sent.
                    Assert.Throws<AssertException>(() => m.WriteBit("I7", false));
                    Assert.Throws<AssertException>(() => m.WriteWord("R3", "1"));
                });
                Assert.True(slave.Coils[9]);
                Assert.Equal(new ushort[] { 1, 4464 }, slave.Holding.Skip(5).Take(2));
                Assert.True(slave.Inputs[7]);
            }
        }

        [Fact]
        public void ModbusTcp_ExceptionRepliesAndPointCountsPerRequest()
        {
            using (var slave = new ModbusSlave())
            {
                slave.ListenTcp(0);
                slave.Holding[299] = 42;
                slave.Coils[2400] = true;
                // 300 registers go as 125 + 125 + 50 and 2401 coils as 2000 + 401; the slave
                // refuses any larger count with exception 03.
                var hold = Words("H", MbDevice.W_HOLD, (0, 1, "N"), (299, 1, "N"));
                // Address 5000 is outside the slave's holding registers, so both its poll and its
                // write get exception 02.
                var far = Words("F", MbDevice.W_HOLD, (5000, 1, "N"));
                // 0x94 is function 0x14 with the 0x80 error bit set, just as 0x83 is 0x03 for the
                // holding read; the slave answers this file read with exception 01.
                var file = Words("X", MbDevice.W_FILE, (0, 1, "N"));
                // Coils 0, 400, …, 2400: the span from 0 to 2400 is 2401 coils, more than one
                // request may carry.
                var coils = Mb("C", MbDevice.B_COIL, Enumerable.Range(0, 7).Select(i => i * 400).ToArray());
                var m = Modbus(slave.Port, hold, coils, far, file);
                var seen = Watch(m);
                var wrote = Wrote(m);
                string log = Session(m, () =>
                {
                    Assert.True(Saw(seen, "H299", "42"));
                    Assert.True(Saw(seen, "C2400", "1"));
                    m.WriteWord("F5000", 1);
                    m.WriteWord("H0", 7);
                    Assert.True(Saw(seen, "H0", "7"));
                });
                // Only H0's write completed; the failed F5000 write raised no completion event and
                // was logged instead.
                Assert.Equal(new[] { "H0" }, wrote.ToArray());
                Assert.False(seen.ContainsKey("F5000"));
                Assert.Contains("Modbus read error '0x83' 'Err[0x02] Illegal Data Address'", log);
                Assert.Contains("Modbus read error '0x94' 'Err[0x01] Illegal Function'", log);
                Assert.Contains("Modbus 10 write error:Err[0x02] Illegal Data Address", log);
            }
        }

        [Fact]
        public void ModbusRtu_OnPtyPair()
        {
            // Port n opens "COMn" in the working folder: a link to one end of the pair.
            int com = Enumerable.Range(60, 40).First(i => !File.Exists("COM" + i));
            string link = Path.Combine(Environment.CurrentDirectory, "COM" + com);
            using (var pty = new PtyPair())
            using (var slave = new ModbusSlave { Unit = 5 })
            {
                slave.ListenRtu(pty.B);
                // ln -s links the name to pty end A while the slave listens on end B; WaitForExit
                // makes sure the link exists before the manager opens it.
                var ln = System.Diagnostics.Process.Start("ln", string.Format("-s {0} {1}", pty.A, link));
                ln.WaitForExit();
                slave.Holding[2] = 0x0102;
                slave.Inputs[3] = true;
                var hold = Words("H", MbDevice.W_HOLD, (2, 1, "N"), (3, 2, "N"));
                var far = Words("F", MbDevice.W_HOLD, (5000, 1, "N"));
                var m = Modbus(com, hold, far, Mb("I", MbDevice.B_INPUT, 3, 12), Mb("C", MbDevice.B_COIL, 1));
                m.Config.TcpMode = false;
                m.Config.UnitNo = 5;
                var seen = Watch(m);
                var wrote = Wrote(m);
                string log;
                try
                {
                    log = Session(m, () =>
                    {
                        // Holding[2] = 0x0102 reads as 1·256 + 2 = 258.
                        Assert.True(Saw(seen, "H2", "258"));
                        Assert.True(Saw(seen, "I3", "1"));
                        Assert.True(Saw(seen, "I12", "0"));
                        m.WriteWord("F5000", 1);
                        m.WriteWord("H3", 123456);
                        m.WriteBit("C1", true);
                        Assert.True(Saw(seen, "H3", "123456"));
                        Assert.True(Saw(seen, "C1", "1"));
                    });
                }
                finally
                {
                    // The link is removed even if the session fails, so the COM name is free for
                    // later runs.
                    File.Delete(link);
                }
                Assert.True(slave.Coils[1]);
                // The F5000 write failed, so only H3 and C1 completed, in the order written.
                Assert.Equal(new[] { "H3", "C1" }, wrote.ToArray());
                // RTU errors are logged with different text than TCP ones; 03 and 10 are the
                // Modbus read-holding and write-multiple function codes.
                Assert.Contains("Modbus 03 error 'Err[0x02] Illegal Data Address'", log);
                Assert.Contains("Modbus 10 error 'Err[0x02] Illegal Data Address'", log);
            }
        }
    }
}
