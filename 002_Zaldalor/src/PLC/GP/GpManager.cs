/*
 * Adapts the PFManager base to a UDP transport. Queued work is handed to a GpUdpNet that holds a
 * back-reference to this manager. Connect starts that object's request thread after the base
 * connect, and Disconnect kills that thread before the base disconnect.
 */
using Zaldalor.Concurrent;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.GP
{
    public class GpManager : PFManager
    {
        public GpConfig Config { get; set; }
        GpUdpNet udpNet = new GpUdpNet();

        public GpManager()
        {
            Config = new GpConfig();
            // Back-reference so the UDP object can reach its manager.
            udpNet.mgr = this;
        }

        public override bool IsConnected
        {
            // Reports connected unconditionally.
            get { return true; }
        }
        internal override PFConfig PFConfig { get { return Config; } }

        protected override void Enqueue(object o)
        {
            udpNet.Enqueue(o);
        }
        public override void Connect()
        {
            base.Connect();
            _TIO = ThreadUtils.Invoke(udpNet._ThPekenReq);
        }

        /// <summary>
        /// The UDP thread is stopped before the base disconnect runs.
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
