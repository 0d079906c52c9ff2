using System;
using System.Threading;
using Zaldalor.Concurrent;
using Zaldalor.IO;
using Zaldalor.Logging;
using Zaldalor.SECSFlow.Core.Object;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core
{
    /// <summary>
    /// SECS-I (SEMI E4) over a serial port. One line thread owns the port. To send a block it
    /// sends ENQ, waits T2 for EOT, sends the block and waits T2 for ACK, retrying RetryCount
    /// times. On ENQ from the peer it answers EOT and reads a block: length byte, 10-byte header,
    /// data, two checksum bytes (sum of header and data), each byte within T1, then ACK or NAK.
    /// A message is split into blocks of up to 244 data bytes numbered from 1, the last one with
    /// the E-bit; the blocks of a received message must follow within T4. On contention the
    /// master (IsMaster) keeps sending and the other side yields.
    /// </summary>
    class Secs1 : SECS
    {
        const byte ENQ = 0x05, EOT = 0x04, ACK = 0x06, NAK = 0x15;
        const int HEAD_SIZE = 10;
        const int MAX_DATA = 244;
        const int IDLE_POLL_MS = 50;

        static Logger logger = Logger.GetLogger();

        SerialComm sc;
        TsQueue<SFMessage> qqW = new TsQueue<SFMessage>(128);
        Thread _TLINE;

        byte[] lastHeader;
        MemoryBuffer recdBody;
        byte[] recdHeader;
        long lastBlockAt;

        public override bool Connected
        {
            get { return sc != null && sc.IsOpen; }
        }

        public override void Connect()
        {
            _TLINE = ThreadUtils.Invoke(_ThLine);
        }

        public override void Disconnect()
        {
            ThreadUtils.Kill(_TLINE);
            Close(new System.IO.IOException("DISCONNECT REQUEST"));
        }

        public override void Send(SFMessage msg)
        {
            qqW.Enqueue(msg);
        }

        void _ThLine()
        {
            while (mgr.Alive)
            {
                try
                {
                    if (!Connected) { Open(); continue; }
                    if (qqW.Size > 0) { SendMessage(qqW.Dequeue()); continue; }
                    int b = ReadByte(IDLE_POLL_MS);
                    if (b == ENQ) ReceiveBlock();
                    DropLateMessage();
                }
                catch (ThreadAbortException) { break; }
                catch (ThreadInterruptedException) { break; }
                catch (Exception e)
                {
                    logger.E(e);
                    Close(e);
                    LockUtils.Wait(config.Timeout5 * 1000);
                }
            }
        }

        void Open()
        {
            sc = new SerialComm { PortName = config.CommPort, BaudRate = config.BaudRate };
            try
            {
                sc.Open();
            }
            catch (Exception e)
            {
                mgr._OnLogEnqueue(string.Format("SECS-I OPEN ERROR {0} {1}", config.CommPort, e.Message));
                sc = null;
                LockUtils.Wait(config.Timeout5 * 1000);
                return;
            }
            mgr._OnLogEnqueue(string.Format("SECS-I OPENED {0}:{1}", config.CommPort, config.BaudRate));
            mgr._OnContd();
        }

        void Close(Exception e)
        {
            SerialComm old = sc;
            sc = null;
            if (old == null) return;
            old.QuietClose();
            mgr._OnLogEnqueue("SECS-I CLOSED " + config.CommPort);
            mgr._OnDiscontd(e);
        }

        /// <summary>The next byte within ms, or -1 when none came.</summary>
        int ReadByte(int ms)
        {
            sc.ReadTimeout = Math.Max(ms, 1);
            try
            {
                return sc.Read1Byte();
            }
            catch (TimeoutException)
            {
                return -1;
            }
        }

        void SendMessage(SFMessage msg)
        {
            msg.Encoding();
            T3On(mgr, msg);
            int blocks = Math.Max(1, (msg.Body.Length + MAX_DATA - 1) / MAX_DATA);
            for (int no = 1; no <= blocks; no++)
            {
                msg.Sx1SentBlockNo = no;
                if (!SendBlock(MakeBlock(msg, no, no == blocks)))
                {
                    mgr._OnLogEnqueue(string.Format("SECS-I SEND FAIL BLOCK {0} {1}", no, msg.LogHeader));
                    return;
                }
            }
            mgr._OnLogEnqueue(msg.LogFormatSx1());
            mgr._OnSentEnqueue(msg);
        }

        /// <summary>Length byte, header with R-bit, block number and E-bit, data, checksum.</summary>
        byte[] MakeBlock(SFMessage msg, int no, bool last)
        {
            byte[] header = msg.CopyHeader();
            header[0] = (byte)(config.IsMaster ? header[0] | 0x80 : header[0] & 0x7F);
            header[4] = (byte)((last ? 0x80 : 0) | ((no >> 8) & 0x7F));
            header[5] = (byte)no;
            int offset = (no - 1) * MAX_DATA;
            int size = Math.Min(MAX_DATA, msg.Body.Length - offset);

            MemoryBuffer mb = new MemoryBuffer(HEAD_SIZE + size + 3);
            mb.Append((byte)(HEAD_SIZE + size));
            mb.Append(header);
            mb.Append(msg.Body, offset, size);
            byte[] sum = mb.ToBytes;
            mb.AppendBeUshort(CheckSum(sum, 1, sum.Length - 1));
            return mb.ToBytes;
        }

        static int CheckSum(byte[] bs, int offset, int count)
        {
            int sum = 0;
            for (int i = offset; i < offset + count; i++) sum += bs[i];
            return sum & 0xFFFF;
        }

        bool SendBlock(byte[] block)
        {
            int t2 = config.Timeout2 * 1000;
            for (int tries = 0; tries <= config.RetryCount; tries++)
            {
                sc.Write(ENQ);
                int b;
                while ((b = ReadByte(t2)) != EOT)
                {
                    if (b < 0) break;
                    if (b == ENQ && !config.IsMaster)
                    {
                        ReceiveBlock();
                        tries--;
                        break;
                    }
                }
                if (b != EOT) continue;
                sc.Write(block);
                if (ReadByte(t2) == ACK) return true;
            }
            return false;
        }

        void ReceiveBlock()
        {
            sc.Write(EOT);
            int t1 = config.Timeout1 * 1000;
            int len = ReadByte(config.Timeout2 * 1000);
            if (len < HEAD_SIZE || len > HEAD_SIZE + MAX_DATA)
            {
                Nak(t1, "LENGTH " + len);
                return;
            }
            byte[] block = new byte[len + 2];
            for (int i = 0; i < block.Length; i++)
            {
                int b = ReadByte(t1);
                if (b < 0) { Nak(t1, "T1 TIMEOUT"); return; }
                block[i] = (byte)b;
            }
            if (CheckSum(block, 0, len) != ((block[len] << 8) | block[len + 1]))
            {
                Nak(t1, "CHECKSUM");
                return;
            }
            sc.Write(ACK);
            OnBlock(block, len);
        }

        /// <summary>Reads until the line is quiet for T1, then answers NAK.</summary>
        void Nak(int t1, string why)
        {
            while (ReadByte(t1) >= 0) { }
            sc.Write(NAK);
            mgr._OnLogEnqueue("SECS-I NAK " + why);
        }

        void OnBlock(byte[] block, int len)
        {
            byte[] header = new byte[HEAD_SIZE];
            Array.Copy(block, 0, header, 0, HEAD_SIZE);
            // A block sent again because our ACK was lost has the header of the last one.
            if (lastHeader != null && Convert.ToBase64String(lastHeader) == Convert.ToBase64String(header))
                return;
            lastHeader = header;

            int no = ((header[4] & 0x7F) << 8) | header[5];
            if (no <= 1 || recdBody == null)
            {
                recdHeader = header;
                recdBody = new MemoryBuffer(len);
            }
            recdBody.Append(block, HEAD_SIZE, len - HEAD_SIZE);
            lastBlockAt = SwUtils.T;
            if ((header[4] & 0x80) == 0) return;

            SFMessage recd = new SFMessage { Header = recdHeader, Body = recdBody.ToBytes, IsHsms = false };
            recdBody = null;
            mgr._OnLogEnqueue("RECD " + recd.LogFormatSx1());
            mgr._OnReadComplete(recd);
        }

        /// <summary>A message whose next block does not come within T4 is dropped.</summary>
        void DropLateMessage()
        {
            if (recdBody == null || !SwUtils.Gt(lastBlockAt, config.Timeout4 * 1000)) return;
            recdBody = null;
            lastHeader = null;
            mgr._OnLogEnqueue("SECS-I T4 TIMEOUT");
        }
    }
}
