using System;
using System.IO;
using System.Threading;
using Zaldalor.Concurrent;
using Zaldalor.IO;
using Zaldalor.PLC.Modbus.Model;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Support;
using Zaldalor.Utils;

namespace Zaldalor.PLC.Modbus {
  /// <summary>
  /// Modbus RTU master on a serial port, for MbConfig.TcpMode false: Port is the COM number and
  /// SpDetail the line settings. One request, then its reply, at a time; every frame is unit,
  /// function code and data, closed by the CRC of MbCommUtils.
  /// </summary>
  class MbCommNet : MbNet {
    SerialComm h = new SerialComm();

    public override bool Connected {
      get { return h.IsOpen; }
    }

    void TryToConnect() {
      LockUtils.Wait(500);
      SpDetail sp = mgr.Config.SpDetail;
      h.PortName = "COM" + mgr.Config.Port;
      h.BaudRate = sp.BaudRate;
      h.Parity = sp.Parity;
      h.DataBits = sp.DataBits;
      h.StopBits = sp.StopBits;
      h.Handshake = sp.Handshake;
      h.Open();
      qqW.Clear();
      mgr._OnContd();
    }

    /// <summary>
    /// Runs until the thread is aborted. IO errors close the port so the next pass reopens it; any
    /// other error, a silent unit or an exception reply among them, is logged and the next item is
    /// served.
    /// </summary>
    public override void _ThPekenReq() {
      while(true) {
        try {
          if(!Connected) {
            TryToConnect();
            continue;
          }
          object o = qqW.Dequeue();
          if(o is MbGroup) {
            ReadGroup(o as MbGroup);
          } else if(o is Block) {
            WriteOneBlock(o as Block);
          } else if(o is DoInvokeChgdBlockNow) {
            mgr._InvokeChgdWordsAndBits();
          } else {
            Assert.Fail("Unknown queue object");
          }
        } catch(ThreadAbortException x) {
          logger.W("MbCommNet {0}", x.Message);
          h.QuietClose();
          break;
        } catch(IOException x) {
          logger.W("{0} {1}", h.PortName, x.Message);
          mgr._OnDiscontd();
          mgr._OnDisconnect(x);
          h.QuietClose();
        } catch(Exception x) {
          logger.E(x);
        }
      }
    }

    int UnitNo(MbGroup grp) {
      return grp.UnitNo ?? mgr.Config.UnitNo;
    }

    /// <summary>
    /// A coil goes as FC5 with FF00 or 0000, registers as FC16 with their count and byte count;
    /// the reply echoes address and value or count.
    /// </summary>
    void WriteOneBlock(Block block) {
      MbDevice device = block.Device as MbDevice;
      MemoryBuffer req = new MemoryBuffer(64);
      req.Append(UnitNo(block.Group as MbGroup));
      req.Append(device.WriteCode);
      req.AppendBeUshort(block.Address);
      if(block.IsBit) {
        req.Append((block as BitBlock).IsBitOn ? 0xFF : 0x00);
        req.Append(0);
      } else {
        req.AppendBeUshort(block.Point);
        req.Append(block.Point * 2);
        req.Append(block.Encode);
      }
      MbCommUtils.AppendCrc(req);
      Transact(req, false);
      mgr._OnWrited(block);
    }

    /// <summary>
    /// One read request per Peken, laid out from FromAddress as in MbTcpNet: a byte per bit, two
    /// per register.
    /// </summary>
    void ReadGroup(MbGroup grp) {
      long t = SwUtils.T;
      MbDevice device = grp.Device as MbDevice;
      MemoryBuffer all = new MemoryBuffer(2048);
      foreach(Peken peken in grp.PekenList) {
        if(device.IsBit) {
          FillSpace1Byte(all, grp, peken);
        } else {
          FillSpace1Word(all, grp, peken);
        }
        MemoryBuffer rsp = Transact(MbCommUtils.ReadReqCrcRTU(UnitNo(grp), device.ReadCode, peken.Address, peken.Point), true);
        byte[] data = rsp.ReadBytes(rsp.Read1Byte());
        int expect = device.IsBit ? (peken.Point + 7) / 8 : peken.Point * 2;
        Assert.IsTrue(data.Length == expect
          , "Modbus read length error: expected {0} bytes, received {1}", expect, data.Length);
        all.Append(device.IsBit ? BitUtils.Enlarge8(data) : data);
      }
      CatchSlowIO(t, grp, 1000);
      if(device.IsBit) {
        _BitReadComplete(grp, all.ToBytes);
      } else {
        _WordReadComp(grp, all.ToBytes);
      }
    }

    /// <summary>
    /// Sends a framed request and reads the reply: unit and function code, then a read's byte
    /// count and data or a write's 4-byte echo, then the CRC, which is checked. An exception reply
    /// (code + 0x80, one error byte) fails with its text. The reply comes back positioned after
    /// the function code.
    /// </summary>
    MemoryBuffer Transact(MemoryBuffer req, bool isRead) {
      h.Write(req.ToBytes);
      MemoryBuffer rsp = new MemoryBuffer(64);
      rsp.Append(h.ReadBytes(2));
      int fc = rsp.ToBytes[1];
      int rest = 4;
      if(fc >= 0x80) {
        rest = 1;
      } else if(isRead) {
        rest = h.Read1Byte();
        rsp.Append(rest);
      }
      rsp.Append(h.ReadBytes(rest + 2));
      MbCommUtils.CrcCheck(rsp);
      Assert.IsTrue(fc < 0x80, "Modbus {0:X2} error '{1}'", fc & 0x7F, GetErrorText(rsp.ToBytes[2]));
      rsp.PosChange(2);
      return rsp;
    }
  }
}
