using Zaldalor.Concurrent;

namespace Zaldalor.PLC.FINS
{
    /// <summary>
    /// Omron PLC over FINS/TCP (FinsTcpNet).
    /// </summary>
    public class FinsManager : PFManager
    {
        private FinsTcpNet net = new FinsTcpNet();

        public FinsManager()
        {
            Config = new FinsConfig();
        }

        public FinsConfig Config { get; set; }

        internal override PFConfig PFConfig { get { return Config; } }

        public override bool IsConnected { get { return net.Contd; } }

        protected override void Enqueue(object o)
        {
            net.Enqueue(o);
        }

        public override void Connect()
        {
            net.Mgr = this;
            base.Connect();
            _TIO = ThreadUtils.Invoke(net._ThPekenReq);
        }

        public override void Disconnect()
        {
            ThreadUtils.Kill(_TIO);
            base.Disconnect();
        }

        public override string ToString()
        {
            return Config.ToString();
        }
    }
}
