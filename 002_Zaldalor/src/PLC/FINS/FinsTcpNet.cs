/*
 * Talks to a PLC over FINS framed in TCP from one worker loop that drains a queue: a Group
 * triggers a read, a BitBlock or WordBlock a write, and DoInvokeChgdBlockNow the manager's change
 * callbacks. Each connection opens with a node address handshake. Reads are split into requests of
 * at most 990 words, each sent and answered under lock0. Connection errors close the socket, tell
 * the manager and make the loop reconnect.
 */
using System;
using System.Threading;
using Zaldalor.Concurrent;
using Zaldalor.Utils;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Support;
using Zaldalor.TCP;
using System.IO;

namespace Zaldalor.PLC.FINS
{
    internal class FinsTcpNet: PLCNet
    {
        public FinsManager Mgr
        {
            get;
            set;
        }

        public FinsConfig Cfg
        {
            get
            {
                return Mgr.Config;
            }
        }

        static byte[] HEADER_FINS = { (byte)'F', (byte)'I', (byte)'N', (byte)'S'};

        object lock0 = new object();

        /// <summary>
        /// Work items for the loop, capacity 128; cleared on each connect, so requests queued
        /// before a disconnect are dropped.
        /// </summary>
        TsQueue<Object> qqW = new TsQueue<object>(128);

        public void Enqueue(Object o)
        {
            qqW.Enqueue(o);
        }

        public virtual bool Contd
        {
            get
            {
                return h.Connected;
            }
        }
        #region ALL
        TcpConnector h = new TcpConnector();

        const int MAX_W = 990;

        private int seqNo;

        public override void _ThPekenReq()
        {
            while (true)
            {
                try
                {
                    // While disconnected nothing is dequeued: each pass retries the connect and
                    // starts over.
                    if (!h.Connected)
                    {
                        TryToConnect();
                        continue;
                    }

                    Object o = qqW.Dequeue();
                    if (o is Group)
                    {
                        var grp = o as Group;
                        long t = SwUtils.T;
                        ReadGroup(grp);
                        CatchSlowIO(t, grp, 1000);
                    }
                    else if (o is BitBlock)
                    {
                        var v = o as BitBlock;
                        WriteOneBlock(v);
                        Mgr._OnWrited(v);
                    }
                    else if (o is WordBlock)
                    {
                        var v = o as WordBlock;
                        WriteOneBlock(v);
                        Mgr._OnWrited(v);
                    }
                    else if (o is DoInvokeChgdBlockNow)
                    {
                        Mgr._InvokeChgdWordsAndBits();
                    }
                    else
                    {
                        Assert.Fail("Unknown queue object");
                    }
                }
                catch (ThreadAbortException e)
                {
                    logger.I("FinsTcpNet {0}", e.Message);
                    h.CloseSocket();
                    break;
                }
                catch (ObjectDisposedException e)
                {
                    // Socket and stream errors go through TcpError, which drops the connection so
                    // the next pass reconnects.
                    TcpError(e);
                }
                catch (IOException e)
                {
                    TcpError(e);
                }
                catch (Exception e)
                {
                    // Other errors are logged and passed to the manager, and the connection stays
                    // open.
                    logger.E(e);
                    Mgr._OnLogEnque(e.Message);
                }
            }
        }

        private void TryToConnect()
        {
            qqW.Clear();
            h.Connect(new TcpComm() { Ip = Cfg.IpAddress, PortNo = Cfg.Port });

            FinsSessInit();
        }

        private void FinsSessInit()
        {
            // Node address request: "FINS", then length 12 for the bytes after the length field:
            // command word 0, error word 0, three zero bytes and the own node number.
            MemoryBuffer mb = new MemoryBuffer(32);
            mb.Append(HEADER_FINS);
            mb.AppendBeInt(12);
            mb.Append(new byte[4]);
            mb.Append(new byte[4]);
            mb.Append(0);
            mb.Append(0);
            mb.Append(0);
            mb.Append(Cfg.NodeMe);
            h.WriteFlush(mb.ToBytes);

            // Bytes 12 to 15 of the 24-byte reply are its error word; a nonzero last byte rejects
            // the node number, which then steps up and wraps from 256 to 10, e.g. 255 becomes 10.
            byte[] ret = h.ReadBytes(24);
            if (ret[15] != 0)
            {
                logger.E("FINS Session Error, Source Node No Auto Rolling '{0}'", Cfg.NodeMe);
                Cfg.NodeMe++;
                if (Cfg.NodeMe > 255)
                {
                    Cfg.NodeMe = 10;
                }
                // The next pass reconnects and asks again with the new node number.
                h.CloseSocket();
            }
            else
            {
                Mgr._OnContd();
            }
        }

