using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using Zaldalor.PLC;
using Zaldalor.PLC.EIP;
using Zaldalor.PLC.EIP.Model;
using Zaldalor.PLC.F3LE;
using Zaldalor.PLC.GP;
using Zaldalor.PLC.Map.Ini;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.X8;
using Zaldalor.PLC.X8.Model;
using Zaldalor.Stubs.EipGpX8;
using Zaldalor.Tests.Support;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    /// <summary>The EtherNet/IP (PCCC), GP panel and X8 drivers against their stand-ins.</summary>
    public class EipGpX8Tests
    {
        private const int N = 0x89;

        /// <summary>
        /// Each word spec reads "name/address/points", so "E2/700/2" becomes block E2 over words
        /// 700 and 701 of N7.
        /// </summary>
        private static EipManager Eip(EipPlc plc, params string[] words)
        {
            var m = new EipManager();
            m.Config.Port = plc.Port;
            m.Config.MonitorInterval = 100;
            // The group's name is the file number: N7.
            var g = new EipGroup { Name = "7", Device = EipDevice.N };
            foreach (var w in words)
            {
                var p = w.Split('/');
                g.AddWordBlock(p[0], int.Parse(p[1]), int.Parse(p[2]), "N", true);
            }
            m.AddGroup(g);
            return m;
        }

        [Fact]
        public void EipManager_PollsEveryRunOfAGroup_WritesReadBack()
        {
            var plc = new EipPlc(0);
            plc.Files[7, N, 10] = 7;
            plc.Files[7, N, 700] = 9;
            // 700 lies past the split gap from 10: the group reads in two runs.
            var m = Eip(plc, "E1/10/1", "E2/700/2");
            // Words 999 and 1000 of N9: the file ends at 999, so the controller answers STS 50.
            var past = new EipGroup { Name = "9", Device = EipDevice.N };
            past.AddWordBlock("E3", 999, 2, "N", true);
            // A write-only block over the same two out-of-range words as E3, so both a read and a
            // write get refused.
            past.AddWordBlock(new EipWordBlock { Name = "OUT", Address = 999, Point = 2, Format = "N", IsWriteOnly = true });
            m.AddGroup(past);
            var seen = new List<string>();
            m.OnWriteComplete += b => { lock (seen) seen.Add(b.Name); };
            m.OnWordChanged += w => { lock (seen) seen.Add(w.Name); };
            var ev = new PlcEvents(m);
            m.Connect();
            try
            {
                ev.Expect("E1=7");
                ev.Expect("E2=9");
                plc.Files[7, N, 10] = 300;
                ev.Expect("E1=300");
                m.WriteWord("OUT", 5);
                // 70000 does not fit one word: it is 65536 + 4464, so word 700 receives 4464
                // (70000 & 0xFFFF) and word 701 receives 1, low word first.
                m.WriteWord("E2", 70000);
                ev.Expect("E2=70000");
                // Neither the refused write nor the refused read is taken as done.
                lock (seen) Assert.DoesNotContain(seen, n => n == "OUT" || n == "E3");
                Assert.Equal(new[] { 70000 & 0xFFFF, 1 }, new int[] { plc.Files[7, N, 700], plc.Files[7, N, 701] });
                Assert.Equal(0, plc.Refused);
            }
            finally
            {
                m.Disconnect();
                plc.Stop();
            }
        }

        [Fact]
        public void EipManager_AfterTheControllerHangsUp_ClosesAndRegistersNewSessionAndConnection()
        {
            var plc = new EipPlc(0);
            plc.Files[7, N, 30] = 5;
            var m = Eip(plc, "E1/30/1");
            var ev = new PlcEvents(m);
            m.Connect();
            try
            {
                ev.Expect("E1=5");
                Assert.Equal(1, plc.Sessions);
                // The driver reads an end of stream: it must drop the socket and start over.
                plc.Hangup();
                PlcEvents.Until(() => plc.Sessions == 2, "a second session");
                plc.Files[7, N, 30] = 6;
                // The stand-in refuses frames with the old session handle or connection ID.
                ev.Expect("E1=6");
                Assert.Equal(0, plc.Refused);
            }
            finally
            {
                m.Disconnect();
                plc.Stop();
            }
        }

        /// <summary>
        /// OmronTests.Map turns the text into a map file. The third part of each section header
        /// names the group, so "[SIO/W/GW]" adds group GW.
        /// </summary>
        private static GpManager Gp(GpPanel panel, string map)
        {
            var loader = new GpIniLoader();
            loader.ReadFile(OmronTests.Map(map));
            var m = new GpManager();
            m.Config.Port = panel.Port;
            m.Config.MonitorInterval = 100;
            foreach (var s in map.Split('\n').Where(l => l.StartsWith("[")))
                m.AddGroup(loader.GetGroup(s.Trim('[', ']').Split('/')[2]));
            return m;
        }

        [Fact]
        public void GpManager_PollsBitsAndWords_WritesReadBack_DisconnectStopsIt()
        {
            var panel = new GpPanel(0);
            panel[100] = 7;
            // Word 20 with bit 4 set makes GB1 (20.4) read ON. GB2 is "20.A", hex bit 10, so after
            // it is written the word holds 1 << 4 | 1 << 10, and once GB1 is cleared only 1 << 10
            // remains.
            panel[20] = 1 << 4;
            var m = Gp(panel, "[SIO/W/GW]\nGW1=100/1/N/*\n[SIO/B/GB]\nGB1=20.4\nGB2=20.A\n");
            var ev = new PlcEvents(m);
            m.Connect();
            try
            {
                ev.Expect("GW1=7");
                ev.Expect("GB1=ON");
                panel[100] = 258;
                ev.Expect("GW1=258");
                m.WriteBit("GB2", true);
                ev.Expect("GB2=ON");
                Assert.Equal(1 << 4 | 1 << 10, panel[20]);
                m.WriteBit("GB1", false);
                ev.Expect("GB1=OFF");
                Assert.Equal(1 << 10, panel[20]);
                m.WriteWord("GW1", 42);
                ev.Expect("GW1=42");
                Assert.Equal(42, panel[100]);
            }
            finally
            {
                m.Disconnect();
            }
            // The first sleep lets any request already in flight finish. An unchanged request
            // count over the next 600 ms shows that Disconnect stopped polling.
            Thread.Sleep(300);
            int n = panel.Requests;
            Thread.Sleep(600);
            Assert.Equal(n, panel.Requests);
            panel.Stop();
        }

        [Fact]
        public void GpManager_HighWordAndCharacterFirst_RunsReadAtTheirOffsets()
        {
            var panel = new GpPanel(0);
            panel[102] = 1;
            panel[103] = 2;
            panel[1000] = 11;
            // 1000 lies past the split gap: a second request, its words placed by address.
            var m = Gp(panel, "[SIO/W/GW]\nGW2=102/2/N/*\nGW3=1000/1/N/*\nGW4=200/2/A/*\n");
            var ev = new PlcEvents(m);
            m.Connect();
            try
            {
                // Words 102 and 103 hold 1 and 2, giving 1 * 65536 + 2 = 65538, so the first word
                // is the high word. Writing 0x00020001 therefore puts 2 at 102 and 1 at 103.
                ev.Expect("GW2=65538");
                ev.Expect("GW3=11");
                m.WriteWord("GW2", 0x00020001);
                ev.Expect("GW2=131073");
                Assert.Equal(new[] { 2, 1 }, new int[] { panel[102], panel[103] });
                // Text too: the first character of each word in its high byte.
                m.WriteWord("GW4", "WXYZ");
                ev.Expect("GW4=WXYZ");
                Assert.Equal('W' << 8 | 'X', panel[200]);
            }
            finally
            {
                m.Disconnect();
                panel.Stop();
            }
        }

        [Fact]
        public void YokIniLoader_HexAddresses_BitOrWordByDevice()
        {
            var loader = new YokIniLoader();
            // Addresses are hex: "1A" gives 0x1A = 26 and "10" gives 0x10 = 16. The lower-case "d"
            // still maps to YokDevice.D. The trailing "*" ends up as IsWatch on the word block,
            // and "R" as IsAutoOff on the bit block.
            loader.ReadFile(OmronTests.Map("[d/DW/x]\nYW=1A/2/SI/*\n[M/MB]\nYB=10/R\n"));
            var w = (WordBlock)loader.GetGroup("DW").BlockList.Single();
            Assert.Equal(new object[] { YokDevice.D, false, 0x1A, 2, true },
                new object[] { w.Device, loader.GetGroup("DW").IsBit, w.Address, w.Point, w.IsWatch });
            var b = (BitBlock)loader.GetGroup("MB").BlockList.Single();
            Assert.Equal(new object[] { true, 0x10, true }, new object[] { loader.GetGroup("MB").IsBit, b.Address, b.IsAutoOff });
        }

        private static X8Manager X8(X8Plc plc)
        {
            var m = new X8Manager();
            m.Config.Port = plc.Port;
            m.Config.MonitorInterval = 100;
            return m;
        }

        [Fact]
        public void X8Manager_PollsBitsAndWords_WritesReadBack()
        {
            var plc = new X8Plc(0);
            plc.Files[7, N, 10] = 7;
            plc.Files[7, N, 20] = 1 << 3;
            var m = X8(plc);
            var loader = new X8IniLoader();
            // [G] names data table N7 for the groups that follow. XB1 is bit 3 of word 20 and XB2
            // is bit 9, so after XB2 is set and XB1 cleared the word holds 1 << 9.
            foreach (var g in loader.ReadFile(OmronTests.Map("[G]\nDataTable=N7\n[B]\nXB1=20.3\nXB2=20.9\n[W]\nXW1=10/1/N/*\nXW2=12/2/N/*\n")))
                m.AddGroup(g);
            var ev = new PlcEvents(m);
            m.Connect();
            try
            {
                ev.Expect("XW1=7");
                ev.Expect("XB1=ON");
                plc.Files[7, N, 10] = 258;
                ev.Expect("XW1=258");
                m.WriteBit("XB2", true);
                ev.Expect("XB2=ON");
                m.WriteBit("XB1", false);
                ev.Expect("XB1=OFF");
                Assert.Equal(1 << 9, plc.Files[7, N, 20]);
                m.WriteWord("XW2", 70000);
                ev.Expect("XW2=70000");
                Assert.Equal(new[] { 70000 & 0xFFFF, 1 }, new int[] { plc.Files[7, N, 12], plc.Files[7, N, 13] });
            }
            finally
            {
                m.Disconnect();
                plc.Stop();
            }
        }

        [Fact]
        public void X8Manager_FramesEndInCrc16_AWriteRefusedWithAnErrorStatusKeepsTheLinkInStep()
        {
            var plc = new X8Plc(0);
            plc.Files[7, N, 10] = 7;
            var m = X8(plc);
            // Built in code rather than from a map, so a write-only block can be added next to the
            // watched one.
            var g = new X8Group { Name = "XW", Device = X8Device.N, DataTable = "N7" };
            g.AddWordBlock("XW1", 10, 1, "N", true);
            // Words 999 and 1000: the file ends at 999, so the controller answers STS 40.
            g.AddWordBlock(new X8WordBlock { Name = "OUT", Address = 999, Point = 2, Format = "N", IsWriteOnly = true });
            m.AddGroup(g);
            var wrote = new List<string>();
            m.OnWriteComplete += b => { lock (wrote) wrote.Add(b.Name); };
            var ev = new PlcEvents(m);
            m.Connect();
            try
            {
                ev.Expect("XW1=7");
                // Read of N7:10, one word: Dst 1 Src 0 00 n | 02 00 TNS 94 size file type FF addr 00 | CRC LE.
                byte[] first;
                lock (plc.Frames) first = plc.Frames[0];
                Assert.Equal(new byte[] { 1, 0, 0, 12, 2, 0, 0, 0, 0x94, 2, 7, N, 0xFF, 10, 0, 0, 0xCE, 0xBA }, first);
                m.WriteWord("OUT", 5);
                m.WriteWord("XW1", 42);
                // The refused OUT write must not leave the link out of step: the XW1 write that
                // follows it still completes, and only XW1 is reported through OnWriteComplete.
                ev.Expect("XW1=42", 5000);
                lock (wrote) Assert.Equal(new[] { "XW1" }, wrote.ToArray());
            }
            finally
            {
                m.Disconnect();
                plc.Stop();
            }
        }
    }
}
