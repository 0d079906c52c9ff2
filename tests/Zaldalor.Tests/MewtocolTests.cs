using System;
using System.Linq;
using log4net.Appender;
using Xunit;
using Zaldalor.Logging;
using Zaldalor.PLC;
using Zaldalor.PLC.Aromat;
using Zaldalor.PLC.FP2;
using Zaldalor.PLC.Map.Ini;
using Zaldalor.Stubs.AsciiPlc;
using Zaldalor.Tests.Support;
using Zaldalor.Utils;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    public class MewtocolTests
    {
        /// <summary>
        /// Connects, reports the first values, follows a change in the PLC memory, and writes a
        /// contact and a word that the memory then holds. Words are W1 (1 point, at wAddr) and W2
        /// (2 points, signed); bits B1 and B2 are bits 3 and A of R word rAddr.
        /// </summary>
        internal static void PollAndWrite(PFManager m, AsciiPlc plc, string dev, int wAddr, int rAddr)
        {
            plc[dev, wAddr] = 7;
            plc["R", rAddr] = 1 << 3;
            var ev = new PlcEvents(m);
            m.Connect();
            try
            {
                ev.Expect("W1=7");
                ev.Expect("B1=ON");
                plc[dev, wAddr] = 258;
                ev.Expect("W1=258");
                m.WriteBit("B2", true);
                ev.Expect("B2=ON");
                Assert.Equal(1 << 3 | 1 << 10, plc["R", rAddr]);
                m.WriteWord("W2", -70000);
                ev.Expect("W2=-70000");
                Assert.Equal(new[] { 0xEE90, 0xFFFE }, new[] { plc[dev, wAddr + 2], plc[dev, wAddr + 3] });
                m.WriteBit("B1", false);
                ev.Expect("B1=OFF");
                Assert.Equal(1 << 10, plc["R", rAddr]);
            }
            finally
            {
                m.Disconnect();
            }
        }

        private static string MapText(int wAddr, int rAddr)
        {
            return string.Format("[DT/W/W]\nW1={0}/1/N/*\nW2={1}/2/SI/*\n[WR/B/B]\nB1={2}.3\nB2={2}.A\n[DT/W/END]\nE=99999/1/N/*\n",
                wAddr, wAddr + 2, rAddr);
        }

        /// <summary>
        /// FP2 frames go to the PLC's unit (PlcNode 2), and a read ends at the last word asked for,
        /// so the last data register can be polled.
        /// </summary>
        [Fact]
        public void Fp2Manager_AgainstMewtocolPlc()
        {
            using (var plc = new MewtocolPlc { Station = 2 })
            {
                plc["D", 99999] = 5;
                var loader = new Fp2IniLoader();
                loader.ReadFile(OmronTests.Map(MapText(100, 10)));
                var m = new Fp2Manager();
                m.Config.Port = plc.Port;
                m.Config.MonitorInterval = 100;
                foreach (var name in new[] { "W", "B", "END" }) m.AddGroup(loader.GetGroup(name));
                var ev = new PlcEvents(m);
                PollAndWrite(m, plc, "D", 100, 10);
                ev.Expect("E=5");
            }
        }

        [Fact]
        public void MewManager_AgainstMewtocolPlc_DestinationStation()
        {
            using (var plc = new MewtocolPlc { Station = 7 })
            {
                var loader = new MewIniLoader();
                loader.ReadFile(OmronTests.Map(MapText(300, 30)));
                var m = new MewManager();
                m.Config.Port = plc.Port;
                m.Config.MonitorInterval = 100;
                m.AddGroup(loader.GetGroup("W"));
                m.AddGroup(loader.GetGroup("B"));
                m.Config.DestStation = 65;
                Assert.Equal("Dest station not 1~64", Assert.Throws<AssertException>(() => m.Connect()).Message);
                m.Config.DestStation = 7;
                PollAndWrite(m, plc, "D", 300, 30);
            }
        }

        /// <summary>
        /// Writes 'bad', which the PLC answers with an error, then good=value: the error is logged,
        /// only the good write is reported complete, and the link stays up.
        /// </summary>
        internal static void ErrorWriteThenGood(PFManager m, string bad, string good, int value, Func<string, bool> logged)
        {
            var log = new MemoryAppender { Name = "NAK" };
            LogUtils.Configure();
            LogUtils.AddAppender(log);
            int wrote = 0;
            m.OnWriteComplete += b => wrote++;
            var ev = new PlcEvents(m);
            m.Connect();
            try
            {
                PlcEvents.Until(() => m.IsConnected, "connected");
                m.WriteWord(bad, 1);
                m.WriteWord(good, value);
                ev.Expect(good + "=" + value);
                Assert.Equal(1, wrote);
                Assert.Contains(log.GetEvents(), e => logged(e.RenderedMessage));
            }
            finally
            {
                m.Disconnect();
                LogUtils.RemoveAppender("NAK");
            }
        }

        /// <summary>A NAK reply ("!60": address out of range) to a write, and to a read.</summary>
        [Fact]
        public void Fp2Manager_NakReplyIsAnError()
        {
            using (var plc = new MewtocolPlc { Station = 2 })
            {
                var loader = new Fp2IniLoader();
                loader.ReadFile(OmronTests.Map("[DT/W/W]\nOK=10/1/N/*\n[DT/W/X]\nBAD=99999/2/SI/*\n"));
                var m = new Fp2Manager();
                m.Config.Port = plc.Port;
                m.Config.MonitorInterval = 100;
                m.AddGroup(loader.GetGroup("W"));
                m.AddGroup(loader.GetGroup("X"));
                ErrorWriteThenGood(m, "BAD", "OK", 9, text => text.Contains("%02!60"));
            }
        }
    }
}
