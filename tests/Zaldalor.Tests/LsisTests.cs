/*
 * Tests LsManager in two ways. One pair of managers shares a VPFServer, and each sees the other's
 * writes as change events. A second manager talks to a bare TcpListener whose capture thread
 * records each frame and sends canned replies. The captured GLOFA read and write frames are then
 * checked byte by byte, and a rejected write must reach the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using log4net.Appender;
using Xunit;
using Zaldalor.Logging;
using Zaldalor.PLC.LSIS.Enums;
using Zaldalor.PLC.LSIS;
using Zaldalor.PLC.Map;
using Zaldalor.PLC.Map.Ini;
using Zaldalor.PLC.VPF;
using Zaldalor.Tests.Support;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    public class LsisTests
    {
        /// <summary>
        /// Builds a manager on the given port from an INI map: LW1 is one unsigned point at 100,
        /// and LW2 is two signed points at 102. LB1 and LB2 are bits 3 and A of 20. An alarm group
        /// for id 3005 on device M is added, and the manager polls every 100 ms.
        /// </summary>
        private static LsManager Manager(int port)
        {
            var loader = new LsisIniLoader();
            loader.ReadFile(OmronTests.Map("[D/W/LW]\nLW1=100/1/N/*\nLW2=102/2/SI/*\n[M/B/LB]\nLB1=20.3\nLB2=20.A\n"));
            var m = new LsManager();
            m.Config.Port = port;
            m.Config.MonitorInterval = 100;
            m.AddGroup(loader.GetGroup("LW"));
            m.AddGroup(loader.GetGroup("LB"));
            m.AddGroup(AlarmMapUtils.MakeLsGroup(new[] { 3005 }, LsDevice.M));
            return m;
        }

        /// <summary>
        /// Two managers on the virtual PLC: what one writes (words by byte address, bits by XGT
        /// bit number, an alarm id 3005 as word 30 bit 5) the other polls as change events; the
        /// read replies count both clients.
        /// </summary>
        [Fact]
        public void LsManager_AgainstVpfServer()
        {
            // File.Delete does nothing when a file is absent, so this runs safely on a clean
            // directory.
            File.Delete("L.map");
            File.Delete("D.map");
            int port = FreePort.Tcp();
            new VPFServer { PortNo = port }.Init();
            LsManager m1 = Manager(port), m2 = Manager(port);
            // Events are watched on m1 only, so each write by m2 must come back through m1's
            // polling.
            var ev = new PlcEvents(m1);
            try
            {
                // The server takes one client at a time and listens again a second later.
                m1.Connect();
                PlcEvents.Until(() => m1.IsConnected, "first client");
                // Waits past the one-second gap before the server listens again.
                System.Threading.Thread.Sleep(1500);
                m2.Connect();
                // The longer 25-second limit allows for the second connection, and m1's count must
                // include both clients.
                PlcEvents.Until(() => m2.IsConnected && m1.VPFActiveClientCount == 2, "two clients", 25000);
                m2.WriteWord("LW1", 7);
                ev.Expect("LW1=7");
                // -70000 does not fit in 16 bits, so it needs both of LW2's points.
                m2.WriteWord("LW2", -70000);
                ev.Expect("LW2=-70000");
                m2.WriteBit("LB2", true);
                ev.Expect("LB2=ON");
                // LB1 shares word 20 with LB2, so it staying off shows the write changed bit A
                // alone.
                Assert.False(m1.ReadBit("LB1").IsBitOn);
                m2.WriteBit("LB2", false);
                ev.Expect("LB2=OFF");
                m2.WriteBit("ALARM_03005", true);
                ev.Expect("ALARM_03005=ON");
                // This checks the reverse direction by reading directly instead of waiting for an
                // event.
                m1.WriteWord("LW1", 300);
                PlcEvents.Until(() => m2.ReadWord("LW1").Value == "300", "LW1 read back");
            }
            finally
            {
                m1.Disconnect();
                m2.Disconnect();
            }
        }
    
        /// <summary>
        /// Takes the frames of one client (20-byte header, then the body whose length the header
        /// holds) and answers reads with zero data and writes with status 'status', code 4.
        /// </summary>
        private static List<byte[]> Capture(TcpListener l, int status)
        {
            // Shared between the capture thread and the test thread, so every access takes a lock
            // on it.
            var frames = new List<byte[]>();
            new Thread(() =>
            {
                using (var c = l.AcceptTcpClient())
                {
                    var s = c.GetStream();
                    // The loop ends when the client disconnects and Read or Write throws
                    // IOException; being a background thread, it does not keep the test process
                    // alive.
                    try
                    {
                        while (true)
                        {
                            byte[] head = Read(s, 20);
                            // Header bytes 16 and 17 hold the body length, low byte first; for
                            // example 0x0C, 0x00 means 12 bytes follow.
                            byte[] frame = head.Concat(Read(s, head[16] | head[17] << 8)).ToArray();
                            lock (frames) frames.Add(frame);
                            // A frame whose byte 20 is 'T' gets 32 zero bytes plus the
                            // little-endian count in its last two bytes, so one ending 2, 0 gets
                            // 34. Any other frame gets 30 bytes.
                            byte[] reply = frame[20] == 'T' ? new byte[32 + (frame[frame.Length - 2] | frame[frame.Length - 1] << 8)] : new byte[30];
                            // 10 in byte 16 is the reply's own body length, 30 minus the 20-byte
                            // header, which matches how this capture reads lengths.
                            if (frame[20] == 'X') { reply[16] = 10; reply[26] = (byte)status; reply[28] = 4; }
                            s.Write(reply, 0, reply.Length);
                        }
                    }
                    catch (IOException) { }
                }
            }) { IsBackground = true }.Start();
            return frames;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until n bytes arrive. A
        /// return of 0 means the peer closed, and that becomes an IOException.
        /// </summary>
        private static byte[] Read(Stream s, int n)
        {
            var bs = new byte[n];
            for (int got = 0, k; got < n; got += k)
            {
                k = s.Read(bs, got, n - got);
                if (k <= 0) throw new IOException("closed");
            }
            return bs;
        }

        /// <summary>
        /// GLOFA frames: "LGIS-GLOFA" header summed into its last byte, byte addresses for reads,
        /// word address plus hex bit index for a bit write; a write NAK is logged with its text.
        /// </summary>
        [Fact]
        public void LsManager_GlofaFramesAndWriteNak()
        {
            // Removed by this name in the finally, so later tests do not collect into it.
            var log = new MemoryAppender { Name = "LS" };
            LogUtils.Configure();
            LogUtils.AddAppender(log);
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // Status 1 makes every write reply a rejection.
            var frames = Capture(l, 1);
            var loader = new LsisIniLoader();
            loader.ReadFile(OmronTests.Map("[M/B/G]\nGB=12.A\n"));
            var m = new LsManager();
            m.Config.CommType = CommType.GLOFA;
            m.Config.Port = ((IPEndPoint)l.LocalEndpoint).Port;
            m.Config.MonitorInterval = 100;
            m.AddGroup(loader.GetGroup("G"));
            m.Connect();
            try
            {
                PlcEvents.Until(() => m.IsConnected, "connected");
                m.WriteBit("GB", true);
                Func<byte[], bool> isWrite = f => f[20] == 'X';
                // Needs at least one write frame and at least one non-write frame before checking
                // either.
                PlcEvents.Until(() => { lock (frames) return frames.Any(isWrite) && !frames.All(isWrite); }, "read and write frames");
                byte[] read, write;
                lock (frames)
                {
                    read = frames.First(f => !isWrite(f));
                    write = frames.First(isWrite);
                }
                Assert.Equal("LGIS-GLOFA", Encoding.ASCII.GetString(read, 0, 10));
                // Byte 19 is the sum of bytes 0 to 18 kept to its low 8 bits.
                Assert.Equal(read.Take(19).Sum(b => b) & 0xFF, read[19]);
                // GB is word 12, read at byte address 12 × 2 = 24.
                Assert.Equal("%MB0000024", Encoding.ASCII.GetString(read, 30, 10));
                // The read frame ends with the little-endian value 2 right after the address.
                Assert.Equal(new byte[] { 2, 0 }, read.Skip(40));
                Assert.Equal(write.Take(19).Sum(b => b) & 0xFF, write[19]);
                // The write addresses word 12 and then bit A in hex.
                Assert.Equal("%MX000012A", Encoding.ASCII.GetString(write, 30, 10));
                // These are the closing bytes of the write frame for WriteBit(true).
                Assert.Equal(new byte[] { 1, 0, 1 }, write.Skip(40));
                // The rejection arrives only in reply to the write, so this waits for its text in
                // the log.
                PlcEvents.Until(() => log.GetEvents().Any(e => e.RenderedMessage.EndsWith("'Device address out of range'")), "NAK logged");
            }
            finally
            {
                m.Disconnect();
                l.Stop();
                // Detaches the appender so other tests do not feed it.
                LogUtils.RemoveAppender("LS");
            }
        }
    }
}
