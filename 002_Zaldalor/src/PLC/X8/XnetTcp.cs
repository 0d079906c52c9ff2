/*
 * Drives a PLC link over one TCP connection from a single worker loop. Callers put X8Group scan
 * requests, Block writes or DoInvokeChgdBlockNow markers on the qqW queue, and _ThPekenReq takes
 * them one at a time, so each request is sent and its reply fully read before the next one starts.
 * Every request is framed by WriteWithDataLayer with node numbers, length and a CRC16. Read
 * replies are gathered per Peken into one buffer and decoded into the group's word or bit blocks.
 * Connection loss is reported to the X8Manager and followed by a reconnect on the next pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Zaldalor.Concurrent;
using Zaldalor.Logging;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Support;
using Zaldalor.PLC.X8.Model;
using Zaldalor.TCP;
using Zaldalor.Utils;
using System.Net.Sockets;
using System.IO;

namespace Zaldalor.PLC.X8
{
    class XnetTcp : PLCNet
    {
        const byte CTRL_BYTE = 0;

        /// <summary>
        /// Transaction counter placed in the second byte of each request's two-byte TNS field. It
        /// is a byte, so after 255 it wraps to 0.
        /// </summary>
        byte TNS;

        public TcpConnector h = new TcpConnector();

        /// <summary>
        /// Work queue shared between Enqueue callers and the worker loop. TryToConnect clears it,
        /// so work queued before a reconnect is dropped.
        /// </summary>
        TsQueue<object> qqW = new TsQueue<object>(256);

        public void Enqueue(object o)
        {
            qqW.Enqueue(o);
        }
        public X8Manager mgr { get; set; }

        public override void _ThPekenReq()
        {
            while (true)
            {
                try
                {
                    // Connecting is retried from the loop itself, so the queue is not read while
                    // disconnected.
                    if (!h.Connected)
                    {
                        TryToConnect();
                        continue;
                    }

                    object o = qqW.Dequeue();

                    if (o is X8Group)
                    {
                        X8Group grp = o as X8Group;
                        ReadBitOrWordGroup(grp);
                    }
                    else if (o is Block)
                    {
                        Block wb = o as Block;
                        WriteOneBlock(wb);
                    }
                    else if (o is DoInvokeChgdBlockNow)
                    {
                        mgr._InvokeChgdWordsAndBits();
                    }
                    else
                        Assert.Fail("Unknown queue object");
                }
                catch (ObjectDisposedException e)
                {
                    // Socket and stream failures report the disconnect and close the socket, which
                    // sends the next pass into TryToConnect. Other exceptions are only logged, and
                    // the connection is kept.
                    TcpError(e);
                }
                catch (IOException e)
                {
                    TcpError(e);
                }
                catch (ThreadAbortException e)
                {
                    // A thread abort closes the socket and leaves the loop for good.
                    logger.I("XnetTcp {0}", e.Message);
                    h.CloseSocket();
                    break;
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }
        }

        void TcpError(Exception e)
        {
            logger.W(TcpUtils.GetTcpErrMsg(h.IPClient, e));
            mgr._OnDiscontd();
            h.CloseSocket();
        }
        X8Config Config { get { return mgr.Config; } }
        void TryToConnect()
        {
            // Clears pending work and waits 1000, then takes address and port fresh from Config,
            // so config changes apply on every reconnect. 10000 is passed as both the connect
            // limit and the receive timeout.
            qqW.Clear();
            LockUtils.Wait(1000);
            h.IpAddress = Config.IpAddress;
            h.Port = Config.Port;
            h.TryToConnect(10000);
            h.ChangeRecvTimeout(10000);
            mgr._OnContd();
        }
        void WriteOneBlock(Block block)
        {
            if (block.IsBit) WriteOneBit(block as X8BitBlock);
            else WriteOneWord(block as X8WordBlock);
            // The manager is told of a write only after its reply was read without an exception.
            mgr._OnWrited(block);
        }
        void WriteOneWord(X8WordBlock block)
        {
            X8Group grp = block.Group as X8Group;

            MemoryBuffer mbReqWd = MakeWriteWord(block, grp);
            WriteWithDataLayer(mbReqWd);

            MemoryBuffer mbRspWd = new MemoryBuffer(16);

            // 아래 read는 동기화되어 있는 부분임
            mbRspWd.Append(h.ReadBytes(3)); // header
            // Exactly 3 + 1 + n + 2 bytes are read, so the stream stays aligned for the next
            // reply.
            int n = h.Read1Byte();
            mbRspWd.Append(n);
            mbRspWd.Append(h.ReadBytes(n)); // ns: CMD STS TNS(2), EXT STS after an error

            mbRspWd.Append(h.ReadBytes(2)); // CRC

            // 응답에서 에러 처리
            mbRspWd.ResetSeek();
            // Skipping 5 bytes passes the header, the length byte and CMD, leaving STS next. A
            // non-zero STS is turned into text by GetErrText.
            mbRspWd.ReadBytes(5);
            byte cmdSts = mbRspWd.ReadByte();
            mbRspWd.ReadLeShort();
            if (cmdSts != 0x00)
            {
                byte extSts = mbRspWd.ReadByte();
                string strErrText = GetErrText(cmdSts, extSts);
                Assert.Fail("Write word Err {0}:{1}",
                            cmdSts,
                            strErrText);
            }
        }
        void WriteWithDataLayer(MemoryBuffer v)
        {
            // Wraps the payload as DestNodeNo, SrcNodeNo, a zero byte, the payload length and the
            // payload, then appends a little-endian CRC16 computed over all of that.
            MemoryBuffer mbReqWrap = new MemoryBuffer(v.Length + 10);
            mbReqWrap.Append(Config.DestNodeNo);
            mbReqWrap.Append(Config.SrcNodeNo);
            mbReqWrap.Append(new byte[1]);
            mbReqWrap.Append(v.Length);
            mbReqWrap.Append(v.ToBytes);
            // The CRC table is static: it is built once from 0xA001 on first use and then shared
            // by every instance.
            if (table.Length < 1)
            {
                table = ChksumUtils.Crc16GenTable(0xA001);
            }
            ushort chksum = ChksumUtils.Crc16IBM(table, 0, mbReqWrap.ToBytes);
            mbReqWrap.AppendLeUshort(chksum);
            h.WriteFlush(mbReqWrap.ToBytes);
        }
        MemoryBuffer MakeWriteWord(X8WordBlock block, X8Group grp)
        {
            MemoryBuffer mb = new MemoryBuffer(128);
            // xnet transport layer (무시)
            mb.Append(2);
            mb.Append(0);
            byte[] btmp = new byte[2];
            btmp[1] = TNS++;
            mb.Append(btmp);
            // command pkt
            mb.Append(0x97);
            // Byte count of the data, two per point, so Point 3 gives 6.
            mb.Append(block.Point * 2);
            mb.Append(grp.DataTableNo);
            mb.Append(block.Device.Code);
            mb.Append(0xFF);
            mb.AppendLeUshort(block.Address);
            mb.Append(0);
            mb.Append(0xFF, 0xFF);
            mb.Append(block.Encode);
            return mb;
        }
        MemoryBuffer MakeWriteBit(X8BitBlock block, X8Group grp)
        {
            MemoryBuffer mb = new MemoryBuffer(128);
            // xnet transport layer (무시)
            mb.Append(2);
            mb.Append(0);

            byte[] btmp = new byte[2];
            btmp[1] = TNS++;
            mb.Append(btmp);
            // command pkt
            mb.Append(0x97);
            mb.Append(0x02);
            mb.Append(grp.DataTableNo);
            mb.Append(block.Device.Code);
            mb.Append(0xFF);
            mb.AppendLeUshort(block.Address);
            mb.Append(0);

            // Builds a 16-bit mask with only BitIndex set. BitArray.CopyTo packs bit 0 into the
            // low bit of the first byte, so BitIndex 10 gives bytes 0x00, 0x04. BitIndex must be 0
            // to 15.
            BitArray ba = new BitArray(16); // pt는 0이든 1이든 add
            ba[block.BitIndex] = true;
            byte[] masks = new byte[2];
            ba.CopyTo(masks, 0);
            mb.Append(masks); //msb
            // The value word is all ones for on and zero for off, and the mask above carries the
            // bit position.
            mb.AppendLeUshort(block.IsBitOn ? (ushort)0xFFFF : (ushort)0);

            return mb;
        }
        MemoryBuffer MakeXnetPeken(X8Group grp, Peken pek)
        {
            MemoryBuffer mb = new MemoryBuffer(64);
            // xnet transport layer (무시)
            mb.Append(2);
            mb.Append(0);

            byte[] btmp = new byte[2];
            btmp[1] = TNS++;
            mb.Append(btmp);

            // command pkt
            mb.Append(0x94);
            // Read requests carry no data, only the byte count for Point words and the start
            // address.
            mb.Append(pek.Point * 2);
            mb.Append(grp.DataTableNo);
            mb.Append(grp.Device.Code);
            mb.Append(0xFF);
            mb.AppendLeUshort(pek.Address);
            mb.Append(0);
            return mb;
        }
        void WriteOneBit(X8BitBlock block)
        {
            X8Group grp = block.Group as X8Group;

            MemoryBuffer mbreq = MakeWriteBit(block, grp);
            WriteWithDataLayer(mbreq);

            MemoryBuffer mbRspWd = new MemoryBuffer(16);
            // 아래 read는 동기화되어 있는 부분임
            mbRspWd.Append(h.ReadBytes(3)); // header
            int n = h.Read1Byte();
            mbRspWd.Append(n);
            mbRspWd.Append(h.ReadBytes(n)); // ns: CMD STS TNS(2), EXT STS after an error

            mbRspWd.Append(h.ReadBytes(2)); // CRC

            // 응답에서 에러 처리
            mbRspWd.ResetSeek();
            mbRspWd.ReadBytes(5);
            byte cmdSts = mbRspWd.ReadByte();
            mbRspWd.ReadLeShort();
            if (cmdSts != 0x00)
            {
                byte extSts = mbRspWd.ReadByte();
                string strErrText = GetErrText(cmdSts, extSts);
                Assert.Fail("Read Err {0}:{1}",
                            cmdSts,
                            strErrText);
            }
        }
        void ReadBitOrWordGroup(X8Group grp)
        {
            //
            // WORD & BIT IO 시간 측정
            //
            long t = SwUtils.T;

            // Collects the data of all of the group's Pekens back to back; FillSpace1Word is given
            // this buffer before each request.
            MemoryBuffer mbResult = new MemoryBuffer(4096);
            foreach (Peken pek in grp.PekenList)
            {
                FillSpace1Word(mbResult, grp, pek);

                MemoryBuffer mbReqWd = MakeXnetPeken(grp, pek);
                WriteWithDataLayer(mbReqWd);

                //응답 메시지 가공
                MemoryBuffer mbRspHdr = new MemoryBuffer(256);
                // 아래 read는 동기화되어 있는 부분임
                mbRspHdr.Append(h.Read1Byte()); // header
                mbRspHdr.Append(h.Read1Byte());
                mbRspHdr.Append(h.Read1Byte());
                int n = h.Read1Byte();
                mbRspHdr.Append(n);
                mbRspHdr.Append(h.ReadBytes(n)); // ns

                mbRspHdr.Append(h.ReadBytes(2));

                // 응답에서 에러 처리
                mbRspHdr.ResetSeek();
                // Skips header, length and CMD. STS and TNS follow, and on success the next Point
                // * 2 bytes are the data appended to mbResult.
                mbRspHdr.ReadBytes(5);
                byte cmdSts = mbRspHdr.ReadByte();
                mbRspHdr.ReadLeShort();
                if (cmdSts != 0x00)
                {
                    byte extSts = mbRspHdr.ReadByte();
                    string strErrText = GetErrText(cmdSts, extSts);
                    Assert.Fail("Read Err {0}:{1}",
                                cmdSts,
                                strErrText);
                }
                // 위 read한 결과를 mbResult에 append
                mbResult.Append(mbRspHdr.ReadBytes(pek.Point * 2));
            }
            // Timing is checked once for the whole group, after all its Pekens were read, with
            // 1000 passed as the limit.
            CatchSlowIO(t, grp, 1000);

            // Bit and word groups are decoded from the same concatenated bytes by different
            // routines.
            if (grp.IsBit) _BitReadComp(grp, mbResult.ToBytes);
            else _WordReadComp(grp, mbResult.ToBytes);
        }
        string GetErrText(byte code, byte ext)
        {
            // Maps the STS code to text. EXT STS is used only when STS is 0xF0, and 0 gives an
            // empty string.
            switch (code)
            {
                case 0: return string.Empty;
                case 0x10: return "Illegal format";
                case 0x20: return "Unsupported command";
                case 0x30: return "Bad parameter";
                case 0x40: return "Bad address";
                case 0x50: return "Command protection";
                case 0xF0:
                    switch (ext)
                    {
                        case 0x01: return "Access denied";
                        case 0x02: return "Cannot do";
                        case 0x03: return "Resource not avaiable";
                        case 0x04: return "Command can't be executed";
                        case 0x05: return "Integrity fault";
                        case 0x11: return "Invalid parameter";
                        case 0x12: return "Fail processing code";
                        case 0x21: return "Insufficient size";
                        case 0x22: return "Data Table open by another node";
                        case 0x23: return "Program owned by another node";
                        default: return string.Format("Unk F0 Ext({0:X2}) STS error", ext);
                    }
                default: return "Unk error";
            }
        }
        void _WordReadComp(X8Group grp, byte[] batches)
        {
            foreach (WordBlock block in grp.BlockList)
            {
                // 다시 가전개
                int bidx = (block.Address - grp.FromAddress) * 2;

                byte[] rawBytes = new byte[block.Point * 2];
                Array.Copy(batches, bidx, rawBytes, 0, rawBytes.Length);
                block.SetRawBytes(rawBytes);
                block.Decode(rawBytes);
            }
        }
        void _BitReadComp(X8Group grp, byte[] org)
        {
            byte[] bits = BitUtils.Enlarge8(org);

            foreach (BitBlock block in grp.BlockList)
            {
                // 다시 가전개
                int bidx = block.Address - grp.FromAddress;
                // Each address is one 16-bit word and bits is indexed one entry per bit. For
                // example, 2 words past FromAddress with BitIndex 5 gives index 37.
                bidx *= 16;

                // IsChanged is only set here, never cleared, so a block stays marked until
                // something else resets it.
                if (block.Byte != bits[bidx + block.BitIndex])
                {
                    block.IsChanged = true;
                    block.Byte = bits[bidx + block.BitIndex];
                }
            }
            // On the group's first scan every block is marked changed whatever its value, so
            // initial values are reported once; the flag is then cleared.
            if (grp.IsFirstScanInvoke)
            {
                foreach (BitBlock block in grp.BlockList)
                {
                    block.IsChanged = true;
                }

                grp.IsFirstScanInvoke = false;
            }
        }
        static ushort[] table = new ushort[0];
    }
}