        private void TcpError(Exception e)
        {
            // Warns with the TCP error text, marks the link down and waits 1000 before the loop
            // tries to connect again, so retries are paced.
            logger.W(TcpUtils.GetTcpErrMsg(h.IPClient, e));
            Mgr._OnDiscontd();
            h.CloseSocket();
            LockUtils.Wait(1000);
        }
        #endregion

        #region Read

        /// <summary>
        /// Builds the start shared by read and write frames: "FINS", the given length, command 2,
        /// error 0, then eight FINS header bytes ending with the PLC and own node numbers. The
        /// length counts every byte after the length field: 8 for command and error, the 8 here,
        /// and what the caller adds; a read adds 10, giving 26.
        /// </summary>
        private MemoryBuffer Header(int length)
        {
            MemoryBuffer mb = new MemoryBuffer(HeaderSize);
            mb.Append(HEADER_FINS);
            mb.AppendBeInt(length);
            mb.Append(new byte[] { 0, 0, 0, 2 });
            mb.Append(new byte[4]);
            mb.Append(new byte[] { 128, 0, 2, 0 });
            mb.Append(Cfg.NodePLC);
            mb.Append(0);
            mb.Append(0);
            mb.Append(Cfg.NodeMe);
            return mb;
        }

        
        private int HeaderSize
        {
            get
            {
                return 32;
            }
        }

        /// <summary>
        /// Zero-fills up to each range's byte offset (Address - FromAddress) * 2. Example:
        /// FromAddress 100, buffer 8 bytes long, range at 110 gives 20 - 8 = 12 zero bytes before
        /// its words.
        /// </summary>
        private void ReadGroup(Group grp)
        {
            MemoryBuffer mb = new MemoryBuffer(8192);
            foreach (var p in grp.PekenList)
            {
                var head = (p.Address - grp.FromAddress) * 2 - mb.Length;
                mb.Fill(head, 0);
                mb.Append(ReadArr(grp.Device, p.Address, p.Point));
            }
            if (grp.IsBit)
            {
                _BitReadComp(grp, mb.ToBytes);
            }
            else
            {
                _WordReadComp(grp, mb.ToBytes);
            }
        }

        /// <summary>
        /// 原码取长字（2Word）的情况属于异常报文应该改变接收长度但现在总取一样长度所以没有问题
        /// 282:1K 564:2K 990:3.5K(8.1K?)
        /// </summary>
        public MemoryBuffer ReadArr(Device d, int addr, int point)
        {
            // Full 990-word chunks first, then the rest. Example: 2000 points give 2 chunks and a
            // last read of 20; with 1980 the last read is 0 and returns an empty buffer.
            MemoryBuffer mb = new MemoryBuffer(point * 2);
            int steps = point / MAX_W;
            for (int i = 0; i < steps; i++)
            {
                mb.Append(ReadArrStep(d, addr + i * MAX_W, MAX_W));
            }
            mb.Append(ReadArrStep(d, addr + steps * MAX_W, point - mb.Length/2));
            return mb;
        }

        public int NextSeqNo
        {
            get
            {
                // Counts up to 32768, then the next call resets to 1, so the value fits the
                // two-byte field it is written into.
                if (seqNo <= short.MaxValue)
                {
                    return Interlocked.Increment(ref seqNo);
                }
                else
                {
                    Interlocked.Exchange(ref seqNo, 1);
                    return 1;
                }
            }
        }

