using System;
using Zaldalor.IO;
using Zaldalor.Logging;
using Zaldalor.Utils;

namespace Zaldalor.RFID.Ceyon
{
  /// <summary>
  /// Ceyon Area Package 1.3 응용 예제 No 1 ~ No 3<br/>
  /// Ceyon THF RFID 리더기 시작 파라메터<br/>
  /// 9,600 / 19,200 - NoParity, 8 dataBits, 1 StopBit<br/>
  /// </summary>
  [Obsolete("Use Zaldalor.IFF.CEYON.BinCommReader")]
  public class CeyonCommReader : CeyonReader
  {
    private SerialComm serial = new SerialComm();

    private static Logger logger = Logger.GetLogger();

    public CeyonCommReader() : base()
    {
    }

    /// <summary>
    /// Sends one fixed frame and closes the port in every case; exceptions are only logged, so the
    /// caller cannot tell whether the switch succeeded.
    /// </summary>
    public void ChangeBinaryMode(int portNo)
    {
      try
      {
        serial.PortName = "COM"+ portNo;
        serial.Open();
        Assert.IsTrue(serial.IsOpen, "Open Fail COM{0}", portNo);
        // The timeout is set after Open and bounds the ReadUntil wait for the reply.
        serial.ReadTimeout = 2000;
        logger.I("CEYON RFID Ascii(CAP1.3) -> Binary(CAP1.3S) Try Change");

        // Area 0 에 8400h Word 데이터를 Binary 형식 저장장치 속성으로 전환 합니다.
        MemoryBuffer mb = new MemoryBuffer(32);
        // The frame starts with a raw 0x05 byte; every field after it is sent as two ASCII hex
        // characters, BCC included.
        mb.Append(ENQ);
        mb.AppendAscii("01"); // ADR
        mb.AppendAscii("18"); // CMD
        mb.AppendAscii("0B"); // LA        
        mb.AppendAscii("01"); // 0x01 Area0 Data Change Binary Mode
        mb.AppendAscii("DE"); // BCC
        mb.AppendAscii("2B"); // BCC
        serial.Write(mb.ToBytes);
        
        // The reply is read up to and including the 0x03 end byte.
        byte[] rep = serial.ReadUntil(ETX);
        logger.I("CEYON RFID Ascii(CAP1.3) -> Binary(CAP1.3S) Change, Rep:{0}", HexaUtils.ToString(rep));
      }
      catch (Exception e)
      {
        logger.E(e.Message);
      }
      finally
      {
        serial.QuietClose();
      }
    }

    /// <summary>
    /// Retry must be 1..10 and cmd 0x80..0x83. Each attempt opens and closes the port. Returns an
    /// empty string when every attempt fails.
    /// </summary>
    public virtual String Read(int port, int read_timeout, int cmd, int start, int size, int retry)
    {
      Boolean b;
      b = NumUtils.RangeCheck(retry, 1, 10);
      Assert.IsTrue(b, "Retry support 1~10");

      b = NumUtils.RangeCheck(cmd, 0x80, 0x83);
      Assert.IsTrue(b, "Command 0x80~0x83 channel 1->0x80, 2->0x81");

      // http://support.microsoft.com/kb/323441/en-us
      serial.PortName = "COM" + port;

      logger.I("Read Req. COM{0} read_timeout:{1}ms Retry:{2}", port, read_timeout, retry);
      for (int i = 0; i < retry; i++)
      {
        long w1 = SwUtils.T;
        serial.Open();
        // A failed open skips the attempt before the try block, so nothing is logged for it.
        if (serial.IsOpen == false)
        {
          continue;
        }
        logger.I("{0} Connected Current Retry:{1}", SwUtils.F(w1), i + 1);
        w1 = SwUtils.T;

        // Rfid Lib. Bug 큰데이터를 요청 하고 리턴 값이 ACK / NAK 인 경우 Read 할 때. 
        // 오류 Data Exception 데이터 포트 예외 발생.. 타임 아웃 발생 문제... 값이 4000 이상인 경우 문제 발생 -> 문제 원인 100ms 로 해결
        serial.ReadTimeout = read_timeout; // default 500 smallest 50ms   ms == millisecond == 1000us;

        try
        {
          _readReq(cmd, start, size);
          // A NAK reply also returns an empty string, and it does so at once, with no further
          // retries.
          return _readRep(size);
        }
        catch (System.IO.IOException e)
        {
          logger.I("COMM ERROR {0}", e.Message);
        }
        catch (Exception e)
        {
          logger.E(e);
        }
        finally
        {
          logger.I("{0} Read Current Retry[{1}]", SwUtils.F(w1), i + 1);
          serial.QuietClose();
        }
      }
      return String.Empty;
    }

    private void _readReq(int cmd, int start, int size)
    {
      logger.I("Read Req. Command:0x{0:x}, Pos[{1}] Size[{2}]", cmd, start, size);
        
      MemoryBuffer mb = new MemoryBuffer(32);
      mb.Append(ENQ);
      mb.Append( 0x01 );
      mb.Append( cmd);
      mb.Append( start);
      mb.Append( size );

      AddChksum(mb);

      serial.Write(mb.ToBytes);
    }

    /// <summary>
    /// The checksum is the byte sum of everything in the buffer, including the leading 0x05,
    /// wrapping at 256. Example: 0x05 + 0xFF gives 0x04.
    /// </summary>
    private void AddChksum(MemoryBuffer mb)
    {
      byte chksum = 0;

      foreach (var b in mb.ToBytes)
      {
        chksum += b;
      }

      mb.Append(new byte[] { chksum });
    }

    private String _readRep(int size)
    {
      MemoryBuffer mb = new MemoryBuffer(512);

      mb.Append(serial.ReadUntil(ETX));

      logger.I("RR:{0}", mb.ToHex);

      mb.ResetSeek();

      // Reply layout is start byte, ADR, LEN, then data. A 0x15 start byte means NAK, and the byte
      // after LEN is the error code.
      byte sch = mb.ReadByte();
      mb.ReadByte(); // ADR
      mb.ReadByte(); // LEN

      if (sch.Equals(NAK))
      {
        byte err = mb.ReadByte();
        logger.E("Read Nak, {0}", GetErrorText(err));        
        return String.Empty;
      }

      // Reads exactly size ASCII characters after the three header bytes.
      String dataStr = mb.ReadAscii(size);

      logger.I("Read Complete [{0}] [{1}]", size, dataStr);

      return dataStr;
    }

  }
}
