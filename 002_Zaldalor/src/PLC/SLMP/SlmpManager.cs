/*
 * Drives a PLC link through an SlmpTcpNet. The manager forwards queued items to the net and
 * reports its connection state. On Connect it registers itself as the net's Mgr and starts the
 * net's request loop through ThreadUtils.Invoke. Disconnect kills that thread, stops the timer and
 * then calls the base. Word reads and writes go straight to the net, and Control maps each Mode to
 * a net call.
 */
using Zaldalor.Concurrent;
using Zaldalor.PLC.Model;
using Zaldalor.Quartz;
using Zaldalor.Utils;


namespace Zaldalor.PLC.SLMP
{
    public class SlmpManager: PFManager
    {
        private SlmpTcpNet net = new SlmpTcpNet();
        private CbTimer cb = new CbTimer();

        public SlmpManager()
        {
            Config = new SlmpConfig();
        }

        public SlmpConfig Config { get; set; }

        override public bool IsConnected => net.IsConnected; 

        internal override PFConfig PFConfig => Config;

        protected override void Enqueue(object o) => net.Enqueue(o);

        public override void Connect()
        {
            // The loopback timer is started only when no groups have been added; it then calls
            // net.Loopback every 2000 ms.
            if (0 == AddedGroups.Count)
            {
                cb.Repeat(net.Loopback, 2000);    
            }

            base.Connect();
            // Mgr is assigned before the request loop is started on _TIO.
            net.Mgr = this;
            _TIO = ThreadUtils.Invoke(net._ThPekenReq);
        }

        public void Control(Mode mode)
        {            
            // The Mode values themselves are not sent: RUN sends command 0x1001, not 0xB. A Mode
            // value with no case does nothing.
            switch (mode)
            {
                case Mode.ModelName:
                    net.ModelName();
                    break;
                case Mode.LedOffCommErr:
                    net.CmdControl(0x1617);
                    break;
                case Mode.RUN:
                    net.CmdControl(0x1001);
                    break;
                case Mode.STOP:
                    net.CmdControl(0x1002);
                    break;
                case Mode.RESET:
                    net.CmdControl(0x1006);
                    break;
            }

            
        }

        public override void Disconnect()
        {
            // The request thread is killed first, then the loopback timer is stopped, and only
            // then does the base disconnect run.
            ThreadUtils.Kill(_TIO);
            cb.Stop();
            base.Disconnect();
        }
    
        public void Timeset(SlmpDevice d, int addr)
        {            
            // Writes the words of FpcUtils.CurrTime starting at addr on the given device.
            WriteArrW(d, addr, FpcUtils.CurrTime);
        }

        public MemoryBuffer ReadArrW(Device d, int addr, int bsize)
        {
            MemoryBuffer mb = net.ReadArrW(d, addr, bsize);
            mb.PosChange(0);
            return mb;
        }

        public void WriteArrW(Device d, int addr, MemoryBuffer mb)
        {
            // Bit devices fail this assertion before any network call is made.
            Assert.IsFalse(d.IsBit, "WriteArrW only support Word");
            net.WriteArrW(d, addr, mb);
        }

        public override void WriteWord(int dcode, int addr, MemoryBuffer mb)
        {                   
            // The device starts as W, so a code that matches none of D, R, ZR or W is written to W
            // if Assert.Fail returns.
            SlmpDevice d = SlmpDevice.W;

            // Only the low byte of dcode is compared, so 0x1A8 is matched as 0xA8.
            var c = (byte) dcode;
            if(c == SlmpDevice.D.Code)
            {
                d = SlmpDevice.D;
            }else if(c == SlmpDevice.R.Code)
            {
                d = SlmpDevice.R;
            }else if(c == SlmpDevice.ZR.Code)
            {
                d = SlmpDevice.ZR;
            }else if(c == SlmpDevice.W.Code)
            {
                d = SlmpDevice.W;
            }else
            {
                Assert.Fail("Unk device code:{0}", dcode);
            }

            WriteArrW(d, addr, mb);
        }

        override public string ToString() => Config.ToString();

        public enum Mode
        {        
            ModelName = 0x1,
            LedOffCommErr = 0x2,
            RUN = 0xB,
            STOP = 0xC,
            RESET = 0xD
        }
    }    
}
