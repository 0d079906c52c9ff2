/*
 * Talks to an RFID reader over TCP in a binary framing. Write and Read build a request into the
 * IffObject's Req buffer (ENQ, ReaderID, channel, address, size, optional ASCII data, then a
 * one-byte sum), send it, read the reply up to ETX into Rsp, and turn it into ErrCode, ErrText
 * and, for reads, ReadV. Every call shares the single TcpConnector h, which TcpConnect opens on
 * demand from IpAddr and PortNo and which an operation closes again when its IffObject has IsClose
 * set. ChgAsciiMode and ChgBinaryMode send fixed mode-switch frames and close the socket
 * afterwards.
 */
using System;
using Zaldalor.TCP;
using Zaldalor.Utils;

namespace Zaldalor.IFF.CEYON
{
    /// <summary>
    /// CeRF AR-Command CAP1.3s-Mode Class Library
    /// </summary>
    public class BinTcpReader : CeRF
    {
        public string IpAddr { get; set; }

        internal TcpConnector h = new TcpConnector();

        public BinTcpReader()
        {
            // Default port; T5 and T6 are copied into each TcpComm that TcpConnect builds.
            PortNo = 1470;

            T5 = T6 = 2;
        }

        /// <summary>
        /// Sends a fixed binary frame with ReaderID as its second byte and the byte sum last. No reply
        /// is read, and the socket is always closed afterwards, even if the send fails.
        /// </summary>
        public void ChgAsciiMode()
        {
            try
            {
                TcpConnect();
                if (!h.Connected) return;
                IffComm.logger.I("CEYON RFID Binary(CAP1.3S) -> Ascii(CAP1.3) Try Change");

                MemoryBuffer mb = new MemoryBuffer(8);
                mb.Append(new byte[] { 0x05, (byte)ReaderID, 0x18, 0x0B, 0x01, 0x86 });
                ChksumBin(mb);
                h.WriteFlush(mb.ToBytes);

                IffComm.logger.I("CEYON RFID Binary(CAP1.3S) -> Ascii(CAP1.3) Change, {0}",
                    mb.ToHex);
            }
            catch (Exception e)
            {
                IffComm.logger.E(e);
            }
            finally
            {
                h.CloseSocket();
            }

        }
        public void ChgBinaryMode()
        {
            try
            {
                TcpConnect();
                if (!h.Connected) return;
                IffComm.logger.I("CEYON RFID Ascii(CAP1.3) -> Binary(CAP1.3S) Try Change");

                // Unlike ChgAsciiMode, this frame is sent as ASCII hex text after ENQ, and its
                // last two-character fields are fixed text rather than a value from ChksumBin.
                MemoryBuffer mb = new MemoryBuffer(32);
                mb.Append(ENQ);
                mb.AppendAscii(ReaderID.ToString("X2"));
                mb.AppendAscii("18");
                mb.AppendAscii("0B");
                mb.AppendAscii("01");
                mb.AppendAscii("DE");
                mb.AppendAscii("0B");
                h.WriteFlush(mb.ToBytes);
                IffComm.logger.I("CEYON RFID Ascii(CAP1.3) -> Binary(CAP1.3S) Change, {0}",
                    mb.ToHex);
            }
            catch (Exception e)
            {
                IffComm.logger.E(e);
            }
            finally
            {
                h.CloseSocket();
            }   
        }
        protected void TcpConnect()
        {
            // An open connection is reused. A new TcpComm with RetryCnt 1 is built from the
            // current IpAddr, PortNo, T5 and T6 only when h is not connected, so changes to these
            // apply on the next connect.
            if (!h.Connected)
                h.Connect(new TcpComm { RetryCnt = 1, T5 = this.T5, T6 = this.T6, Ip = IpAddr, PortNo = PortNo });
        }
        public void TcpClose() { h.CloseSocket(); }

        public void WR(IffObject w, IffObject r)
        {
            // w,r = keepTCP연결 유지여부
            w.KeepTcp = true;
            r.KeepTcp = !r.IsClose;

            Write(w);
            // T8 is the pause between the write and the read. The read is skipped when h is no
            // longer connected, for example after a failed connect or a write whose IsClose closed
            // the socket.
            Concurrent.LockUtils.Wait(T8);
            if (h.Connected) Read(r);
        }

        /// <summary>
        /// Appends the 8-bit sum of every byte already in mb; the byte addition wraps, so 0xF0 plus
        /// 0x20 leaves 0x10. It must run last, after the rest of the frame is built.
        /// </summary>
        void ChksumBin(MemoryBuffer mb)
        {
            byte checksum = 0;
            foreach (byte b in mb.ToBytes)
            {
                checksum += b;
            }
            mb.Append(checksum);
        }

