/*
 * Connects a PFManager to an Fp2TcpNet worker: the constructor gives the worker a back-reference
 * and a default Fp2Config, Connect starts the worker loop on the thread in _TIO, Disconnect kills
 * it before base teardown, and queued items pass straight through.
 */
using Zaldalor.PLC.Model;
using Zaldalor.Concurrent;

namespace Zaldalor.PLC.FP2 {
	public class Fp2Manager : PFManager {

		private Fp2TcpNet tcpNet = new Fp2TcpNet();

		public Fp2Manager() {
			tcpNet.mgr = this;
			Config = new Fp2Config(); //always has Config(instance)
		}

		public Fp2Config Config { get; set; }

		//--------------
		public override void Connect() {
			base.Connect();
			//-----------
			_TIO = ThreadUtils.Invoke(new TAction(tcpNet._ThPekenReq));
		}

		public override bool IsConnected {
			get { return tcpNet.IsConnected; }
		}

		internal override PFConfig PFConfig { get { return Config; } }

		protected override void Enqueue(object o) {
			tcpNet.Enqueue(o);
		}

		public override string ToString() {
			return string.Format("{0}", Config);
		}

		public override void Disconnect() {
			ThreadUtils.Kill(_TIO);
			base.Disconnect();
		}

	}

}
