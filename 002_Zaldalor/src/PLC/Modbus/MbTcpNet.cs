/*
 * Runs one worker loop that keeps a Modbus TCP connection open and turns each queued item into a
 * synchronous request and reply. A group becomes one read request per peken, with all replies
 * joined into one buffer for the manager. A block becomes a single write, and a marker item calls
 * the manager's _InvokeChgdWordsAndBits. Socket failures report a disconnect and close the socket,
 * and the next pass of the loop reconnects.
 */
using System;
using Zaldalor.Utils;
using System.IO;
using System.Threading;
using Zaldalor.PLC.Modbus.Model;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Support;
using Zaldalor.Concurrent;
using Zaldalor.TCP;

namespace Zaldalor.PLC.Modbus {
  class MbTcpNet : MbNet {
    static readonly byte BIT_ON = 0xFF;
    static readonly byte BIT_OFF = 0x00;
    TcpConnector h = new TcpConnector();
    /// <summary>
    /// Last transaction number handed out; read it only through TrxID, which advances it.
    /// </summary>
    int trxID;

    public override bool Connected {
      get { return h.Connected; }
    }

    void TryToConnect()
    {
      LockUtils.Wait(500);
      h.IpAddress = mgr.Config.IpAddress;
      h.Port = mgr.Config.Port;
      h.TryToConnect(10000);
      h.ChangeRecvTimeout(10000);
      // Items queued while offline are dropped here, before the manager is told the link is up.
      qqW.Clear();
      mgr._OnContd();
    }

    public override void _ThPekenReq() {
      while(true) {
        try {
          // Each pass reconnects first, so nothing is dequeued while the socket is down.
          if(!Connected)
          {
            TryToConnect();
            continue;
          }
          object o = qqW.Dequeue();
          if (o is MbGroup) {
            ReadGroup(o as MbGroup);
          }
          else if(o is Block) {
            WriteOneBlock(o as Block);
          }
          else if(o is DoInvokeChgdBlockNow) {
            mgr._InvokeChgdWordsAndBits();
          }
          else {
            Assert.Fail("Unknown queue object");
          }
        }
        catch (ObjectDisposedException x) {
          //连接已被关闭
          _Disconnect(x);   //同步不用rctn 直接Invoke其事件 而不是Begin  
        }
        catch (IOException x) {
          // Disposed sockets and IO errors both go through _Disconnect; the loop then reconnects
          // on its next pass.
          _Disconnect(x);
        }
        catch(ThreadAbortException x) {
          logger.W("MbTcpNet {0}", x.Message);
          h.CloseSocket();
          break;
        }
        catch (Exception x) {
          // Any other exception is only logged, and the loop keeps serving the queue.
          logger.E(x);
        }
      }
    }

    /// <summary>
    /// 写一个block。同步
    /// </summary>
    /// <param name="block"></param>
    void WriteOneBlock(Block block) {
      MbDevice device = block.Device as MbDevice;
      MbGroup group = block.Group as MbGroup;
      MemoryBuffer mem = new MemoryBuffer(64);
      mem.AppendBeUshort(TrxID); //MbTCP交互编号
      mem.AppendBeShort(0);  //协议标志位必须是0
      if(block.IsBit){ //PC2PLC 0D 000E 0594 FF000000
        // Length 6 counts unit, function code, two address bytes and two value bytes.
        mem.AppendBeShort(6); //len
        mem.Append(group.UnitNo ?? mgr.Config.UnitNo); //Unit
        mem.Append(device.WriteCode); //FC
        mem.AppendBeUshort(block.Address); //Address
        BitBlock bb = block as BitBlock;
        // The coil value goes out as FF 00 for on and 00 00 for off.
        mem.Append(bb.IsBitOn ? BIT_ON : BIT_OFF);
        mem.Append(0);
      } else { //PC2PLC 3F 000E0059 001B1E0000000000000000000000000000000000000000000000000000000000000000
        // Unit, function code, address, quantity and byte count make 7 bytes before the data; for
        // Point 3 the length is 13 and the byte count 6.
        mem.AppendBeUshort(7 + block.Point * 2);  //7只是W的头7个字节的固定定义
        mem.Append(group.UnitNo ?? mgr.Config.UnitNo); //Unit
        mem.Append(device.WriteCode); //FC
        mem.AppendBeUshort(block.Address); //Address
        mem.AppendBeUshort(block.Point);
        mem.Append(block.Point * 2);
        mem.Append(block.Encode);
      }

      h.WriteFlush(mem.ToBytes);

      h.ReadBeShort(); //tid
      h.ReadBeShort(); //pid
      int recved = h.ReadBeShort(); //len
      byte[] buff = h.ReadBytes(recved);

      // A three-byte body is a Modbus exception reply (unit, function code, exception code), so
      // buff[2] holds the code.
      Assert.IsFalse(recved.Equals(3)
        , "Modbus {0:X2} write error:{1}", device.WriteCode, GetErrorText(buff[2] & 0xFF));

      mgr._OnWrited(block);
    }

