/*
 * Front end for one Omron PLC. It holds the settings, picks the TCP or Host Link transport on
 * Connect and passes queued work to that transport's polling thread. Connect replaces the
 * transport, so work queued before it goes to an instance that is then dropped. Disconnect stops
 * the thread before the base cleanup.
 */
using System;
using Zaldalor.PLC;
using Zaldalor.PLC.Model;
using Zaldalor.Concurrent;
using Zaldalor.Utils;
using Zaldalor.PLC.Omron.Model;

namespace Zaldalor.PLC.Omron {
    public class OmManager : PFManager {
        /// <summary>
        /// Replaced on every Connect; the initial instance lets IsConnected and Enqueue work before
        /// then.
        /// </summary>
        private CxNet cxnet = new CxTcpNet();

        public OmManager() {
            Config = new OmConfig();
        }
        public OmConfig Config { get; set; }
        public override void AddGroup(Group grp) {
            // Host Link groups get a max point size of 28 and a split gap of 20 before the base
            // adds them; TCP groups keep their own values.
            if (!Config.TcpMode) {
                grp.MaxPointSize = 28;
                grp.SplitGapPointSize = 20;
            }
            base.AddGroup(grp);
        }

        /// <summary>
        /// Node numbers are checked only in TCP mode; each mode takes its own transport.
        /// ommgr is set before the polling thread starts because that thread reads Config through
        /// it.
        /// </summary>
        public override void Connect() {
            if (Config.TcpMode) {//check input
                Assert.IsTrue(NumUtils.RangeCheck(Config.SrcNodeNo, 1, 255),
                    "Source node no 1~255");
                Assert.IsTrue(NumUtils.RangeCheck(Config.DestNodeNo, 0, 255),
                    "Dest node no 0~255");
                cxnet = new CxTcpNet();
            } else {//Hostlink
                cxnet = new CxCommNet();
            }
            cxnet.ommgr = this;
            base.Connect();
            // The thread handle is kept in _TIO so Disconnect can stop it.
            _TIO = ThreadUtils.Invoke(cxnet._ThPekenReq);
        }

        public override bool IsConnected {
            get {
                return cxnet.Connected;
            }
        }

        protected override void Enqueue(object o) {
            cxnet.Enqueue(o);
        }
        public void ChgOpMode(int mode) {
            // Queued only in Host Link mode; in TCP mode the call does nothing.
            if (!Config.TcpMode) {
                cxnet.Enqueue(new OpModeChg() { Mode = mode });
            }
        }
        public override void Disconnect() {
            ThreadUtils.Kill(_TIO);
            base.Disconnect();
        }
        internal void _OnDisconnect(Exception e) {
            _OnLogEnque(e.Message);
        }
        public override string ToString() {
            return Config.ToString();
        }
        internal override PFConfig PFConfig { get { return Config; } }
    }
}