        public override void Write(IffObject iff)
        {
            long t = SwUtils.T;
            try
            {
                // Size must be non-zero and Req still empty, because the frame is appended to Req
                // and a reused object would keep its earlier request in front of the new one.
                Assert.AreNotEqual(0, iff.Size, "BinTcpReader write size not set");
                Assert.AreEqual(0, iff.Req.Length, "BinTcpReader IffObject use always new object");

                TcpConnect();
                if (!h.Connected) { iff.ErrText = string.Format("Connect fail {0}/{1}", h.IpAddress, h.Port); return; }

                MemoryBuffer mb = iff.Req;
                mb.Append(ENQ);
                mb.Append(ReaderID);
                // Write sends the channel through AdjustChNo, while Read sends ChNo as it is.
                mb.Append(AdjustChNo(ChNo));
                mb.Append(iff.Addr);
                mb.Append(iff.Size);
                // WriteV is appended as ASCII, with Size passed as its length.
                mb.AppendAscii(iff.Size, iff.WriteV);
                ChksumBin(mb);

                IffComm.logger.I("->RF Write {0} {1} [{2}]", SwUtils.F(t), h.IPClient, mb.ToHex);

                h.WriteFlush(mb.ToBytes);

                MemoryBuffer mbr = iff.Rsp;
                // The reply is read up to ETX, and ETX is appended after those bytes so that Rsp
                // and the log end with it.
                mbr.Append(h.ReadUntil(ETX));
                mbr.Append(ETX);

                IffComm.logger.I("<-RF Write {0} {1} [{2}]", SwUtils.F(t), h.IPClient, mbr.ToHex);

                mbr.ResetSeek();
                // The reply starts with a status byte followed by two bytes that are skipped. Only
                // on a non-ACK status is the next byte read as ErrCode.
                byte status = mbr.ReadByte();
                mbr.ReadBytes(2);

                if (status == ACK) iff.ErrCode = 0;
                else
                {
                    iff.ErrCode = mbr.Read1Byte();
                    iff.ErrText = string.Format("Nak Write Fail, {0}", status);
                }
            }
            catch (Exception e)
            {
                iff.ErrText = e.Message;
                IffComm.logger.E(e);
            }
            finally
            {
                // Closing depends only on IsClose, so it also happens after an exception, a NAK or
                // a failed connect; otherwise the connection stays open for the next call.
                if (iff.IsClose) TcpClose();
            }
        }

        public override void Read(IffObject iff)
        {
            long t = SwUtils.T;
            try
            {
                TcpConnect();
                if (!h.Connected)
                {
                    iff.ErrText = string.Format("Connect fail {0}/{1}", h.IpAddress, h.Port);
                    return;
                }

                MemoryBuffer mb = iff.Req;
                mb.Append(ENQ);
                mb.Append(ReaderID);
                mb.Append(ChNo); // READ는 ChNo
                mb.Append(iff.Addr);
                mb.Append(iff.Size);
                ChksumBin(mb);

                IffComm.logger.I("->RF Read  {0} {1} [{2}]", SwUtils.F(t), h.IPClient, mb.ToHex);

                h.WriteFlush(mb.ToBytes);

                MemoryBuffer mbr = iff.Rsp;
                mbr.Append(h.ReadUntil(ETX));
                mbr.Append(ETX);
                IffComm.logger.I("<-RF Read  {0} {1} [{2}]", SwUtils.F(t), h.IPClient, mbr.ToHex);

                mbr.ResetSeek();
                byte status = mbr.ReadByte();
                mbr.ReadByte();
                mbr.ReadByte();
                // On STX the data follows the two skipped bytes, and Size ASCII characters are
                // read into ReadV. Any other status is treated as a NAK whose next byte is the
                // error code.
                if (status == STX)
                {
                    iff.ReadV = mbr.ReadAscii(iff.Size);
                    iff.ErrCode = 0;
                }
                else
                {
                    iff.ErrCode = mbr.ReadByte();
                    iff.ErrText = string.Format("Nak {0}/{1}", h.IPClient, iff.ErrCode);
                }
            }
            catch (Exception e)
            {
                IffComm.logger.E(e);
                iff.ErrText = e.Message;
            }
            finally
            {
                if (iff.IsClose) TcpClose();
            }
        }
        public override string ToString()
        {
            return string.Format("Ceyon BinaryMode TcpReader");
        }
    }
}
