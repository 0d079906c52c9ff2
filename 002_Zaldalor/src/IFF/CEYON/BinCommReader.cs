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
                var t0 = SwUtils.T;

                /**********************************************************
                 * 发送数据
                 **********************************************************/
                var rm = iff.Req;
                // Request frame: 5, ReaderID, ChNo, Addr, Size, then the checksum.
                rm.Append(new byte[] { 5 });
                rm.Append(ReaderID);
                rm.Append(ChNo);
                rm.Append(iff.Addr);
                rm.Append(iff.Size);
                Chksum(rm);
                IffComm.logger.I("->RF Read {0} {1} {2}", SwUtils.F(t0), h.PortName, rm.ToHex);
                h.Write(rm.ToBytes);

                /**********************************************************
                 * 接收数据 
                 * 
                 * Tag> 5, ReaderID, ChNo, Size, DATA, ErrCode, Chksum
                 * RF > 6, ReaderID, ChNo, TAG_ID, Chksum
                 **********************************************************/
                var rsp = iff.Rsp;
                // A 3 is appended after what ReadUntil(3) returns, so the buffer and the log end
                // with terminator 3.
                rsp.Append(h.ReadUntil(3));
                rsp.Append(new byte[] { 3 });
                IffComm.logger.I("<-RF Read {0} {1} {2}", SwUtils.F(t0), h.PortName, rsp.ToHex);

                rsp.ResetSeek();
                var state = rsp.ReadByte();
                rsp.ReadByte(); // ReaderID
                rsp.ReadByte(); // ChNo
                // Status 0x15 means the next byte is the tag error code. Otherwise the data
                // follows ChNo directly.
                if (state == 0x15) iff.ErrCode = rsp.ReadByte(); // 读取标签错误代码

                // Exactly iff.Size bytes are read as ASCII.
                iff.ReadV = rsp.ReadAscii(iff.Size);
            }
            catch (Exception ex) { IffComm.logger.E(ex); }
            finally { h.QuietClose(); }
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
