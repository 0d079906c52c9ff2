using Zaldalor.Concurrent;

namespace Zaldalor.PLC.EIP
{
    /// <summary>
    /// Allen-Bradley controller over EtherNet/IP, reading and writing words of N and A files with
    /// PCCC. A group's Name is its file number, e.g. "7" for N7.
    /// </summary>
    public class EipManager : PFManager
    {
        private EipTcpNet net = new EipTcpNet();

        public EipManager()
        {
            Config = new EipConfig();
            net.mgr = this;
        }

        public EipConfig Config { get; set; }

        internal override PFConfig PFConfig { get { return Config; } }

        public override bool IsConnected
        {
            get { return net.IsConnected; }
        }

        protected override void Enqueue(object o)
        {
            net.Enqueue(o);
        }

        public override void Connect()
        {
            base.Connect();
            _TIO = ThreadUtils.Invoke(net._ThPekenReq);
        }

        /// <summary>
        /// The IO thread is stopped before the base disconnect runs.
        /// </summary>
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