        private MemoryBuffer ReadArrStep(Device d, int addr, int point)
        {
            if (point == 0)
            {
                return new MemoryBuffer(0);
            }
            // The lock keeps one request and its reply together on the socket, since the reply is
            // read right after the send without checking the sequence number.
            lock (lock0)
            {
                MemoryBuffer mb = new MemoryBuffer(64);
                mb.Append(Header(26));
                mb.AppendBeUshort(NextSeqNo);
                // Command 01 01 reads a memory area: area code, start address, bit position 0,
                // then the word count.
                mb.Append(1);
                mb.Append(1);
                mb.Append(new byte[] { d.Code });
                mb.AppendBeUshort(addr);
                mb.Append(0);
                mb.AppendBeUshort(point);
                h.Flush(mb);

                // Reply: 4 magic bytes and a 4-byte length, then 22 bytes skipped (command and
                // error words, FINS header, command and end code), leaving length - 22 data bytes.
                h.ReadBytes(4);         // fina ヘッダー
                int length = h.ReadBeInt();
                h.ReadBytes(22);        // SEQ番号までバイプ
                MemoryBuffer reply = h.ReadBuf(length - 22);

                Assert.AreEqual(point * 2, reply.Length,
                    "Expected [{0}] Read [{1}]", point * 2,
                    reply.Length);

                return reply;
            }
        }

        /// <summary>
        /// Two zero bytes sit where reads put the sequence number; command 01 02 writes a memory
        /// area, with the bit area code for bit blocks. The reply body is read and discarded so the
        /// stream stays aligned for the next frame.
        /// </summary>
        private void WriteOneBlock(Block block)
        {
            MemoryBuffer mbWrite = new MemoryBuffer(64);
            mbWrite.Append(new byte[2]);
            mbWrite.Append(1);
            mbWrite.Append(2);
            if (block.IsBit)
            {
                mbWrite.Append(new byte[] { block.Device.BitCode });
            }
            else
            {
                mbWrite.Append(new byte[] { block.Device.Code });
            }
            mbWrite.AppendBeUshort(block.Address);
            mbWrite.Append(block.BitIndex);
            mbWrite.AppendBeShort(block.Point);
            mbWrite.Append(block.Encode);

            MemoryBuffer mb = new MemoryBuffer(128);
            mb.Append(Header(mbWrite.Length + 16));
            mb.Append(mbWrite.ToBytes);
            h.Flush(mb);

            h.ReadBytes(4);         // fina ヘッダー 
            int len = h.ReadBeInt();
            h.ReadBytes(len);
        }

        private void _WordReadComp(Group grp, Byte[] all)
        {
            foreach (WordBlock wb in grp.BlockList)
            {
                // Word offsets become byte offsets: Address 105 in a group from 100 with Point 3
                // takes bytes 10 to 15.
                int head = (wb.Address - grp.FromAddress) * 2;
                byte[] ret = new byte[wb.Point * 2];
                Array.Copy(all, head, ret, 0, ret.Length);
                wb.SetRawBytes(ret);
                wb.Decode(ret);
            }
        }

        private void _BitReadComp(Group grp, byte[] org)
        {
            // PLCから読んできた時、相変わらずWord単位で反転している為反転、その後Bitに拡大を行ったため反転してもとに戻す
            int cnt;
            for (cnt = 0; cnt < org.Length / 2; cnt++)
            {
                Array.Reverse(org, cnt * 2, 2);
            }
            Byte[] big = BitUtils.Enlarge8(org);
            foreach (BitBlock sb in grp.BlockList)
            {
                // The index treats big as one entry per bit, 16 per word: Address 102 in a group
                // from 100 with BitIndex 5 reads entry 37.
                int idx1 = sb.Address - grp.FromAddress;
                idx1 *= 16;
                int idx2 = idx1 + sb.BitIndex;
                Assert.IsTrue(idx2 < big.Length,
                    "{0}'s index[{1}] IndexOutOfRangeException",
                    sb, idx2);
                Byte b = big[idx2];
                Boolean isChanged = !sb.Byte.Equals(b);
                if (!isChanged)
                {
                    continue;
                }
                sb.IsChanged = true;
                sb.Byte = big[idx1 + sb.BitIndex];
                
            }
            // On the first scan every bit block is flagged once, even if unchanged; then the flag
            // is cleared.
            if (grp.IsFirstScanInvoke)
            {

                foreach (BitBlock sb in grp.BlockList)
                {
                    sb.IsChanged = true;
                }
                grp.IsFirstScanInvoke = false;
            }
        }

        #endregion
    }
}
