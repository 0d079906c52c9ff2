/*
 * Manages a PLC link by checking the configured source and destination station numbers and then
 * running the network object's request loop on its own thread. Queued work and the connection
 * state are handed to that network object, which holds a back reference to this manager set in the
 * constructor.
 */
using Zaldalor.Utils;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Support;
using Zaldalor.Concurrent;
using Zaldalor.TCP;

namespace Zaldalor.PLC.Aromat {
  public class MewManager : PFManager {
    MewTcpNet tcpNet = new MewTcpNet();

    public MewManager() : base() {
      Config = new MewConfig();
      tcpNet.mgr = this;
    }

    public MewConfig Config { get; set; }

    public override void Connect() {
      int src = Config.SrcStation;
      bool isSrcStation = NumUtils.RangeCheck(src, 1, 64);
      Assert.IsTrue(isSrcStation, "Source station not 1~64");

      int dest = Config.DestStation;
      bool isDestStation = NumUtils.RangeCheck(dest, 1, 64);
      Assert.IsTrue(isDestStation, "Dest station not 1~64");

      base.Connect();
      // The worker handle is kept in _TIO so Disconnect can stop that thread after
      // base.Disconnect.
      _TIO = ThreadUtils.Invoke(tcpNet._ThPekenReq);
    }

    public override bool IsConnected {
      get { return tcpNet.IsConnected; }
    }

    internal override Zaldalor.PLC.PFConfig PFConfig {
      get { return Config; }
    }

    protected override void Enqueue(object o) {
      tcpNet.Enqueue(o);
    }

    public override string ToString() {
      return string.Format("{0}", Config);
    }

    public override void Disconnect() {
      base.Disconnect();
      ThreadUtils.Kill(_TIO);
    }
  }
}
