/*
 * Covers the shared PLC engine through OmManager and FinsManager against the FinsServer tester.
 * The scenarios are writes while disconnected, auto-off bits, waits for a change, group reloading
 * while polling, MultiFpc name routing, and BioManager change filtering. Other tests check how
 * groups cut their blocks into the address runs read per request, how the Omron INI loader parses
 * maps and rejects bad lines, and how XLS definitions become blocks. All of them use the tester's
 * process-wide memory through MapUtils, each at its own addresses.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zaldalor.BIO;
using Zaldalor.OmronTester;
using Zaldalor.PLC;
using Zaldalor.PLC.FINS;
using Zaldalor.PLC.Map.Ini;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Omron;
using Zaldalor.PLC.Omron.Model;
using Zaldalor.PLC.XLS;
using Zaldalor.Tests.Support;
using Zaldalor.Utils;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    public class PlcEngineTests
    {
        /// <summary>
        /// Loads the map text through a temp file and adds the named groups to a new OmManager on
        /// the tester's port.
        /// </summary>
        private static OmManager Om(int port, string map, params string[] groups)
        {
            var loader = new OmronIniLoader();
            loader.ReadFile(OmronTests.Map(map));
            var m = new OmManager();
            m.Config.Port = port;
            m.Config.MonitorInterval = 100;
            foreach (var g in groups) m.AddGroup(loader.GetGroup(g));
            return m;
        }

        [Fact]
        public void PFManager_AutoOffWaitForChangeAndDisconnectedWrite()
        {
            var server = OmronTests.Server();
            // AO is CIO 320.0 marked /R, the auto-off flag, and EB is 320.1.
            var m = Om(server.Port, "[D/W/EW]\nEW=2300/1/N/*\n[CIO/B/EB]\nAO=320.0/R\nEB=320.1\n", "EW", "EB");
            // Not connected: writes are dropped with a warning, nothing reaches the PLC.
            m.WriteWord("EW", 5);
            m.WriteBit("EB", true);
            Assert.Equal(new byte[] { 0, 0 }, MapUtils.ReadMemory(0x82, 2300, 1));
            Assert.False(OmronTests.BitOf(0xB0, 320, 1));

            var ev = new PlcEvents(m);
            var scans = new System.Collections.Concurrent.ConcurrentQueue<PLC.Support.MapScan>();
            // MapScan records are queued from the collection callback so their order can be
            // checked.
            m.OnCollected += scans.Enqueue;
            m.Connect();
            try
            {
                ev.Expect("AO=OFF");
                // The first collection is numbered 1 and is the one flagged first.
                PlcEvents.Until(() => scans.Count >= 2, "two collections");
                Assert.Equal("1:True 2:False", string.Join(" ", scans.Take(2).Select(x => x.CollectNo + ":" + x.FirstCollect)));
                // An auto-off bit seen ON is written OFF again by the manager.
                MapUtils.WriteBitMemory(0xB0, 320, 0, true);
                ev.Expect("AO=ON");
                ev.Expect("AO=OFF");
                Assert.False(OmronTests.BitOf(0xB0, 320, 0));

                // The word becomes 5 two seconds from now, while the wait below blocks for up to 8
                // seconds.
                var later = Task.Run(() => { Thread.Sleep(2000); MapUtils.WriteWordMemory(0x82, 2300, new byte[] { 0, 5 }); });
                var wait = Task.Run(() => m.WaitChgWord("EW", 5, 8000));
                // The pause lets the first waiter register before the second call is made.
                Thread.Sleep(800);
                // One waiter per name: a second one is refused and the first still wakes.
                Assert.Throws<AssertException>(() => m.WaitChgWord("EW", 6, 100));
                Assert.True(wait.Result);
                // The word already holds 5, so this wait returns true at once; 77 never comes, so
                // the next wait returns false after 300 ms.
                Assert.True(m.WaitChgWord("EW", 5, 100));
                Assert.False(m.WaitChgWord("EW", 77, 300));

                // EB is set 300 ms later, while WaitChgBit blocks.
                Task.Run(() => { Thread.Sleep(300); MapUtils.WriteBitMemory(0xB0, 320, 1, true); });
                Assert.True(m.WaitChgBit("EB", true, 5000));

                // A bit-type word added by ReloadGroup while polling reports its bits, and
                // reloading it again and again does not stop the polling.
                MapUtils.WriteWordMemory(0x82, 2310, new byte[] { 0, 1 });
                var nw = new OmGroup { Name = "NW", Device = OmDevice.D };
                // BitType reports each bit of the word under its own name, BT.0, BT.1 and so on;
                // the word holds 1, so bit 0 is ON and bit 1 is OFF.
                nw.AddWordBlock(new OmWordBlock { Name = "BT", Address = 2310, IsWatch = true, BitType = true });
                m.ReloadGroup(nw);
                ev.Expect("BT.0=ON");
                ev.Expect("BT.1=OFF");
                // Reloads the group repeatedly for three seconds, then requires more than two
                // further collections.
                for (var until = DateTime.Now.AddSeconds(3); DateTime.Now < until;) m.ReloadGroup(nw);
                int n = scans.Count;
                PlcEvents.Until(() => scans.Count > n + 2, "collections after reloads");
            }
            finally
            {
                m.Disconnect();
                server.Stop();
            }
        }

        /// <summary>
        /// Takes address and point count in pairs: Words(700, 1, 100, 1) makes w0 at 700 and w2 at
        /// 100.
        /// </summary>
        private static FinsGroup Words(params int[] addressPoint)
        {
            var g = new FinsGroup { Name = "G", Device = FinsDevice.D };
            for (int i = 0; i < addressPoint.Length; i += 2)
                g.AddWordBlock("w" + i, addressPoint[i], addressPoint[i + 1], "N", true);
            return g;
        }

        /// <summary>
        /// Lists each run as address+points, the form the assertions compare.
        /// </summary>
        private static string Runs(Group g)
        {
            return string.Join(" ", g.PekenList.Select(p => p.Address + "+" + p.Point));
        }

        [Fact]
        public void Group_ChunksIntoPekenRuns()
        {
            // A gap above SplitGapPointSize (480) ends a run; write-only blocks are not read.
            var g = Words(700, 1, 100, 1, 101, 2);
            var wo = new FinsWordBlock { Name = "wo", Address = 300, Point = 1, IsWriteOnly = true };
            g.AddWordBlock(wo);
            g.ArrangeBlock();
            // Blocks 100 and 101..102 merge into 100+3. Block 700 starts 597 words after 102,
            // above the 480 limit, so it gets its own run. The write-only block at 300 stays only
            // in BlockDictionary.
            Assert.Equal("100+3 700+1", Runs(g));
            Assert.Equal(100, g.FromAddress);
            Assert.True(g.BlockDictionary.ContainsKey("wo"));
            Assert.DoesNotContain(wo, g.BlockList);

            g = Words(100, 1, 111, 1, 123, 1);
            g.SplitGapPointSize = 10;
            g.ArrangeBlock();
            // With a limit of 10, 111 leaves a gap of 10 unread words after 100 and joins
            // (100..111 = 12 points), but 123 leaves a gap of 11 after 111 and starts a new run.
            Assert.Equal("100+12 123+1", Runs(g));

            // Runs longer than MaxPointSize (990) are cut.
            g = Words(0, 1, 2000, 10);
            g.SplitGapPointSize = 5000;
            g.ArrangeBlock();
            // Under a gap limit of 5000, 0..2009 is one span of 2010 points, cut into 990, 990 and
            // 30.
            Assert.Equal("0+990 990+990 1980+30", Runs(g));

            // Bits of one word share a run.
            var b = new OmGroup { Name = "B", Device = OmDevice.CIO, IsBit = true };
            foreach (var a in new[] { "100.0", "101.2", "100.5" })
                b.AddBitBlock(new OmBitBlock { Name = a, Address = int.Parse(a.Split('.')[0]), BitIndex = int.Parse(a.Split('.')[1]) });
            b.ArrangeBlock();
            // Bits in words 100 and 101 become one run of two words.
            Assert.Equal("100+2", Runs(b));

            // Each clone arranges its own runs, so a group can be added twice.
            g = Words(100, 1, 700, 1);
            // Arranging c1 leaves c2 to build its own runs in its own ArrangeBlock.
            var c1 = g.Clone();
            c1.ArrangeBlock();
            var c2 = g.Clone();
            c2.ArrangeBlock();
            Assert.Equal("100+1 700+1", Runs(c2));

            // Word groups sort before bit groups; a group equals itself.
            var gs = new System.Collections.Generic.List<Group> { b, g, b, c1, b, c2 };
            gs.Sort(new PLC.Support.GroupCompare());
            Assert.Equal("False False False True True True", string.Join(" ", gs.Select(x => x.IsBit)));
            Assert.Equal(0, new PLC.Support.GroupCompare().Compare(b, b));
        }

        [Fact]
        public void OmronIniLoader_SmallMapAndBadLines()
        {
            var loader = new OmronIniLoader();
            // A fourth header field, 20, becomes SplitGapPointSize. On word lines * marks watch
            // and - marks write-only. On bit lines the bit index is hex, /R means auto-off and /h
            // means auto-handshake.
            var groups = loader.ReadFile(OmronTests.Map(
                "[D/W/WD/20]\nN1=100/1/N/*\nS2=101/2/SI\nA4=110/4/A/-\n[H/B/HB]\nX=10.F/R\nY=11.3/h\n"));
            Assert.Equal(new[] { "WD", "HB" }, groups.Select(g => g.Name));
            var wd = loader.GetGroup("WD");
            Assert.Same(OmDevice.D, wd.Device);
            Assert.Equal(20, wd.SplitGapPointSize);
            var words = wd.BlockList.Cast<WordBlock>().ToList();
            Assert.Equal(new[] { "N:1:True:False", "SI:2:False:False", "A:4:False:True" },
                words.Select(w => w.Format + ":" + w.Point + ":" + w.IsWatch + ":" + w.IsWriteOnly));
            var bits = loader.GetGroup("HB").BlockList.Cast<BitBlock>().ToList();
            Assert.True(bits[0].IsBit && bits[0].IsAutoOff && bits[0].BitIndex == 15 && bits[0].Address == 10);
            Assert.True(bits[1].IsAutoHandshake && !bits[1].IsAutoOff && bits[1].BitIndex == 3);
            // Y's /h handshake names no partner block, so adding the group to a manager fails.
            Assert.Equal("Can not find bit Y's handshake ''",
                Assert.Throws<AssertException>(() => new OmManager().AddGroup(loader.GetGroup("HB"))).Message);

            Action<string, string> bad = (map, message) =>
                Assert.Equal(message, Assert.Throws<AssertException>(() => new OmronIniLoader().ReadFile(OmronTests.Map(map))).Message);
            bad("[D/B/X]\nA=100\n", "Bit map example, name_xxx=100.F");
            bad("[D/W/X]\nA=\n", "Invalid Map Definition");
            bad("[Q/W/X]\nA=1/1/N\n", "Unknown Device Q");
            bad("[D/W/X]\nA=1/1/Z\n", "Formats A,N,F,SI Only 'Z'");
            // This message ends with the block's formatted description.
            bad("[D/W/X]\nA=1/3/N\n", "Numeric type point 1 or 2:" + "[D0001] [03] A                    [0] ");
            bad("[D/W]\nA=1/1/N\n", "Invalid Device --> [Device/B or W/GroupName] (D/W)");
            // Group names must be unique across the file, even under different devices.
            bad("[D/W/X]\nA=1/1/N\n[H/W/X]\nB=1/1/N\n", "Already Exist Group:X");
        }

        [Fact]
        public void Group_ReadsOldStyleBitSection()
        {
            // The old style reads a bare [B] section; the bit index is hex, so 100.A is bit 10.
            var g = new OmGroup().ReadDefinedMessages("OLD", true, OmDevice.CIO, OmronTests.Map("[B]\nX=100.A/R\nY=101.1\n"));
            Assert.Equal(new[] { "X:100:10:True", "Y:101:1:False" },
                g.BlockList.Cast<BitBlock>().Select(b => b.Name + ":" + b.Address + ":" + b.BitIndex + ":" + b.IsAutoOff));
        }

        private enum Kind { Door }

        [Fact]
        public void Group_TakesXlsBlockDefinitions()
        {
            var g = new FinsGroup { Name = "X", Device = FinsDevice.D };
            var w = g.AddWordBlock(new XlsWordBlock { TagName = "T", Addr = 5, Point = 1, Format = "N", Watch = true, MultipleV = 10, MultipleFormat = "F1", SubNo = 2, SubText = "s", CallbackOrder = 3 }, Kind.Door);
            w.Value = "1.5";
            // Multiple 10: 1.5 is sent as 15 and 15 reads back as 1.5.
            Assert.Equal(new byte[] { 0, 15 }, w.Encode);
            // Decode divides by the multiple: 25 becomes 2.5 in the F1 format.
            w.Decode(new byte[] { 0, 25 });
            Assert.Equal("2.5", w.Value);
            Assert.Equal("T:5:True:2:s:3:Door", string.Join(":", w.Name, w.Address, w.IsWatch, w.SubNo, w.SubText, w.CallbackOrder, w.KindE));
            // A block's own SwapChar false wins over the group's swapping.
            g.SwapChar = true;
            var a = g.AddWordBlock(new XlsWordBlock { TagName = "A", Addr = 6, Point = 1, Format = "A" });
            a.SwapChar = false;
            // With no swapping the two bytes are read in order: 0x41, 0x42 gives AB.
            a.Decode(new byte[] { 0x41, 0x42 });
            Assert.Equal("AB", a.Value);
            var b = new FinsGroup { Name = "Y", Device = FinsDevice.CIO, IsBit = true }
                .AddBitBlock(new XlsBitBlock { TagName = "B", Addr = 7, BitIndex = 4, AutoOff = true }, Kind.Door);
            Assert.Equal("B:7:4:True:1:Door", string.Join(":", b.Name, b.Address, b.BitIndex, b.IsAutoOff, b.Point, b.KindE));
        }

        [Fact]
        public void MultiFpc_RoutesNamesToTheirManagers()
        {
            var server = OmronTests.Server();
            // Both managers poll the same tester, at the adjacent words D2400 and D2401.
            var om = Om(server.Port, "[D/W/MW]\nMA=2400/1/N/*\n[CIO/B/MB]\nMB=330.1\n", "MW", "MB");
            var fins = new FinsManager();
            fins.Config.Port = server.Port;
            fins.Config.MonitorInterval = 100;
            var fw = new FinsGroup { Name = "FW", Device = FinsDevice.D };
            fw.AddWordBlock("FA", 2401, 1, "N", true);
            fins.AddGroup(fw);
            var multi = new MultiFpc();
            multi.Add(om);
            multi.Add(fins);
            var ev = new PlcEvents(multi);
            multi.Connect();
            try
            {
                ev.Expect("MA=0");
                ev.Expect("FA=0");
                // Owner tells which child manager a name belongs to.
                Assert.Same(om, multi.GetWordBlock("MA").Owner);
                Assert.Same(fins, multi.GetWordBlock("FA").Owner);
                multi.WriteWord("FA", 11);
                multi.WriteBit("MB", true);
                ev.Expect("FA=11");
                ev.Expect("MB=ON");
                Assert.Equal(new byte[] { 0, 11 }, MapUtils.ReadMemory(0x82, 2401, 1));
                // The value set by ChangeWord is visible through ReadWord straight away.
                multi.ChangeWord("MA", "5");
                Assert.Equal("5", multi.ReadWord("MA").Value);
                Assert.Throws<AssertException>(() => multi.WriteWord("nothing", 1));
            }
            finally
            {
                multi.Disconnect();
            }
            // Disconnecting MultiFpc takes both children down, though not necessarily at once,
            // hence the wait.
            PlcEvents.Until(() => !om.IsConnected && !fins.IsConnected, "children disconnected");
            server.Stop();
        }

        [Fact]
        public void BioManager_RaisesOnlyChanges()
        {
            var bio = new BioManager();
            var seen = new System.Collections.Concurrent.BlockingCollection<string>();
            bio.OnBitChgd += b => seen.Add(b.Name + "=" + b.IsBitOn);
            bio.OnWordChgd += w => seen.Add(w.Name + "=" + w.Value);
            bio.Init();
            string s;
            // Takes the next event within 5 seconds, or "none", so a missing event fails as a
            // mismatch.
            Func<string> next = () => seen.TryTake(out s, 5000) ? s : "none";
            // The event carries the object handed in; the first one stays cached.
            bio.NewValue(new BioBit { Name = "b", IsBitOn = true });
            Assert.Equal("b=True", next());
            // Repeating the current value raises nothing, so the next event is the change to
            // False.
            bio.NewValue(new BioBit { Name = "b", IsBitOn = true });
            bio.NewValue(new BioBit { Name = "b", IsBitOn = false });
            Assert.Equal("b=False", next());
            bio.NewValue(new BioWord { Name = "w", Value = "1" });
            Assert.Equal("w=1", next());
            bio.NewValue(new BioWord { Name = "w", Value = "1" });
            bio.NewValue(new BioWord { Name = "w", Value = "2" });
            Assert.Equal("w=2", next());
            // No events are left after the four changes.
            Assert.False(seen.TryTake(out s, 200));
            Assert.False(bio.GetBit("b").IsBitOn);
            Assert.Equal("2", bio.GetWord("w").Value);
            // Unknown names return an OFF bit and a word with an empty value instead of failing.
            Assert.False(bio.GetBit("unknown").IsBitOn);
            Assert.Equal(string.Empty, bio.GetWord("unknown").Value);
        }
    }
}
