using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zaldalor.Logging;
using Zaldalor.PLC;
using Zaldalor.PLC.Map.Ini;
using Zaldalor.PLC.Mitsubishi;
using Zaldalor.PLC.Mitsubishi.Enums;
using Zaldalor.PLC.Mitsubishi.Model;
using Zaldalor.PLC.SLMP;
using Zaldalor.Stubs;
using Zaldalor.Tests.Support;
using Zaldalor.Utils;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    /// <summary>MC protocol (binary, ASCII, serial, board) and SLMP managers against the stand-in PLC.</summary>
    public class MitsubishiTests
    {
        /// <summary>What a manager reported: "name=value" for words, "name=ON|OFF" for bits, "log:text".</summary>
        sealed class Seen
        {
            /// <summary>
            /// Filled from the manager's event callbacks and scanned by the test thread, hence a
            /// concurrent queue; entries are never removed, so a value seen once keeps satisfying
            /// later waits.
            /// </summary>
            readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

            /// <summary>
            /// Each test creates Seen before calling Connect, so the first values reported are not
            /// missed.
            /// </summary>
            public Seen(PFManager m)
            {
                m.OnWordChanged += w => lines.Enqueue(w.Name + "=" + w.Value);
                m.OnBitChanged += b => lines.Enqueue(b.Name + "=" + (b.IsBitOn ? "ON" : "OFF"));
                m.OnLog += s => lines.Enqueue("log:" + s);
            }

            /// <summary>
            /// Waits for each expected text as a substring of any line seen so far, so the list's
            /// order need not match arrival order. One stopwatch covers the whole call: all
            /// expectations together get 10 seconds, after which the assertion fails and shows the
            /// first 20 lines.
            /// </summary>
            public void Wait(params string[] expected)
            {
                var sw = Stopwatch.StartNew();
                foreach (string e in expected)
                {
                    while (!lines.Any(l => l.Contains(e)))
                    {
                        Assert.True(sw.ElapsedMilliseconds < 10000, "not seen: " + e + " in " + string.Join(" | ", lines.Take(20)));
                        Thread.Sleep(20);
                    }
                }
            }
        }

        static MizManager Miz(McPlc plc, bool ascii)
        {
            var m = new MizManager();
            m.Config.Port = plc.Port;
            m.Config.IsAsciiComn = ascii;
            m.Config.MonitorInterval = 50;
            return m;
        }

        static MizGroup Group(string name, MizDevice dev)
        {
            return new MizGroup { Name = name, Device = dev };
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Tcp_PollsChangesAndWritesReadBack(bool ascii)
        {
            using (var plc = new McPlc())
            {
                plc.Listen(0);
                plc.SetWord("D", 100, 1234);
                // W2 is two words from D105, low word first: 0x0001 << 16 | 0x5678 = 65536 + 22136
                // = 87672, the value awaited below.
                plc.SetWord("D", 105, 0x5678);
                plc.SetWord("D", 106, 0x0001);
                plc.SetWord("W", 0x1A0, 0x1111);      // W is hex-addressed, D decimal
                plc.SetBit("M", 10, true);
                plc.SetBit("M", 12, true);            // M11 OFF between: two points share a byte
                plc.SetBit("B", 0x1F, true);
                var m = Miz(plc, ascii);
                var d = Group("D", MizDevice.D);
                // Arguments are name, start address, number of words, format and watch flag, the
                // same fields the INI maps write as address/points/format/watch.
                d.AddWordBlock("W1", 100, 1, "N", true);
                d.AddWordBlock("W2", 105, 2, "N", true);
                var w = Group("W", MizDevice.W);
                w.AddWordBlock("W3", 0x1A0, 1, "N", true);
                var mg = Group("M", MizDevice.M);
                // All three points are watched, so the OFF point between two ON points must be
                // reported too.
                foreach (int a in new[] { 10, 11, 12 }) mg.AddBitBlock(new MizBitBlock { Name = "M" + a, Address = a });
                var bg = Group("B", MizDevice.B);
                bg.AddBitBlock(new MizBitBlock { Name = "B1F", Address = 0x1F });
                foreach (var g in new[] { d, w, mg, bg }) m.AddGroup(g);
                var seen = new Seen(m);
                m.Connect();
                try
                {
                    // W3=4369 is 0x1111; the first poll has to report every point, M11 OFF
                    // included.
                    seen.Wait("W1=1234", "W2=87672", "W3=4369", "M10=ON", "M11=OFF", "M12=ON", "B1F=ON");
                    m.WriteWord("W1", 4321);
                    m.WriteWord("W3", 0x2222);
                    m.WriteBit("M11", true);
                    m.WriteBit("B1F", false);
                    seen.Wait("W1=4321", "W3=8738", "M11=ON", "B1F=OFF");
                    Assert.Equal(4321, plc.GetWord("D", 100));
                    Assert.Equal(0x2222, plc.GetWord("W", 0x1A0));
                    Assert.True(plc.GetBit("M", 11));
                    Assert.False(plc.GetBit("B", 0x1F));
                    // Writing M11 must leave its ON neighbours M10 and M12 untouched.
                    Assert.True(plc.GetBit("M", 10) && plc.GetBit("M", 12));
                }
                finally
                {
                    m.Disconnect();
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Tcp_ErrorEndCodeRaisesTheDriverText(bool ascii)
        {
            using (var plc = new McPlc())
            {
                plc.Listen(0);
                var m = Miz(plc, ascii);
                var d = Group("D", MizDevice.D);
                d.AddWordBlock("Past", McPlc.Size - 1, 2, "N", true);   // runs past the PLC's memory
                m.AddGroup(d);
                var seen = new Seen(m);
                m.Connect();
                try
                {
                    // The manager logs the end code in hex, followed by the text MizErrorCode
                    // gives for it.
                    seen.Wait("C056->" + MizErrorCode.GetErrorText(0xC056));
                    Assert.True(m.IsConnected);                          // an end code keeps the link
                }
                finally
                {
                    m.Disconnect();
                }
            }
        }

        [Fact]
        public void Tcp_ArraysPackTwoBitsPerByteAndTimeset()
        {
            using (var plc = new McPlc())
            {
                plc.Listen(0);
                plc.SetBit("M", 0, true);
                plc.SetBit("M", 3, true);
                plc.SetWord("D", 50, 0x0102);
                var m = Miz(plc, false);
                var d = Group("D", MizDevice.D);
                d.AddWordBlock("W1", 50, 1, "N", true);
                m.AddGroup(d);
                var seen = new Seen(m);
                m.Connect();
                try
                {
                    // W1=258 (0x0102) shows polling is running before the array calls.
                    seen.Wait("W1=258");
                    // The first point is the high nibble: M0..M3 = 1,0,0,1.
                    Assert.Equal(new byte[] { 0x10, 0x01 }, m.ReadArray(MizDevice.M, 0, 4));
                    // WriteArray returns 0 here on success; bytes 0x01, 0x10 unpack high nibble
                    // first into M20..M23 = 0, 1, 1, 0.
                    Assert.Equal(0, m.WriteArray(MizDevice.M, 20, new byte[] { 0x01, 0x10 }));
                    Assert.Equal(new[] { false, true, true, false }, Enumerable.Range(20, 4).Select(a => plc.GetBit("M", a)));
                    // Word arrays come back low byte first: D50 = 0x0102 gives 0x02, 0x01.
                    Assert.Equal(new byte[] { 0x02, 0x01 }, m.ReadArray(MizDevice.D, 50, 2));
                    // Exactly one full 960-word request, with no zero-point request after it.
                    Assert.Equal(0, m.WriteArray(MizDevice.D, 1000, Enumerable.Repeat((byte)7, 1920).ToArray()));
                    // 1920 bytes are 960 words, D1000..D1959, so D1959 is the last word written
                    // and holds two 7 bytes.
                    Assert.Equal(0x0707, plc.GetWord("D", 1959));
                    // Timeset writes the current date and time as words from D200: the year lands
                    // in D200 and the day of the week in D206.
                    m.Timeset(MizDevice.D, 200);
                    Assert.Equal(DateTime.Now.Year, plc.GetWord("D", 200));
                    Assert.Equal((int)DateTime.Now.DayOfWeek, plc.GetWord("D", 206));
                }
                finally
                {
                    m.Disconnect();
                }
            }
        }

        [Fact]
        public void Serial_PollsAndWritesOnAPtyPairFromAnIniMap()
        {
            // Derives the port from the process id, so parallel runs are less likely to pick the
            // same symlink name.
            int port = 60000 + Process.GetCurrentProcess().Id % 5000;
            string link = Path.Combine(Environment.CurrentDirectory, "COM" + port);
            string map = Path.GetTempFileName();
            // The section header gives device and group name; S1 is D100, one word, format N,
            // watched, and M5 is bit M5.
            File.WriteAllText(map, "[D/SD]\nS1=100/1/N/*\n[M/SM]\nM5=5\n");
            using (var pty = new PtyPair())
            using (var plc = new McPlc())
            {
                // Removes a link left by an earlier run, so that ln -s can create it.
                File.Delete(link);
                Process.Start("ln", string.Format("-s {0} {1}", pty.A, link)).WaitForExit();
                plc.OpenSerial(pty.B);
                plc.SetWord("D", 100, 77);
                var m = new MizManager();
                m.Config.IsSerialComn = true;
                m.Config.Port = port;
                m.Config.MonitorInterval = 50;
                foreach (var g in new MizIniLoader().ReadFile(map)) m.AddGroup(g);
                var seen = new Seen(m);
                m.Connect();
                try
                {
                    seen.Wait("S1=77", "M5=OFF");
                    m.WriteWord("S1", 88);
                    m.WriteBit("M5", true);
                    seen.Wait("S1=88", "M5=ON");
                    Assert.Equal(88, plc.GetWord("D", 100));
                    Assert.True(plc.GetBit("M", 5));
                }
                finally
                {
                    // The symlink and the map file are removed only after Disconnect has closed
                    // the port.
                    m.Disconnect();
                    File.Delete(link);
                    File.Delete(map);
                }
            }
        }

        [Fact]
        public void MnetBoard_WithoutTheBoardDriverFailsCleanly()
        {
            var m = new MizManager();
            // No McPlc is started; board mode does not use a port at all.
            m.Config.IsMnetBoard = true;
            var d = Group("D", MizDevice.D);
            d.AddWordBlock("W1", 100, 1, "N", true);
            m.AddGroup(d);
            var seen = new Seen(m);
            m.Connect();
            try
            {
                // The failure arrives through OnLog, in a line naming mdfunc32, rather than as an
                // exception from Connect.
                seen.Wait("mdfunc32");
                Assert.False(m.IsConnected);
                m.WriteWord("W1", 1);                 // dropped with a warning, not thrown
            }
            finally
            {
                m.Disconnect();
            }
        }

        [Fact]
        public void Slmp_ReadWriteModelNameAndRemoteControl()
        {
            using (var plc = new McPlc())
            {
                plc.Listen(0);
                plc.SetWord("D", 10, 500);
                plc.SetBit("B", 3, true);
                // SlmpManager is set up the same way as MizManager and reports through the same
                // PFManager events that Seen subscribes to.
                var m = new SlmpManager();
                m.Config.Port = plc.Port;
                m.Config.MonitorInterval = 50;
                var d = new SlmpGroup { Name = "D", Device = SlmpDevice.D };
                d.AddWordBlock("SD10", 10, 1, "N", true);
                var b = new SlmpGroup { Name = "B", Device = SlmpDevice.B };
                b.AddBitBlock(new SlmpBitBlock { Name = "SB2", Address = 2 });
                b.AddBitBlock(new SlmpBitBlock { Name = "SB3", Address = 3 });
                m.AddGroup(d);
                m.AddGroup(b);
                var seen = new Seen(m);
                m.Connect();
                // The memory appender is registered after Connect because it only has to catch
                // what Control logs below; finally removes it by name.
                var log = new log4net.Appender.MemoryAppender { Name = "SLMPMEM" };
                LogUtils.Configure();
                LogUtils.AddAppender(log);
                try
                {
                    seen.Wait("SD10=500", "SB2=OFF", "SB3=ON");
                    m.WriteWord("SD10", 600);
                    m.WriteBit("SB2", true);
                    seen.Wait("SD10=600", "SB2=ON");
                    Assert.Equal(600, plc.GetWord("D", 10));

                    var odd = new MemoryBuffer();
                    // Five bytes, an odd count, for a word-array write.
                    odd.Append(1, 0, 2, 0, 3);
                    m.WriteArrW(SlmpDevice.ZR, 3000, odd);
                    // Reading six bytes back shows the fifth byte went out as the low byte of a
                    // third word whose high byte is zero.
                    Assert.Equal(new byte[] { 1, 0, 2, 0, 3, 0 }, m.ReadArrW(SlmpDevice.ZR, 3000, 6).ToBytes);
                    m.Timeset(SlmpDevice.D, 200);
                    // For SLMP, Timeset puts the month in D201.
                    Assert.Equal(DateTime.Now.Month, plc.GetWord("D", 201));

                    m.Control(SlmpManager.Mode.ModelName);
                    Assert.Contains(log.GetEvents(), e => e.RenderedMessage.Contains("TESTCPU"));
                    m.Control(SlmpManager.Mode.STOP);
                    Assert.False(plc.Running);
                    m.Control(SlmpManager.Mode.RUN);
                    Assert.True(plc.Running);
                    m.Control(SlmpManager.Mode.RESET);
                    Assert.Equal(0, plc.GetWord("D", 10));
                    Assert.True(m.IsConnected);
                }
                finally
                {
                    LogUtils.RemoveAppender("SLMPMEM");
                    m.Disconnect();
                }
            }
        }

        [Fact]
        public void Slmp_WithoutGroupsKeepsTheLinkAliveByLoopback()
        {
            using (var plc = new McPlc())
            {
                plc.Listen(0);
                var m = new SlmpManager();
                m.Config.Port = plc.Port;
                m.Connect();
                try
                {
                    // Polls for up to 8 seconds for two loopbacks, then asserts, so a timeout
                    // fails with a clear result.
                    var sw = Stopwatch.StartNew();
                    while (plc.Loopbacks < 2 && sw.ElapsedMilliseconds < 8000) Thread.Sleep(50);
                    Assert.True(plc.Loopbacks >= 2);
                    Assert.True(m.IsConnected);
                }
                finally
                {
                    m.Disconnect();
                }
            }
        }
    }
}
