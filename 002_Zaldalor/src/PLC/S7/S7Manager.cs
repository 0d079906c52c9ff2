/*
 * PFManager for S7 that hands connection state, queued requests and DB array reads and writes to
 * one private S7TcpNet. Connect runs the base Connect, links the net back to this manager and
 * starts net._ThPekenReq on a dedicated thread kept in _TIO. Disconnect aborts that thread before
 * running the base Disconnect.
 */
using Zaldalor.Concurrent;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;

namespace Zaldalor.PLC.S7
{
    public class S7Manager : PFManager
    {
        private S7TcpNet net = new S7TcpNet();

        public S7Manager()
        {
            Config = new S7Config();
        }

      
        public S7Config Config
        {
            get;
            set;
        }

        public override bool IsConnected
        {
            get { return this.net.IsConnected; }
        }

        internal override PFConfig PFConfig
        {
            get { return this.Config; }
        }

        protected override void Enqueue(object o)
        {
            this.net.Enqueue(o);
        }

        public override void Connect()
        {
            base.Connect();

            // Assigned before the thread starts, so the back-reference is already in place when
            // _ThPekenReq runs.
            net.Mgr = this;
            // Goes through ThreadUtils.Start, so it is a background thread while ThBgMode is true.
            this._TIO = ThreadUtils.Invoke(net._ThPekenReq);
        }

        /// <summary>
        /// PLC 连接断开。
        /// </summary>
        public override void Disconnect()
        {
            // Stops the request thread first; a null _TIO makes Kill return false and disconnect
            // carries on.
            ThreadUtils.Kill(this._TIO);
            base.Disconnect();
        }

        /// <summary>
        /// 读取数组。
        /// </summary>
        public MemoryBuffer ReadArray(int dbNo, int addr, int bsize)
        {
            return this.net.ReadArr(dbNo, addr, bsize);
        }

        public void WriteArray(int dbNo, int addr, byte[] bs)
        {
            this.net.WriteArrW(dbNo, addr, bs);
        }

        public override string ToString()
        {
            // Displays the connection settings rather than live state.
            return Config.ToString();
        }
    }
}
