/*
 * Runs the PC-link exchange with a PLC over TCP from one worker loop that takes items from qqW. A
 * PcGroup becomes one RSD read per peken, and the words are merged and handed out to the group's
 * blocks. A Block becomes one WSD write, and a DoInvokeChgdBlockNow item asks the manager to
 * publish changed blocks. While disconnected, the loop reconnects first, and reconnecting empties
 * the queue. Socket and IO errors close the connection and report the disconnect. Assert failures,
 * such as an error code from the PLC, are only logged.
 */
using Zaldalor.Concurrent;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.PCLINK.Model;
using Zaldalor.PLC.Support;
using Zaldalor.TCP;
using Zaldalor.Utils;
using System;
using System.IO;
using System.Threading;
using System.Text;
namespace Zaldalor.PLC.PCLINK {
  /* <rsd> [x] [y] [jg] [pj]
     2                STX      
     2                Station No
     3                RSD       
     ,                ,
     2                Count / word
     ,                ,
     4                Address
     Chksum           ex)(SUM08)
                     CR + LF
  */

  /* <wsd> [x] [y] [jg] [pj]
     2                STX      
     2                Station No
     3                WSD
     ,                , 1
     2                Count / word
     ,                , 2
     4                Address
     ,                , 3
     word
     ,                , 4
     word
     Chksum
     CR + LF
*/
  internal class PcTcpNet : PLCNet {

    /// <summary>
    /// STX opens every request frame, and LF ends every response line that ReadUntil drains to.
    /// </summary>
    private const byte STX = 0x02;
    private const byte LF = 0x0a;
    private const string CRLF = "\r\n";
    private const string READ_CONT = "RSD";
    private const string WRITE_CONT = "WSD";

    private const string STD_REG = "STD";
    private const string STD_CALL = "CLD";

    private const string DELIMETER = ",";
    private const string OK = "OK";
    
    public PcManager mgr { get; set; }

    /// <summary>
    /// Maps the two-character code of a non-OK response to text. Any other code gives "Unknown
    /// ErrCode [xx]".
    /// </summary>
    private string GetErrText(string code) {
      switch (code) {
        case "01":
          return "NOT EXIST CMD";
        case "02":
          return "NOT EXIT D-Register";
        case "04":
          return "DATA SETTING ERROR";
        case "08":
          return "INVALID FORMAT";
        case "11":
          return "CHECKSUM ERROR";
        case "12":
          return "Monitoring Command Error";
        default:
          return string.Format("Unknown ErrCode [{0}]", code);
      }
    }

    private PcConfig Config { get { return mgr.Config; } }

    /// <summary>
    /// Work queue shared by Enqueue callers and the worker loop. TryToConnect clears it, so items
    /// queued before a reconnect are dropped.
    /// </summary>
    private TsQueue<object> qqW = new TsQueue<object>(256);

    #region Public Method

    public bool Connected { get { return h.Connected; } }
    public void Enqueue(Object o) {
      qqW.Enqueue(o);
    }
    public TcpConnector h = new TcpConnector();
    // For Peken's Thread
    public override void _ThPekenReq() {
      // The loop exits only on ThreadAbortException, after closing the socket.
      while (true) {
        try {
          if (!h.Connected) {
            // After a connect attempt, the loop checks h.Connected again before taking any work.
            TryToConnect(); continue;
          }
          Object o = qqW.Dequeue();
          if(o is PcGroup){
            var grp=o as PcGroup;
            ReadGroup(grp);
          }else if (o is Block) {
            Block block = o as Block;
            WriteOneBlock(block);
          }else if (o is DoInvokeChgdBlockNow) {
            mgr._InvokeChgdWordsAndBits();
          }
          else {
            Assert.Fail("Unknown queue object");
          }
        }
        catch (ObjectDisposedException e) {
          TcpError(e);
        }
        catch (IOException e) {
          TcpError(e);
        }
        catch (ThreadAbortException e) {
          logger.W("FeTcpNet {0}", e.Message);
          h.CloseSocket();
          break;
        }
        catch (AssertException e) {
          logger.W(e.Message);
        }
        catch (Exception e) {
          logger.E(e);
        }
      }
    }

