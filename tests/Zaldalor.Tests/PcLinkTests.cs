using Xunit;
using Zaldalor.PLC.PCLINK;
using Zaldalor.PLC.PCLINK.Model;
using Zaldalor.Stubs.AsciiPlc;
using Zaldalor.Tests.Support;
using Zaldalor.Utils;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    public class PcLinkTests
    {
        private static PcManager Manager(PcLinkController plc)
        {
            var m = new PcManager();
            m.Config.Port = plc.Port;
            m.Config.MonitorInterval = 100;
            // The 100 ms monitor interval keeps the expected reports coming quickly.
            m.Config.DelayTime = 0;
            var words = new PcGroup { Name = "PW" };
            words.AddWordBlock("W1", 100, 1, "N", true);
            words.AddWordBlock("W2", 102, 2, "SI", true);
            var bits = new PcGroup { Name = "PB", IsBit = true };
            bits.AddBitBlock(new PcBitBlock { Name = "B1", Address = 110, BitIndex = 3 });
            // Both bits sit in D110: bit 3 and bit 10.
            bits.AddBitBlock(new PcBitBlock { Name = "B2", Address = 110, BitIndex = 10 });
            var far = new PcGroup { Name = "PX" };
            // X at 9999 is the block the error test writes to.
            far.AddWordBlock("X", 9999, 2, "SI", true);
            m.AddGroup(words);
            m.AddGroup(bits);
            m.AddGroup(far);
            return m;
        }

        /// <summary>
        /// Polls words (high byte first, two-word values high word first) and bits of D registers,
        /// writes words that the controller then holds (frames summed and ended by CR LF); bits are
        /// read-only; a Disconnect stops the link.
        /// </summary>
        [Fact]
        public void PcManager_AgainstPcLinkController()
        {
            using (var plc = new PcLinkController())
            {
                plc["D", 100] = 7;
                // D110 = 1 << 3 turns on B1 only, so B2 must be reported OFF.
                plc["D", 110] = 1 << 3;
                var m = Manager(plc);
                var ev = new PlcEvents(m);
                m.Connect();
                try
                {
                    ev.Expect("W1=7");
                    ev.Expect("B1=ON");
                    ev.Expect("B2=OFF");
                    plc["D", 100] = 258;
                    // Moving the single set bit from 3 to 10 flips both B1 and B2.
                    plc["D", 110] = 1 << 10;
                    ev.Expect("W1=258");
                    ev.Expect("B2=ON");
                    ev.Expect("B1=OFF");
                    m.WriteWord("W2", -70000);
                    ev.Expect("W2=-70000");
                    // -70000 is 0xFFFEEE90, stored high word first: D102 = 0xFFFE and D103 =
                    // 0xEE90.
                    Assert.Equal(new[] { 0xFFFE, 0xEE90 }, new[] { plc["D", 102], plc["D", 103] });
                    Assert.Equal("PCLINK Not Support WriteBit", Assert.Throws<AssertException>(() => m.WriteBit("B1", true)).Message);
                }
                finally
                {
                    m.Disconnect();
                }
                // After the link closes, D100 changes to 9, and half a second later the manager
                // still holds 258, so polling has stopped.
                PlcEvents.Until(() => !m.IsConnected, "link closed");
                plc["D", 100] = 9;
                System.Threading.Thread.Sleep(500);
                Assert.Equal("258", m.ReadWord("W1").Value);
            }
        }

        /// <summary>An error code in place of "OK" ("02": no such register), logged with its text.</summary>
        [Fact]
        public void PcManager_ErrorReplyIsAnError()
        {
            using (var plc = new PcLinkController())
            {
                // Writing 5 to X at 9999 draws error code 02 with the log text checked here; W1 is
                // the block that must still work afterwards.
                MewtocolTests.ErrorWriteThenGood(Manager(plc), "X", "W1", 5, text => text == "PCLINK Error:02/NOT EXIT D-Register");
            }
        }
    }
}
