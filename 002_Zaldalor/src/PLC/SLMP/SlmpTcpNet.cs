/*
 * Runs an SLMP client over TCP. One worker loop in _ThPekenReq connects when needed, takes queued
 * items and turns them into group reads, single bit or word writes, or a change-notification call
 * on Mgr. Each command builds a frame on Config.Header, sends it through the shared TcpConnector
 * and reads the reply while holding lock0, so a send is always followed by its own reply. Large
 * reads and writes are split into frames within MAX_B bits or MAX_W words, and group reads
 * zero-fill gaps before copying slices back into each block. I/O failures close the socket and
 * pause, and the next connect attempt clears the queue.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

using Zaldalor.Concurrent;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Support;
using Zaldalor.TCP;
using Zaldalor.Utils;

namespace Zaldalor.PLC.SLMP
{
  internal class SlmpTcpNet : PLCNet
  {
    /// <summary>
    /// Must be set before the loop runs; Config and every event report go through it.
    /// </summary>
    public SlmpManager Mgr { get; set; }
    SlmpConfig Config { get {return Mgr.Config;} }

    /// <summary>
    /// Held around each send-and-receive pair so that calls from other threads cannot interleave
    /// their frames on the one connection.
    /// </summary>
    private readonly object lock0 = new object();
    /// <summary>
    /// Created with size 128 and cleared on every connect attempt, so items queued while the link
    /// is down are dropped.
    /// </summary>
    TsQueue<object> qqW = new TsQueue<object>(128);                         // 통신 요청 Queue
    TcpConnector h = new TcpConnector();

    #region slmp 패킷 utils

    /// <summary>
    /// MAX_B caps the bits per bit-read frame; MAX_W caps the words per word frame, and MAX_W2 is
    /// the same cap in bytes (960*2).
    /// </summary>
    private const int MAX_B = 7168;                                         //0.01ms 당 1회씩 접속할 경우, 이론값은 최대 7168 Bit (448워드)
    private const int MAX_W  = 960;
    private const int MAX_W2 = 1920;                                        //0.01ms 당 1회씩 접속할 경우, 이론값은 최대 960워드. 960워드(1920byte)=15360bit
                              //전이중방식, 비트방식:7168비트=448워드, 워드방식:960워드=15360비트
                              //반이중방식, 비트방식:1024비트=64워드,  워드방식:128워드=2048비트
                              //출처:http://www.mitsubishielectric.co.kr/MEKOREA/fileDown.do?lvlCd=P3&cmsFileId=89600 (최종확인:2011년 12월 27일)

    enum eRsp
    {
      /// <summary>
      /// Used only to label assertion messages in Rsp.
      /// </summary>
      LedErrOff = 1,
      ReadBit,
      ReadWord,
      WriteBit,
      WriteWord
    }
    #region  serial command

    /// single read/write
    static byte[] READ  = new byte[] { 0x01, 0x04 };
    /// <summary>
    /// Sent low byte first, so these are command values 0x0401 (read) and 0x1401 (write).
    /// </summary>
    static byte[] WRITE = new byte[] { 0x01, 0x14 };

    /// bit or word
    static byte[] BIT  = new byte[] { 0x01, 0x00 };
    /// <summary>
    /// Subcommand bytes: 0x0001 selects bit units and 0x0000 word units.
    /// </summary>
    static byte[] WORD = new byte[] { 0x00, 0x00 };

    #endregion serial command

    #endregion slmp 패킷 utils

    public SlmpTcpNet()
    {
    }

    /// <summary>
    /// Work reaches the worker loop only through this queue.
    /// </summary>
    public void Enqueue(object o)
    {
      qqW.Enqueue(o);
    }

    #region PLCNet Members

    public virtual bool IsConnected
    {
      get { return h.Connected; }
    }

    public override void _ThPekenReq()
    {
      while (true)
      {
        try
        {
          // Connecting comes before dequeuing, so nothing is taken from the queue while
          // disconnected.
          if (false == h.Connected) { TryToConnect(); continue; }

          var o = qqW.Dequeue();
          
          if (o is Group)
          {
            // The read is timed, and the start time and a 1000 threshold are handed to
            // CatchSlowIO.
            long t                              = SwUtils.T;
            SlmpGroup grp                       = o as SlmpGroup;
            ReadGroup(grp);
            CatchSlowIO(t, grp, 1000);
          }
          else if (o is BitBlock)                                        //비트블록을 쓰기
          {
            BitBlock blk                        = o as BitBlock;
            WriteOneBit(blk);
            Mgr._OnWrited(blk);
          }
          else if (o is WordBlock)                                       //워드블록을 쓰기
          {
            WordBlock blk                       = o as WordBlock;
            // Sends the whole block in one frame through WriteArr1W, without WriteArrW's
            // splitting.
            WriteArr1W(blk.Group.Device, blk.Address, blk.Encode);
            Mgr._OnWrited(blk);
          }
          else if (o is DoInvokeChgdBlockNow)
          {
            // Queued like any request, so notification runs on this thread after the reads queued
            // before it.
            Mgr._InvokeChgdWordsAndBits();
          }
          else
          {
            Assert.Fail("Unknown queue object");
          }
        }
        catch (ThreadAbortException e)
        {
          logger.I("SlmpTcpNet {0}", e.Message);                  //aborting dereg thread
          h.CloseSocket();
          break;
        }
        catch (ObjectDisposedException e) { TcpError(e); }
        catch (IOException e)             { TcpError(e); }
        catch (Exception e)
        {
          logger.E(e);
          Mgr._OnLogEnque( e.Message );
        }
      }
    }

    #endregion PLCNet Members

    /// <summary>
    /// Logs, tells Mgr, closes the socket, then waits 1000 before the loop tries to reconnect.
    /// </summary>
    private void TcpError(Exception e)
    {
      logger.W(TcpUtils.GetTcpErrMsg(h.IPClient, e));

      Mgr._OnDiscontd();
      h.CloseSocket();
      LockUtils.Wait(1000);
    }

    private void TryToConnect()
    {
      // Clears the queue before connecting; if Connect throws, the loop's handlers catch it and
      // the next pass tries again.
      qqW.Clear();

      h.Connect(new TcpComm { Ip = Config.IpAddress, PortNo = Config.Port, RollCnt = Config.RollingCount });
      Mgr._OnContd();
    }

    private void WriteOneBit(BitBlock block)
    {
      lock (lock0)
      {
        // The Header argument is the count of bytes appended after the header plus 2: 2+2+3+1+2+1
        // = 11 here, +2 = 13 (0x0d).
        MemoryBuffer mb  = Config.Header(0x0d);
        mb.Append(WRITE);
        mb.Append(BIT);
        Append3ByteAddr(mb, block.Address);
        mb.Append(new byte[] { block.Device.Code });
        mb.AppendLeShort(block.Point);
        // One data byte with the point in the high nibble: 0x10 for on, 0x00 for off, the same
        // packing DeComp expands.
        mb.Append(block.IsBitOn ? 0x10 : 0x00);

        h.Flush(mb);
        Rsp(eRsp.WriteBit);
      }
    }

    #region Group Read
        
    private void ReadGroup(Group grp)
    {
      if (grp.IsBit) { GrpReadBit(grp); return; }
      GrpReadWord(grp);
    }

    private void Append3ByteAddr(MemoryBuffer mb, int addr)
    {
      // Writes four little-endian bytes and steps the position back one, so only the low three
      // bytes stay ahead of the device code; 100 is sent as 64 00 00.
      mb.AppendLeInt(addr);
      mb.PosShift(-1);
    }

    private void GrpReadBit(Group grp)
    {
      // Holds one byte per bit point, so a byte offset equals a bit offset from grp.FromAddress.
      MemoryBuffer buff = new MemoryBuffer(0x4000);

      foreach (var p in grp.PekenList)
      {       
        //blank fill : 이조각과 지난조각이 띄엄띄엄 떨어져있으면, 공백을 0으로 채운다
        int shift                   = p.Address - grp.FromAddress - buff.Length;
        buff.Fill(shift, 0);
        MemoryBuffer bits           = ReadArrB(grp.Device, p.Address, p.Point);
        buff.Append( DeComp(bits) );
      }

      _BitReadComp(grp, buff.ToBytes);
    }

    /// <summary>
    /// Each response byte holds two points, high nibble first, and this expands them to one byte
    /// per point, so 0x10 0x11 becomes 1,0,1,1. Any nibble other than 0 or 1 fails the assertion.
    /// </summary>
    private MemoryBuffer DeComp(MemoryBuffer bits)
    {
      int size                      = bits.Length * 2;

      bits.PosChange(0);
      MemoryBuffer mb               = new MemoryBuffer(size);
      while (mb.Length < size)
      {
        int i                       = bits.Read1Byte();
        switch (i)
        {
          case 0x00: mb.Append(new byte[] { 0, 0         }); break;
          case 0x01: mb.Append(new byte[] { 0, 1         }); break;
          case 0x10: mb.Append(new byte[] { 1, 0         }); break;
          case 0x11: mb.Append(new byte[] { 1, 1         }); break;
          default  : Assert.Fail("Bit decomp error");     break;
        }
      }
      return mb;
    }

    private void GrpReadWord(Group grp)
    {
      MemoryBuffer buff = new MemoryBuffer(0x4000);

      foreach (var p in grp.PekenList)
      {       
        // Word offsets count two bytes each, so with a group from 100 a chunk at 105 starts at
        // byte 10.
        int shift                   = ((p.Address - grp.FromAddress) * 2) - buff.Length;
        buff.Fill(shift, 0);
        buff.Append(ReadArrW(grp.Device, p.Address, p.Point*2));
      }

      _WordReadComp(grp, buff.ToBytes);
    }

    /// <summary>
    /// Copies Point*2 bytes for each block from its offset in the group buffer, then stores and
    /// decodes them; a block reaching past the buffer makes Array.Copy throw.
    /// </summary>
    private void _WordReadComp(Group grp, byte[] bb_all)
    {
      foreach (WordBlock blk in grp.BlockList)
      {
        int shift                   = (blk.Address - grp.FromAddress)*2;
        byte[] bb                   = new byte[blk.Point*2];
        Array.Copy(bb_all, shift, bb, 0, bb.Length);
        blk.SetRawBytes(bb);
        blk.Decode(bb);
      }
    }

    /// <summary>
    /// One byte per bit: a block is flagged only when its byte differs. On the group's first scan
    /// every block is flagged once, so all initial values are reported.
    /// </summary>
    private void _BitReadComp(Group grp, byte[] bb_all)
    {
      foreach (BitBlock blk in grp.BlockList)
      {
        int shift                   = blk.Address - grp.FromAddress;
        if (blk.Byte != bb_all[shift]) { blk.IsChanged = true; blk.Byte = bb_all[shift]; }
      }

      if (grp.IsFirstScanInvoke)
      {
        foreach (BitBlock blk in grp.BlockList)
          blk.IsChanged             = true;

        grp.IsFirstScanInvoke       = false;
      }
    }
    #endregion Group Read
    

    public void WriteArrW(Device d, int addr, MemoryBuffer mb)
    {
      // The zero pad keeps whole words, and the count of words written is then mb.Length/2.
      if (NumUtils.IsOddNumber(mb.Length)) { mb.Append(0); }     //DW쓰기 할 경우에 홀수 바이트 전송하면 PLC에서 두개째 Byte를 Clear 해버림

      mb.PosChange(0);
      // Splits into MAX_W2-byte frames with addresses stepping MAX_W words: 2000 bytes go as 1920
      // bytes at addr, then 80 bytes at addr+960. With an exact multiple, the last call gets no
      // bytes and sends nothing.
      int cnt                       = mb.Length/MAX_W2;
      for (int i=0; i<cnt; i++)
        WriteArr1W(d, addr+MAX_W*i, mb.ReadBytes(MAX_W2));

      WriteArr1W(d, addr+MAX_W*cnt, mb.ReadBytesRest());
    }

    #region Read Write common

    /// <summary>
    /// Reads the fixed 11-byte part. Bytes 7-8 hold the data length, which includes the 2-byte end
    /// code at 9-10. The rest is read before the end code is checked, so the stream stays aligned
    /// even when the assertion fails.
    /// </summary>
    private MemoryBuffer Rsp(eRsp action)
    {
      MemoryBuffer mb               = h.ReadBuf(11);

      mb.PosChange(7);
      int dataLeng                  = mb.ReadLeUshort();
      int errCodes                  = mb.ReadLeUshort();
      Assert.IsTrue(dataLeng >= 2, "{0} invalid response data length {1}", action, dataLeng);
      MemoryBuffer rest = h.ReadBuf(dataLeng - 2);
      Assert.AreEqual(0, errCodes, "{0} error {1}", action, ErrText(errCodes));
      return rest;
    }


    public void Loopback()
    {
      // Returns quietly when disconnected; otherwise the 14-byte reply (11 + 2 + 1) is read and
      // discarded unchecked.
      if (false == h.Connected) return;

      lock (lock0)
      {
        MemoryBuffer mb               = Config.Header(9);
        
        mb.Append(new byte[] { 0x19, 0x06 });
        mb.AppendLeUshort(0);
        mb.AppendLeUshort(1);
        mb.Append(0x01);
        h.Flush(mb);

        h.ReadBytes(14);
      }
    }

    public void ModelName()
    {
      lock (lock0)
      {
        MemoryBuffer mb               = Config.Header(6);
        
        mb.Append(new byte[] { 0x01, 0x01 });
        mb.AppendLeUshort(0);
        h.Flush(mb);

        h.ReadBuf(7);
        // Signed reads here and in CmdControl hand negative values for codes from 0x8000 up;
        // ErrText's ushort cast restores them. The end code is not checked before the name is
        // read.
        int dataLeng                  = h.ReadLeShort();
        int errCodes                  = h.ReadLeShort();
        Assert.IsTrue(dataLeng >= 2, "ModelName invalid response data length {0}", dataLeng);
        String modelAscii             = h.ReadAscii(dataLeng - 2);                                      //4 (words) * 2 (per word) + 2byte(errorcode)
        logger.I(modelAscii);
      }
    }

    /// 0x0002:LED OFF 0x0003:LOCAL EN RESET
    public void CmdControl(int cmd)
    {
      // Sends cmd as the command word with subcommand 0; unlike Rsp, a nonzero end code is only
      // logged.
      lock (lock0)
      {
        MemoryBuffer mb               = Config.Header(6);
        
        mb.AppendLeUshort(cmd);
        mb.AppendLeUshort(0);
        h.Flush(mb);

        h.ReadBuf(7);
        int dataLeng                  = h.ReadLeShort();
        int errCodes                  = h.ReadLeShort();
        if (0 != errCodes) logger.I(ErrText(errCodes));
        Assert.IsTrue(dataLeng >= 2, "CmdControl invalid response data length {0}", dataLeng);
        h.ReadBuf(dataLeng - 2);
      }
    }
    #endregion Read Write common


    #region Bit Read / Write

    /// <summary>
    /// Each response byte carries two bits, so the remainder is psize minus twice the bytes held.
    /// For 7200 bits, one 7168-bit frame returns 3584 bytes, then 32 bits are read at addr+7168.
    /// </summary>
    private MemoryBuffer ReadArrB(Device d, int addr, int psize)
    {
      MemoryBuffer mb               = new MemoryBuffer(psize);
      int cnt                       = psize/MAX_B;
      for (int i=0; i<cnt; i++)
        mb.Append(ReadArr1B(d, addr+i*MAX_B, MAX_B));

      mb.Append(ReadArr1B(d, addr+cnt*MAX_B, psize-(mb.Length*2)));
      return mb;
    }


    /// PLC에 한점당 1bit를 표현해서 최대 0x0100 = 256bit(32byte)를 한번에 보낼 수 있음
    /// baseaddr   : bit 단위
    /// psize      : bit 단위
    /// ret        : PLC에서 0x10 ==> 0x01 로 2배로 압축됨으로 풀면 2배로 퍼짐  
    private MemoryBuffer ReadArr1B(Device d, int addr, int psize)
    {
      // A zero count sends nothing, which keeps an exact multiple of MAX_B from producing an empty
      // frame.
      if (psize == 0) return new MemoryBuffer(0);

      lock (lock0)
      {
        MemoryBuffer mba               = Config.Header(0x0c);
        
        mba.Append(READ);
        mba.Append(BIT);
        Append3ByteAddr(mba, addr);
        mba.Append(new byte[] { d.Code });
        mba.AppendLeUshort(psize);
        h.Flush(mba);

        return Rsp(eRsp.ReadBit);
      }
    }

    #endregion

    #region Word Read / Write

    public MemoryBuffer ReadArrW(Device d, int addr, int bsize)
    {
      // bsize counts bytes and must be even. For 4000 bytes, two 960-word frames give 3840 bytes,
      // then (4000-3840)/2 = 80 words are read at addr+1920.
      Assert.IsTrue(NumUtils.IsMultiple(bsize, 2), "ReadArrW Word Only Support Even, arg size:{0}", bsize);
      MemoryBuffer mb               = new MemoryBuffer(bsize);
      int cnt                       = bsize/MAX_W2;
      for (int i=0; i<cnt; i++)
        mb.Append(ReadArr1W(d, addr+i*MAX_W, MAX_W));

      mb.Append(ReadArr1W(d, addr+cnt*MAX_W, (bsize-mb.Length)/2));
      return mb;
    }


    /// PLC에 word 1개에 16bit를 표현하고 최대 0x0480 = 0x900 = 2304bit 한번에 보낼 수 있음
    /// baseaddr   : bit 단위 주소
    /// psize      : bit 단위 갯수
    private MemoryBuffer ReadArr1W(Device d, int addr, int psize)
    {
      // ReadArrW passes psize as a word count of at most MAX_W; a zero count sends nothing.
      if (psize == 0) return new MemoryBuffer(0);

      lock (lock0)
      {
        MemoryBuffer mb               = Config.Header(12);
        
        mb.Append(READ);
        mb.Append(WORD);
        Append3ByteAddr(mb, addr);
        mb.Append(new byte[] { d.Code });
        mb.AppendLeUshort(psize);
        h.Flush(mb);

        return Rsp(eRsp.ReadWord);
      }
    }

    /// bit 단위 갯수
    private void WriteArr1W (Device d, int addr, byte[] bs)
    {
      // An empty array sends nothing, which WriteArrW relies on when its length is an exact
      // multiple of MAX_W2.
      if (bs.Length == 0) return;

      lock (lock0)
      {
        MemoryBuffer mb               = Config.Header(12 + bs.Length);
        
        mb.Append(WRITE);
        mb.Append(WORD);
        Append3ByteAddr(mb, addr);
        mb.Append(new byte[] { d.Code });
        // The point count is the number of words, bs.Length/2, and the Header argument is 12 plus
        // the data bytes.
        mb.AppendLeShort(bs.Length/2);
        mb.Append(bs);
        h.Flush(mb);

        Rsp(eRsp.WriteWord);
      }
    }
    #endregion Word Read / Write


    #region error 처리

    private string ErrText(int intcode)
    {
      string msg                    = string.Empty;
      // The cast maps a negative int from a signed read back to its 16-bit code, so -16295 becomes
      // 0xC059.
      ushort ushortcode             = (ushort) intcode;
      switch (ushortcode)
      {
          case 0x0055:
            msg = "Write fail, Enable Write at RUN time with GX Developer"; break;
          case 0x4031:
          case 0xC056:
            msg = "The maximum address must not be exceeded"; break;
          case 0xC050:
            msg = "Binary or Ascii Comm Error -> Change Binary Mode"; break;
          case 0xc051:
          case 0xc052:
          case 0xc053:
          case 0xc054:
            msg = "Correct the number of read/write points"; break;
          case 0xc059:
            msg = "Command or subcommand invalid"; break;
          case 0xc05b:
            msg = "Unknown device memory"; break;
          case 0xc05f:
            msg = "Check station no, default 0"; break;
          case 0xc061:
            msg = "Cmd error"; break;
          default:
            msg = "Unk"; break;
      }
      // Unlisted codes still show their hex value, with "Unk" as the hint.
      return string.Format("0x{0:X4}, {1}", ushortcode, msg);
    }
    #endregion error 처리
  }
}