    #endregion

    private void TcpError(Exception e) {
      logger.W(TcpUtils.GetTcpErrMsg(h.IPClient, e));
      mgr._OnDiscontd();
      h.CloseSocket();
    }
    /// <summary>
    /// Waits 500 ms before each attempt, then allows 10 s both to connect and for each receive.
    /// </summary>
    private void TryToConnect() {
      qqW.Clear();
      LockUtils.Wait(500);
      h.IpAddress = Config.IpAddress;
      h.Port = Config.Port;
      h.TryToConnect(10*1000);
      h.ChangeRecvTimeout(10*1000);
      mgr._OnContd();
    }
    private void WriteOneBlock(Block block) {
      WriteOneWord(block as PcWordBlock);
      mgr._OnWrited(block);
    }
    /// <summary>
    /// Frame: STX, 2-digit unit, WSD, count, 4-digit address, then for each word a comma and the
    /// HexaUtils.ToFF text of its two bytes, checksum, CRLF.
    /// </summary>
    public void WriteOneWord(PcWordBlock block) {
      LockUtils.Wait(Config.DelayTime);
      MemoryBuffer mb = new MemoryBuffer(256);
      mb.Append(new byte[] { STX });
      mb.AppendAscii(Config.UnitNo.ToString("d2"));
      mb.AppendAscii(WRITE_CONT);
      mb.AppendAscii(DELIMETER);
      mb.AppendAscii(block.Point.ToString("d2"));
      mb.AppendAscii(DELIMETER);
      mb.AppendAscii(block.Address.ToString("d4"));

      // block.Encode is read back two bytes per word, so it must supply at least Point*2 bytes.
      MemoryBuffer ba = new MemoryBuffer(block.Point*2);
      ba.Append(block.Encode);
      ba.ResetSeek();
      MemoryBuffer send_body = new MemoryBuffer(128);
      for (int i = 0; i < block.Point; i++)
      {
        send_body.AppendAscii(DELIMETER);
        var b = ba.ReadBytes(2);
        var d=HexaUtils.ToFF(b);
        send_body.AppendAscii(d);
      }
      mb.Append(send_body.ToBytes);
      mb.AppendAscii(Chksum(mb.ToBytes));
      mb.AppendAscii(CRLF);

      // STX, station, command and one separator are read and discarded; only the two-character
      // result code is checked.
      h.WriteFlush(mb.ToBytes);
      h.Read1Byte();
      h.ReadAscii(2);
      h.ReadAscii(3);
      h.ReadAscii(1);
      String resCode = h.ReadAscii(2);
      bool resOK = resCode.Equals(OK);
      // On error, the rest of the line is drained before the assert throws, so the next exchange
      // starts on a fresh frame.
      if (!resOK) {
        h.ReadUntil(LF);
      }
      Assert.IsTrue(resOK, "PCLINK Error:{0}/{1}", resCode, GetErrText(resCode));
      // On success, the two checksum characters and the rest of the line up to LF are consumed.
      h.ReadAscii(2);
      h.ReadUntilAscii(LF);
    }

