using Zaldalor.Concurrent;

namespace Zaldalor.PLC.X8
{
    /// <summary>
    /// X8 controller over TCP (XnetTcp). Groups are X8Group, whose DataTable names the file.
    /// </summary>
    public class X8Manager : PFManager
    {
        private XnetTcp net = new XnetTcp();

        public X8Manager()
        {
            Config = new X8Config();
            net.mgr = this;
        }

        public X8Config Config { get; set; }

        internal override PFConfig PFConfig { get { return Config; } }

        public override bool IsConnected
        {
            get { return net.h.Connected; }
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
