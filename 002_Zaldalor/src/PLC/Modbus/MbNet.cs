/*
 * Shared core of the Modbus drivers. Subclasses put groups, blocks and markers on qqW through
 * Enqueue, and their polling thread takes them off again. After a group's replies are joined into
 * one buffer laid out from FromAddress, _BitReadComplete or _WordReadComp copies each block's
 * slice out of it.
 */
using System;
using Zaldalor.Concurrent;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Modbus.Model;

namespace Zaldalor.PLC.Modbus {
  /// <summary>
  /// Base of the Modbus transports (TCP and RTU): the manager, the request queue that the polling
  /// thread serves, and the decoding of read replies into blocks.
  /// </summary>
  internal abstract class MbNet : PLCNet {
    public abstract bool Connected { get; }
    public MbManager mgr { get; set; }
    protected TsQueue<object> qqW = new TsQueue<object>(256);

    public void Enqueue(object o) {
      qqW.Enqueue(o);
    }

    /// <summary>
    /// enlarge holds one byte per bit, so a block sits at Address - FromAddress; with FromAddress
    /// 100, the block at 103 reads enlarge[3]. IsChanged is only ever set to true here, never
    /// cleared.
    /// </summary>
    protected void _BitReadComplete(MbGroup grp, byte[] enlarge) {
      foreach(BitBlock block in grp.BlockList) {
        int blockOff = block.Address - grp.FromAddress; //block在batch中的偏移量
        if(block.Byte != enlarge[blockOff]) {
          block.IsChanged = true;
          block.Byte = enlarge[blockOff];
        }
      }

      // On the first scan every block is flagged as changed even when its byte matched, so the
      // starting state gets reported once; then the flag is turned off.
      if(grp.IsFirstScanInvoke) {
        foreach(BitBlock block in grp.BlockList) {
          block.IsChanged = true;
        }
        grp.IsFirstScanInvoke = false;
      }
    }

    /// <summary>
    /// 可能返回的码值：
    ///  1：功能码非法:从机硬件设备不支持该机能方式
    ///  2：地址异常  :对应的地址范围中，有从机无法处理的地址
    ///  4：从机出现异常，以及该异常原因无法反映在其他错误码上时
    ///  5：由于处理的数据量的大小，接收空间不足
    ///  6：从机正在处理指令中(接受到长处理的指令之后，返回错误代码，通知主机现在正在执行指令，不用发送新的指令了)
    ///  8：从机存储数据无法保证
    /// 10：网关路径无效
    /// 11：网关没有从的响应
    /// </summary>
    /// <param name="errcode"></param>
    /// <returns></returns>
    protected string GetErrorText(int errcode) {
      // errcode is the single error byte of an exception reply; codes 7 and 9 have no case and get
      // the "Unknown code" text.
      switch(errcode) {
        case 0x01: return "Err[0x01] Illegal Function";
        case 0x02: return "Err[0x02] Illegal Data Address";
        case 0x03: return "Err[0x03] Illegal Data Value";
        case 0x04: return "Err[0x04] Slave Device Failure";
        case 0x05: return "Err[0x05] Acknowledge";
        case 0x06: return "Err[0x06] Slave Device Busy";
        case 0x08: return "Err[0x08] Memory Parity Error";
        case 0x0A: return "Err[0x0A] Gateway Path Unavailable";
        case 0x0B: return "Err[0x0B] Gateway Target Device Failed To Respond";
      }
      return string.Format("Unknown code:'{0}'", errcode);
    }

    protected void _WordReadComp(Group grp, byte[] batches) {
      foreach(WordBlock block in grp.BlockList) {
        // Two bytes per word: with FromAddress 100, a block at 103 with Point 2 copies bytes 6 to
        // 9 of batches.
        int blockOff = (block.Address - grp.FromAddress) * 2; //block在batch中的偏移量
        byte[] data = new byte[block.Point * 2];
        Array.Copy(batches, blockOff, data, 0, data.Length);
        block.SetRawBytes(data);
        block.Decode(data);
      }
    }
  }
}
