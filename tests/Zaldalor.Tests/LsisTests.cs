using System.IO;
using Xunit;
using Zaldalor.PLC.LSIS;
using Zaldalor.PLC.Map.Ini;
using Zaldalor.PLC.VPF;
using Zaldalor.Tests.Support;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    public class LsisTests
    {
        internal static string Map(string text)
        {
            string p = Path.GetTempFileName();
            File.WriteAllText(p, text);
            return p;
        }

        private static LsManager Manager(int port)
        {
            var loader = new LsisIniLoader();
            loader.ReadFile(Map("[D/W/LW]\nLW1=100/1/N/*\nLW2=102/2/SI/*\n[M/B/LB]\nLB1=20.3\nLB2=20.A\n"));
            var m = new LsManager();
            m.Config.Port = port;
            m.Config.MonitorInterval = 100;
            m.AddGroup(loader.GetGroup("LW"));
            m.AddGroup(loader.GetGroup("LB"));
            return m;
        }

        /// <summary>
        /// Two managers on the virtual PLC: what one writes (words by byte address, bits by XGT
        /// bit number) the other polls as change events; the read replies count both clients.
        /// </summary>
        [Fact]
        public void LsManager_AgainstVpfServer()
        {
            File.Delete("L.map");
            File.Delete("D.map");
            int port = FreePort.Tcp();
            new VPFServer { PortNo = port }.Init();
            LsManager m1 = Manager(port), m2 = Manager(port);
            var ev = new PlcEvents(m1);
            try
            {
                // The server takes one client at a time and listens again a second later.
                m1.Connect();
                PlcEvents.Until(() => m1.IsConnected, "first client");
                System.Threading.Thread.Sleep(1500);
                m2.Connect();
                PlcEvents.Until(() => m2.IsConnected && m1.VPFActiveClientCount == 2, "two clients", 25000);
                m2.WriteWord("LW1", 7);
                ev.Expect("LW1=7");
                m2.WriteWord("LW2", -70000);
                ev.Expect("LW2=-70000");
                m2.WriteBit("LB2", true);
                ev.Expect("LB2=ON");
                Assert.False(m1.ReadBit("LB1").IsBitOn);
                m2.WriteBit("LB2", false);
                ev.Expect("LB2=OFF");
                m1.WriteWord("LW1", 300);
                PlcEvents.Until(() => m2.ReadWord("LW1").Value == "300", "LW1 read back");
            }
            finally
            {
                m1.Disconnect();
                m2.Disconnect();
            }
        }
    }
}
