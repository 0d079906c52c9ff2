/*
 * Exercises the core utilities one by one: logging to console and to daily files, the TCP
 * connector in passive and active mode, UDP, a serial link over a pseudo-terminal pair, the timer
 * helpers, ini parsing and the licence check. Most tests bind to free loopback ports or temp
 * files, so they can run side by side. Tests with background work wait on events or sleeps before
 * asserting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zaldalor.Concurrent;
using Zaldalor.Dongle;
using Zaldalor.IO;
using Zaldalor.Logging;
using Zaldalor.Quartz;
using Zaldalor.TCP;
using Zaldalor.Tests.Support;
using Zaldalor.UDP;
using Zaldalor.Utils.Win32;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    public class CoreTests
    {
        [Fact]
        public void Logging_ConsoleAndDailyFileAppender()
        {
            string dir = Path.Combine(Path.GetTempPath(), "log" + Guid.NewGuid().ToString("N"));
            LogUtils.Configure();
            LogUtils.AddAppender(LogUtils.CreateConsoleAppender("C1"));
            // Set by the appender once its file exists, so the test reads the file only after it
            // has been created, waiting at most 5 s.
            var opened = new ManualResetEventSlim();
            var fa = new FileAppender { Name = "F1", File = Path.Combine(dir, "%d", "CIM.log") };
            fa.OnFileOpened += f => opened.Set();
            LogUtils.AddAppender(fa);
            try
            {
                // With an argument, "{0}" is filled in and "{{as is}}" collapses to "{as is}",
                // while the next message, which has no arguments, keeps its braces unchanged; both
                // results are checked below.
                Logger.GetLogger().I("hello {0} {{as is}}", "log");
                Logger.GetLogger().W("braces {kept} as is");
                Assert.True(opened.Wait(5000));
                LogUtils.RemoveAppender("F1");
                // A folder per day, and in it the file with the date pattern appended.
                string day = Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd"));
                string text = File.ReadAllText(Directory.GetFiles(day, "CIM.log*").Single());
                Assert.Contains("hello log {as is}", text);
                Assert.Contains("braces {kept} as is", text);
            }
            finally
            {
                // The finally block removes both appenders again, so a failed assertion does not
                // leave them on the shared log setup; by then F1 may already have been removed.
                LogUtils.RemoveAppender("F1");
                LogUtils.RemoveAppender("C1");
            }
        }

        [Fact]
        public void Tcp_PassiveAndActiveRoundTrip()
        {
            int port = FreePort.Tcp();
            var server = new TcpConnector();
            var states = new System.Collections.Concurrent.ConcurrentQueue<string>();
            server.OnTcpStateChanged += s => states.Enqueue(s);
            // A passive Connect blocks until a client arrives, so it runs on its own thread. The
            // 300 ms sleep gives it time to start listening, and the Join afterwards proves it
            // returned.
            var th = ThreadUtils.Invoke(() => server.Connect(new TcpComm { Active = false, PortNo = port, RetryCnt = 1, T5 = 5, T6 = 5 }));
            var client = new TcpConnector();
            Thread.Sleep(300);
            client.Connect(new TcpComm { Active = true, Ip = "127.0.0.1", PortNo = port, RollCnt = 1, RetryCnt = 3, T5 = 2, T6 = 5 });
            Assert.True(client.Connected);
            Assert.True(th.Join(5000));
            Assert.True(server.Connected);

            // Written big-endian as bytes 1,2,3,4 and read back as the same int. ReadUntilAscii
            // returns "hi" without the ';' terminator.
            client.WriteBeInt(0x01020304);
            client.WriteAscii("hi;");
            Assert.Equal(0x01020304, server.ReadBeInt());
            Assert.Equal("hi", server.ReadUntilAscii((byte)';'));
            server.WriteFlush(new byte[] { 7, 8, 9 });
            var mb = client.ReadBuf(3);
            Assert.Equal(new byte[] { 7, 8, 9 }, mb.ToBytes);
            Assert.Contains(states, s => s.Contains("LISTENING"));
            client.CloseSocket();
            server.CloseSocket();
            Assert.False(client.Connected);
        }

        [Fact]
        public void Tcp_ActiveConnectToNothingFails()
        {
            var client = new TcpConnector();
            // No one listens on the fresh port, so one roll with one retry leaves the client
            // unconnected, and a later write throws AssertException.
            client.Connect(new TcpComm { Active = true, Ip = "127.0.0.1", PortNo = FreePort.Tcp(), RollCnt = 1, RetryCnt = 1, T5 = 1500 });
            Assert.False(client.Connected);
            Assert.Throws<Zaldalor.Utils.AssertException>(() => client.WriteAscii("x"));
        }

        [Fact]
        public void Udp_RoundTrip()
        {
            var server = new UdpNet { Port = FreePort.Tcp() };
            server.Listen(3000);
            var client = new UdpNet { IpAddress = "127.0.0.1", Port = server.Port };
            client.Connect(3000);
            try
            {
                client.Send(new byte[] { 1, 2, 3 });
                Assert.Equal(new byte[] { 1, 2, 3 }, server.Receive(3));
                // Reply goes back to the sender of the datagram the server last received.
                server.Reply(new byte[] { 4, 5 });
                Assert.Equal(new byte[] { 4, 5 }, client.Receive(2));

                // The older client returns only the bytes of the datagram.
                var old = new UdpClient();
                old.Config.IpAddress = "127.0.0.1";
                old.Config.Port = server.Port;
                old.Open();
                old.Socket.ReceiveTimeout = 3000;
                old.Send(new byte[] { 6 });
                server.Receive(1);
                server.Reply(new byte[] { 7, 8 });
                Assert.Equal(new byte[] { 7, 8 }, old.Receive(16));
                old.Socket.Close();
            }
            finally
            {
                client.QuietClose();
                server.QuietClose();
            }
            // Closed, not only shut down.
            Assert.Throws<ObjectDisposedException>(() => client.Send(new byte[] { 1 }));
            Assert.Throws<ObjectDisposedException>(() => server.ReceiveAll());
        }

        [Fact]
        public void Serial_RoundTripOverPtyPair()
        {
            // The two ends are linked, so bytes written on port A arrive on port B and back.
            using (var pty = new PtyPair())
            {
                var a = new SerialComm { PortName = pty.A, BaudRate = 9600 };
                var b = new SerialComm { PortName = pty.B, BaudRate = 9600 };
                a.Open();
                b.Open();
                try
                {
                    a.Write(new byte[] { 0x02, 0x41, 0x03 });
                    // ReadUntil returns the bytes before 0x03 and drops the terminator itself.
                    Assert.Equal(new byte[] { 0x02, 0x41 }, b.ReadUntil(0x03));
                    b.WriteBeShort(0x1234);
                    Assert.Equal(0x1234, a.ReadBeShort());
                    b.ReadTimeout = 300;
                    // Nothing more was sent, so a one-byte read with a 300 ms timeout must fail
                    // with a TimeoutException or a subtype of it.
                    Assert.ThrowsAny<TimeoutException>(() => b.ReadBytes(1));
                }
                finally
                {
                    a.QuietClose();
                    b.QuietClose();
                }
            }
        }

        [Fact]
        public void Timers_OnceRepeatAndTemplate()
        {
            var once = new ManualResetEventSlim();
            TimerUtils.Once(50, () => once.Set());
            Assert.True(once.Wait(3000));

            int ticks = 0;
            var cb = new CbTimer();
            // At a 30 ms period, 400 ms could give about 13 ticks, so requiring at least 3 leaves
            // slack for a slow machine. The count must then stay the same for 200 ms after Stop.
            cb.Repeat(() => Interlocked.Increment(ref ticks), 30);
            Thread.Sleep(400);
            cb.Stop();
            int seen = ticks;
            Assert.True(seen >= 3, "repeat ticks " + seen);
            Thread.Sleep(200);
            Assert.Equal(seen, ticks);

            var tt = new TimerTemplate<long, string>();
            var fired = new System.Collections.Concurrent.ConcurrentQueue<string>();
            tt.OnTimeout += (id, v) => fired.Enqueue(id + v);
            // Id 1 fires after 100 ms and enqueues "1a". Id 2 is stopped before it fires: its
            // first Stop returns "b" and the second returns null.
            tt.StartOnce(100, 1, "a");
            tt.StartOnce(10000, 2, "b");
            Assert.True(tt.HasId(2));
            Assert.Equal("b", tt.Stop(2));
            Assert.Null(tt.Stop(2));
            Thread.Sleep(600);
            Assert.Equal(new[] { "1a" }, fired.ToArray());
            Assert.False(tt.HasId(1));
            tt.StartOnce(10000, 3, "c");
            // StopAll cancels id 3, so after 300 ms the queue still holds only "1a".
            tt.StopAll();
            Thread.Sleep(300);
            Assert.Single(fired);
        }

        [Fact]
        public void Ini_SectionsKeysAndValues()
        {
            string path = Path.GetTempFileName();
            // Section and key lookups below ignore case ("GROUP1", "name"), and "Value 1" loses
            // its padding. An empty value stays "" rather than the default, and a missing section
            // gives an empty key list. Section names keep the case they were written in.
            File.WriteAllText(path, "; comment\n[Group1]\n Name = Value 1 \nB=2\n\n[group2]\nX=\n");
            var ini = new Win32IniUtils { FileName = path };
            Assert.Equal(new[] { "Group1", "group2" }, ini.GetSectionNames());
            Assert.Equal(new[] { "Name", "B" }, ini.GetKeyNames("GROUP1"));
            Assert.Equal("Value 1", ini.GetString("group1", "name", "d"));
            Assert.Equal("", ini.GetString("group2", "X", "d"));
            Assert.Equal("d", ini.GetString("group2", "none", "d"));
            Assert.Empty(ini.GetKeyNames("missing"));
        }

        [Fact]
        public void Licence_NotLicensedHere_RunsAsTrial()
        {
            Assert.False(License.Permit());
            bool ended = false;
            // With no licence present, IsLicensed returns false and does not call the end callback
            // at once.
            Assert.False(Defender.IsLicensed(() => ended = true));
            Assert.False(ended);
        }
    }
}
