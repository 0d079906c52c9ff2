/*
 * Builds and sends ASCII-hex read and write frames to an RF tag reader over the serial handle h.
 * Each call opens the port, appends the frame to iff.Req, reads the reply up to ETX, and closes
 * the port in finally. Failures are logged and stored in iff.ErrText instead of being thrown.
 * Every number is written as two uppercase hex characters, and the frame ends with the checksum
 * built by Chksum.
 */
namespace Zaldalor.IFF.CEYON
{
    // RF-300 cabel daisy chain to RS232 protocol 
    public class AscCommReader : BinCommReader
    {
        public override void Write(IffObject iff)
        {
            long T = Zaldalor.Utils.SwUtils.T; 

            try
            {
                Open();

                var mb = iff.Req;
                mb.Append(STX);
                mb.AppendAscii(ReaderID.ToString("X2"));
                // The write command encodes the channel plus 0x10; ChNo 1 gives 0x11, sent as
                // "11".
                int memoryControl = ChNo + 0x10;
                mb.AppendAscii(memoryControl.ToString("X2"));
                mb.AppendAscii(iff.Addr.ToString("X2"));
                // The length field is half of iff.Size; a Size of 8 is sent as "04".
                int size = iff.Size / 2;
                mb.AppendAscii(size.ToString("X2"));
                mb.AppendAscii(iff.WriteV);
                Chksum(mb); 

                // 송신 
                h.Write(mb.ToBytes); 
                IffComm.logger.I("->RF Read {0} {1} {2}", 
                    Zaldalor.Utils.SwUtils.F(T), h.PortName, mb.ToHex); 

                // 수신 
                iff.Rsp.Append(h.ReadUntil(ETX)); 
                IffComm.logger.I("<-RF Read {0} {1} {2}",
                    Zaldalor.Utils.SwUtils.F(T), h.PortName, iff.Rsp.ToHex); 

                // 성공: ACK; a NAK carries its error code as two hex chars after the reader id and channel
                iff.Rsp.ResetSeek();
                // A first byte other than ACK leaves ErrCode taken from the hex pair; "1F" gives
                // 31.
                if (iff.Rsp.ReadByte() == ACK) iff.ErrCode = 0;
                else
                {
                    // Skips the reader id and channel, two hex characters each.
                    iff.Rsp.ReadAscii(4);
                    iff.ErrCode = System.Convert.ToInt32(iff.Rsp.ReadAscii(2), 16);
                    iff.ErrText = string.Format("Nak Write Fail, {0}", iff.ErrCode);
                }
            }
            catch (System.Exception ex)
            {
                IffComm.logger.E(ex); 
                iff.ErrText = ex.Message; 
            }
            finally
            {
                h.QuietClose(); 
            }
        }

        public override void Read(IffObject iff)
        {
            long T = Zaldalor.Utils.SwUtils.T; 
            try
            {
                // 연결 
                Open(); 

                var mb = iff.Req; 
                // A read frame starts with ENQ and carries the plain channel number, unlike the
                // write frame.
                mb.Append(ENQ);
                mb.AppendAscii(ReaderID.ToString("X2"));
                mb.AppendAscii(ChNo.ToString("X2"));
                mb.AppendAscii(iff.Addr.ToString("X2"));
                mb.AppendAscii(iff.Size.ToString("X2"));
                Chksum(mb); 
            
                // 송신 
                h.Write(mb.ToBytes);
                IffComm.logger.I("{0}", mb.ToHex);

                // 수신 
                var mr = new Zaldalor.Utils.MemoryBuffer();
                mr.Append(h.ReadUntil(ETX));
                IffComm.logger.I("{0}", mr.ToHex);

                // 수신 파싱 
                mr.ResetSeek(); 
                mr.Read1Byte();                         // STX
                mr.ReadAscii(2);       // Reader ID
                mr.ReadAscii(2);       // Channel 
                // The Size ASCII characters of data follow the channel, before 0x03.
                iff.ReadV = mr.ReadAscii(iff.Size);     // 8H ~ 31H              
                // ErrCode is cleared only after parsing succeeds; an exception leaves it unchanged
                // and sets ErrText.
                iff.ErrCode = 0;
            }
            catch (System.Exception ex)
            {
                IffComm.logger.E(ex);
                iff.ErrText = ex.Message;
            }
            finally
            {
                h.QuietClose(); 
            }
        }

        // 관문 체크섬 
        private void Chksum(Zaldalor.Utils.MemoryBuffer mb)
        {
            // Adds every byte already in the buffer, including the leading control byte, into one
            // byte that wraps modulo 256. For example 0xF0 + 0x20 = 0x110 wraps to 0x10 and is
            // appended as "10".
            byte b = 0x00; 
            foreach (byte ch in mb.ToBytes)
            {
                b += ch; 
            }
            mb.AppendAscii(b.ToString("X2")); 
        }
    }
}
