using System;
using System.IO.Ports;
using Zaldalor.Utils;
using Zaldalor.IO;


namespace Zaldalor.IFF.CEYON
{
    public class BinCommReader : CeRF
    {
        internal SerialComm h = new SerialComm();

        protected void Open()
        {
            // PortNo 0 means not configured. Port n opens as "COMn".
            Assert.AreNotEqual(0, this.PortNo, "PortNo Not Set");
            h.PortName = "COM" + PortNo;
            h.Open();
            // The timeout is set after opening, in milliseconds, from T6 as adjusted by
            // AdjTimeout.
            h.ReadTimeout = AdjTimeout(this.T6); // ms
        }

        public override void Read(IffObject iff)
        {
            try
            {
                Open();

                /**********************************************************
                 * 发送数据
                 **********************************************************/
                var rm = iff.Req;
                // Request frame: 5, ReaderID, ChNo, Addr, Size, then the checksum.
                rm.Append(ENQ);
                rm.Append(ReaderID);
                rm.Append(ChNo);
                rm.Append(iff.Addr);
                rm.Append(iff.Size);

                /**********************************************************
                 * 接收数据 
                 * 
                 * Tag> 5, ReaderID, ChNo, Size, DATA, ErrCode, Chksum
                 * RF > 6, ReaderID, ChNo, TAG_ID, Chksum
                 **********************************************************/
                var rsp = Exchange(iff, "Read");
                var state = rsp.ReadByte();
                rsp.ReadByte(); // ReaderID
                rsp.ReadByte(); // ChNo
                // Status 0x15 means the next byte is the tag error code. Otherwise the data
                // follows ChNo directly.
                if (state == NAK) iff.ErrCode = rsp.ReadByte(); // 读取标签错误代码
                else
                {
                    // Exactly iff.Size bytes are read as ASCII.
                    iff.ReadV = rsp.ReadAscii(iff.Size);
                    iff.ErrCode = 0;
                }
            }
            catch (Exception ex) { IffComm.logger.E(ex); iff.ErrText = ex.Message; }
            finally { h.QuietClose(); }
        }

        /// <summary>
        /// The frame of BinTcpReader.Write on the serial line: 5, ReaderID, AdjustChNo(ChNo), Addr,
        /// Size, Size ASCII bytes, checksum. Only a 0x06 reply counts as success; any other status
        /// takes its error code from the byte after ReaderID and ChNo.
        /// </summary>
        public override void Write(IffObject iff)
        {
            try
            {
                Open();
                var rm = iff.Req;
                rm.Append(ENQ);
                rm.Append(ReaderID);
                rm.Append(AdjustChNo(ChNo));
                rm.Append(iff.Addr);
                rm.Append(iff.Size);
                rm.AppendAscii(iff.Size, iff.WriteV);
                var rsp = Exchange(iff, "Write");
                var state = rsp.ReadByte();
                rsp.ReadBytes(2); // ReaderID, ChNo
                iff.ErrCode = state == ACK ? 0 : rsp.Read1Byte();
            }
            catch (Exception ex) { IffComm.logger.E(ex); iff.ErrText = ex.Message; }
            finally { h.QuietClose(); }
        }

        /// <summary>
        /// Sends iff.Req with its checksum and reads the reply up to 3 into iff.Rsp. A 3 is appended
        /// after what ReadUntil(3) returns, so the buffer and the log end with terminator 3. The
        /// cursor is left at the reply's start.
        /// </summary>
        private MemoryBuffer Exchange(IffObject iff, string what)
        {
            var t0 = SwUtils.T;
            Chksum(iff.Req);
            IffComm.logger.I("->RF {0} {1} {2} {3}", what, SwUtils.F(t0), h.PortName, iff.Req.ToHex);
            h.Write(iff.Req.ToBytes);
            var rsp = iff.Rsp;
            rsp.Append(h.ReadUntil(ETX));
            rsp.Append(ETX);
            IffComm.logger.I("<-RF {0} {1} {2} {3}", what, SwUtils.F(t0), h.PortName, rsp.ToHex);
            rsp.ResetSeek();
            return rsp;
        }

        /// <summary>
        /// The checksum is the byte sum of everything already in the buffer, wrapping at 256.
        /// Example: 200 + 100 gives 44.
        /// </summary>
        private void Chksum(MemoryBuffer mb)
        {
            byte chks = 0;
            foreach (var e in mb.ToBytes) chks += e;
            mb.Append(new byte[] { chks });
        }
    }
}