    /// <summary>
    /// Each get advances the counter and wraps to 1 at 0xFFFF, so numbers run from 1 to 65534 and 0
    /// is never returned.
    /// </summary>
    public int TrxID {
      get {
        trxID++;
        if(trxID >= 0xFFFF) {
          trxID = 1;
        }
        return trxID;
      }
    }
    //MbMetal Read [0]0               0                      6        0xFF 0x02 0x           0x02D0        0x20
    //                 ---------------------------------------- Hdr ----------------------Command------
    //                 000105DA000006FF02000002D01000150D
    //PCRecv           3ED50000000005DA010200011006          
    //PC2PLC           3ED6000000000635020100000008
    //PCRecv           3ED60000000405286201000008
    void ReadGroup(MbGroup grp) {
      MbDevice device = grp.Device as MbDevice;
      if(device.IsBit) {
        ReadBitGroup(grp, device);
      }
      else {
        ReadWordGroup(grp, device);
      }
    }

    void ReadBitGroup(MbGroup grp, MbDevice device) {
      // Start time for CatchSlowIO, which judges the whole group's time against 1000.
      long t = SwUtils.T;

      MemoryBuffer all = new MemoryBuffer(1024);
      foreach(Peken peken in grp.PekenList) {
        FillSpace1Byte(all, grp, peken);
        MemoryBuffer mem = new MemoryBuffer(128);
        mem.AppendBeUshort(TrxID);
        mem.AppendBeShort(0);
        mem.AppendBeShort(6);
        mem.Append(grp.UnitNo ?? mgr.Config.UnitNo); //取自组配置，如果组中没有Unit配置，则取主站Unit
        mem.Append(device.ReadCode);
        mem.AppendBeUshort(peken.Address);
        mem.AppendBeShort(peken.Point);
        h.WriteFlush(mem.ToBytes);

        h.ReadBeShort(); //transactionIdentifier 事务标识
        h.ReadBeShort(); //protocolIdentifier 协议标识符
        h.ReadBeShort(); //len
        h.Read1Byte(); //Unit

        int fc = h.Read1Byte(); //FunctionCode
        int recvBytes = h.Read1Byte(); //len
        // A function code of 128 or more marks an exception reply, whose next byte is the
        // exception code rather than a byte count; that is why recvBytes is passed to
        // GetErrorText.
        Assert.IsTrue(fc < 128, "Modbus read error '0x{0}' '{1}'", fc.ToString("X"), GetErrorText(recvBytes));

        byte[] batches = h.ReadBytes(recvBytes);
        // Bits come packed eight to a byte, rounded up: Point 10 needs (10+7)/8 = 2 bytes.
        Assert.IsTrue(recvBytes == (peken.Point + 7) / 8
          , "Modbus read length error: expected {0} bytes, received {1}", (peken.Point + 7) / 8, recvBytes);
        byte[] enlarge = BitUtils.Enlarge8(batches); //每个bit都单独变成一个byte
        all.Append(enlarge);
      }
      CatchSlowIO(t, grp, 1000);
      _BitReadComplete(grp, all.ToBytes);
    }

    /// PC2PLC 3ED70000000005B4010300A20001
    ///PCRecv 3ED700000000062C360300400100
    void ReadWordGroup(MbGroup grp, MbDevice device) {
      long t = SwUtils.T;

      MemoryBuffer all = new MemoryBuffer(2048);
      foreach(Peken peken in grp.PekenList) {
        FillSpace1Word(all, grp, peken);
        MemoryBuffer mem = new MemoryBuffer(128);
        mem.AppendBeShort(TrxID);
        mem.AppendBeShort(0);
        mem.AppendBeShort(6);
        mem.Append(grp.UnitNo ?? mgr.Config.UnitNo); //取自组配置，如果组中没有Unit配置，则取主站Unit
        mem.Append(device.ReadCode);
        mem.AppendBeUshort(peken.Address);
        mem.AppendBeShort(peken.Point);
        h.WriteFlush(mem.ToBytes); //PC2PLC 3EB0000000000635010300260001

        h.ReadBeShort(); //transactionIdentifier 事务标识
        h.ReadBeShort(); //protocolIdentifier 协议标识符
        h.ReadBeShort(); //len
        h.Read1Byte(); //Unit

        int fc = h.Read1Byte(); //FunctionCode
        int recvBytes = h.Read1Byte(); //len
        Assert.IsTrue(fc < 128, "Modbus read error '0x{0}' '{1}'", fc.ToString("X"), GetErrorText(recvBytes));

        byte[] batches = h.ReadBytes(recvBytes);
        // Each register is two bytes, so Point 4 must return 8.
        Assert.IsTrue(recvBytes == peken.Point * 2
          , "Modbus read length error: expected {0} bytes, received {1}", peken.Point * 2, recvBytes);
        all.Append(batches);
      }
      CatchSlowIO(t, grp, 1000);
      _WordReadComp(grp, all.ToBytes);
    }

    /// <summary>
    /// The manager hears of the loss before the socket is closed; the worker loop then reconnects
    /// on its next pass.
    /// </summary>
    void _Disconnect(Exception e) {
      logger.W(TcpUtils.GetTcpErrMsg(h.IPClient, e));
      mgr._OnDiscontd();
      mgr._OnDisconnect(e);
      h.CloseSocket();
    }
  }
}
