using Zaldalor.Concurrent;

namespace Zaldalor.PLC.LSIS
{
    /// <summary>
    /// LSIS XGT/GLOFA PLC over FEnet TCP (FeTcpNet).
    /// </summary>
    public class LsManager : PFManager
    {
        private FeTcpNet net = new FeTcpNet();

        public LsManager()
        {
            Config = new LsConfig();
            net.mgr = this;
        }

        public LsConfig Config { get; set; }

        /// <summary>
        /// Clients connected to the VPF virtual PLC, as its read replies report it.
        /// </summary>
        public int VPFActiveClientCount { get; set; }

        internal override PFConfig PFConfig { get { return Config; } }

        public override bool IsConnected { get { return net.Connected; } }

        protected override void Enqueue(object o)
        {
            net.Enqueue(o);
        }

        public override void Connect()
        {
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