    private void ReadGroup(PcGroup grp) {

      // Timing covers the whole group read and is passed to CatchSlowIO with a 2000 ms threshold.
      long t0 = SwUtils.T;

      ReadBitOrWordGroup(grp);

      CatchSlowIO(t0, grp, 2000);
    }
    /// <summary>
    /// Sums every byte except the first (STX) and returns the first byte of BitConverter.GetBytes
    /// as two uppercase hex digits. That is the low byte on little-endian machines, so a sum of
    /// 0x1A3 gives "A3".
    /// </summary>
    public string Chksum(byte[] bs) {
      int s = 0;
      for (int i = 1; i < bs.Length; i++) {
        s += bs[i] & 0xFF;
      }
      return BitConverter.GetBytes(s)[0].ToString("X2");
    }
    /// <summary>
    /// Sends one RSD request per peken and appends each reply's words to mb. An error reply or a
    /// bad hex digit returns early, skipping the completion step, so the blocks keep their old
    /// values.
    /// </summary>
    private void ReadBitOrWordGroup(PcGroup grp) {
      MemoryBuffer mb = new MemoryBuffer(4 * 1024);
      foreach (Peken peken in grp.PekenList) {
        FillSpace1Word(mb, grp, peken);
        LockUtils.Wait(Config.DelayTime);
        MemoryBuffer req = new MemoryBuffer(64);
        req.Append(new byte[] { STX });
        req.AppendAscii(Config.UnitNo.ToString("d2"));
        req.AppendAscii(READ_CONT);
        req.AppendAscii(DELIMETER);
        req.AppendAscii(peken.Point.ToString("d2"));
        req.AppendAscii(DELIMETER);
        req.AppendAscii(peken.Address.ToString("d4"));
        req.AppendAscii(Chksum(req.ToBytes));
        req.AppendAscii(CRLF);

        h.WriteFlush(req.ToBytes);
        h.Read1Byte();
        h.ReadAscii(2);
        h.ReadAscii(3);
        h.ReadAscii(1);
        String resCode = h.ReadAscii(2);
        bool resOK = resCode.Equals(OK);
        if (!resOK) {
          /* ,00 ,01  ,02 ,04  ,08 ,11  ,12 */
          h.ReadUntil(LF);
          // resOK is false here, so the assert throws with the decoded error text.
          Assert.IsTrue(resOK, "PCLINK Error:{0}/{1}", resCode, GetErrText(resCode));
          return;
        }
        MemoryBuffer bytes = new MemoryBuffer();
        // Each word in the reply is a one-character separator followed by four hex digits, high
        // byte first.
        for (int i = 0; i < peken.Point; i++) {
          h.ReadAscii(1);
          try {
            byte high = HexaUtils.StringToByte(h.ReadAscii(2));
            byte low = HexaUtils.StringToByte(h.ReadAscii(2));
            // Bit groups store each word low byte first, and word groups high byte first.
            if (grp.IsBit) {
              bytes.Append(new byte[] { low });
              bytes.Append(new byte[] { high });
            } else {
              bytes.Append(new byte[] { high });
              bytes.Append(new byte[] { low });
            }

          } catch (Exception e) {
            logger.E(e);
            h.ReadUntil(LF);
            return;
          }
        }
        h.ReadAscii(2); //checksum
        h.ReadUntil(LF);
        mb.Append(bytes.ToBytes);
      }

      if (grp.IsBit) {
        _BitReadComp(grp, mb.ToBytes);
      } else {
        _WordReadComp(grp, mb.ToBytes);
      }
    }
    /// <summary>
    /// A block's bytes start at (Address - FromAddress) * 2 in the merged buffer. Address 105 with
    /// Point 2 in a group from 100 copies bytes 10 to 13.
    /// </summary>
    private void _WordReadComp(PcGroup grp, byte[] batches) {
      int m;
      byte[] val;
      foreach (WordBlock bl in grp.BlockList) {
        m = (bl.Address - grp.FromAddress) * 2;
        val = new byte[bl.Point * 2];
        Array.Copy(batches, m, val, 0, val.Length);
        bl.SetRawBytes(val);

        bl.Decode(val);
      }
    }
    /// <summary>
    /// Indexes the enlarged array at (Address - FromAddress) * 16 + BitIndex, so word 3, bit 5
    /// reads index 53. Only differing bits are marked changed, except on the first scan, which
    /// marks every block. IsChanged is never cleared here.
    /// </summary>
    private void _BitReadComp(PcGroup grp, byte[] org) {
      byte[] ba = BitUtils.Enlarge8(org);
      foreach (BitBlock bl in grp.BlockList) {
        int m = bl.Address - grp.FromAddress;
        m *= 16;
        if (bl.Byte != ba[m + bl.BitIndex]) {
          bl.IsChanged = true;
          bl.Byte = ba[m + bl.BitIndex];
        }
      }
      if (grp.IsFirstScanInvoke) {
        foreach (BitBlock bl in grp.BlockList) {
          bl.IsChanged = true;
        }
        grp.IsFirstScanInvoke = false;
      }
    }
  }
}
