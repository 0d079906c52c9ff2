/*
 * PLC manager for PCLINK that passes connection state and queued read commands to a private
 * PcTcpNet, which gets a back-reference to the manager. Connect starts that object's request
 * thread after the base connect, and Disconnect kills the thread before the base disconnect. Bit
 * writes are not supported and go to Assert.Fail.
 */
using System.Net.Sockets;
using Zaldalor.Concurrent;
using Zaldalor.Logging;
using Zaldalor.PLC.XLS;
using Zaldalor.Utils;

namespace Zaldalor.PLC.PCLINK
{
    public class PcManager : PFManager
    {
        public PcManager()
        {
            Config = new PcConfig();
            // Field initializers run before the constructor body, so pcNet already exists when its
            // mgr is set.
            pcNet.mgr = this;
        }

        private PcTcpNet pcNet = new PcTcpNet();

        public override bool IsConnected
        {
            get { return pcNet.Connected; }
        }

        protected override void Enqueue(object o)
        {
            pcNet.Enqueue(o); //读指令
        }

        /// <summary>
        /// IP地址 端口号等
        /// </summary>
        public PcConfig Config { get; set; }

        public override void Connect()
        {
            base.Connect();
            _TIO = ThreadUtils.Invoke(pcNet._ThPekenReq); //auto connect
        }

        public override void Disconnect()
        {
            ThreadUtils.Kill(_TIO);
            base.Disconnect();
        }

        internal override PFConfig PFConfig
        {
            get { return Config; }
        }

        public override void WriteBit(string name, bool on)
        {
            Assert.Fail("PCLINK Not Support WriteBit");
        }

        #region BitIO

        public override void ChangeBit(string name, bool value)
        {
            Assert.Fail("PCLINK Not Support WriteBit");
        }

        #endregion

        public override string ToString()
        {
            return string.Format("PCLINK {0}", Config);
        }
    }
}
