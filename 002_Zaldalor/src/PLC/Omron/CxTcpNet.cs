/*
 * Talks to an Omron PLC over TCP with FINS frames on a single polling thread. Callers put groups
 * to read, blocks to write, session requests and change-dispatch markers into the shared queue.
 * _ThPekenReq loops, reconnecting when the socket is down and otherwise handling one queued item
 * at a time, so each request is followed by its reply before the next is sent. A group read sends
 * one request per Peken, pads the gaps between them and hands the joined bytes to the bit or word
 * decoder. Transport errors report the disconnect and close the socket, and the next pass
 * reconnects.
 */
using System;
using Zaldalor.Concurrent;
using Zaldalor.TCP;
using System.Threading;
using Zaldalor.Logging;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;
using System.IO;
using Zaldalor.PLC.Omron.Model;
using Zaldalor.PLC.Support;

namespace Zaldalor.PLC.Omron {
    internal class CxTcpNet : CxNet {
        //////////////////////////////////////////
        public override bool Connected {
            get { return h.Connected; }
        }
        private static byte[] HEADER_FINS = new byte[] {
            70 , 73 , 78 , 83 //FINS
        };
        /// <summary>
        /// Length is written big-endian; WriteOneBlock passes its body length plus 16 for the rest
        /// of this header, and a group read passes a fixed 26. Node numbers are read from Config on
        /// each call, so a number rolled by FinsSessionInit applies to the next frame.
        /// </summary>
        private byte[] _FinsHeader(int length) {
            int sno = ommgr.Config.SrcNodeNo;
            int dno = ommgr.Config.DestNodeNo;
            MemoryBuffer c = new MemoryBuffer(32);
            c.Append(HEADER_FINS);
            c.AppendBeInt(length);
            c.Append(new byte[] { 0, 0, 0, 2 });//command
            c.Append(new byte[] { 0, 0, 0, 0 });// error code always = 0
            c.Append(new byte[] { 128, 0, 2, 0 });
            c.Append(dno);
            c.Append(0);
            c.Append(0);
            c.Append(sno);
            return c.ToBytes;
        }
        private void WriteOneBlock(Block block) {
            MemoryBuffer c = new MemoryBuffer(64);
            c.Append(new byte[] { 0, 0 });
            c.Append(1);
            c.Append(2);
            // A bit block is addressed with the device's bit code and its bit index, a word block
            // with the word code.
            if (block.IsBit) {
                c.Append(new byte[] { block.Device.BitCode });
            } else {
                c.Append(new byte[] { block.Device.Code });
            }
            c.AppendBeUshort(block.Address);
            c.Append(block.BitIndex);
            c.AppendBeShort(block.Point);
            c.Append(block.Encode);
            MemoryBuffer allUp = new MemoryBuffer(128);
            allUp.Append(_FinsHeader(c.Length + 16));
            allUp.Append(c.ToBytes);
            h.WriteFlush(allUp.ToBytes);

            // The reply is read in full (command, big-endian length, then that many bytes) and
            // dropped, so the stream stays aligned for the next request.
            h.ReadBytes(4);//command
            int rawSize = h.ReadBeInt();
            h.ReadBytes(rawSize);
            ommgr._OnWrited(block);
        }
        private void ReadBitOrWordGroup(Group grp) {
            MemoryBuffer mb_all = new MemoryBuffer(1024 * 2);
            foreach (Peken iter in grp.PekenList) {
                // Pads mb_all with zeros up to this Peken's offset, so each block's bytes end up
                // at (Address - FromAddress) * 2.
                FillSpace1Word(mb_all, grp, iter);
                MemoryBuffer mb = new MemoryBuffer(64);
                mb.Append(_FinsHeader(26));
                mb.Append(new byte[] { 0, 0 });
                mb.Append(new byte[] { 001, 001 });
                mb.Append(new byte[] { grp.Device.Code });
                mb.AppendBeUshort(iter.Address);
                mb.Append(0);
                mb.AppendBeUshort(iter.Point);
                h.WriteFlush(mb.ToBytes);

                h.ReadBytes(4);//command
                int tot = h.ReadBeInt();
                h.ReadBytes(22);//header
                // The reply length counts 22 header bytes before the data, e.g. reading 10 words
                // gives a length of 42 and 20 data bytes.
                byte[] real = h.ReadBytes(tot - 22);
                // A short or long reply fails here rather than shifting every later block.
                Assert.AreEqual(iter.Point * 2, real.Length,
                    "Expected [{0}] Read [{1}]", iter.Point * 2, real.Length);
                mb_all.Append(real);
            }
            if (grp.IsBit) {
                _BitReadComp(grp, mb_all.ToBytes);
            } else {
                _WordReadComp(grp, mb_all.ToBytes);
            }
        }
        /// <summary>
        /// A non-zero end code moves SrcNodeNo to the next number, wrapping from 255 to 10. The
        /// change is kept in Config and used by the next session.
        /// </summary>
        private void FinsSessionInit() {
            MemoryBuffer c = new MemoryBuffer(32);
            c.Append(HEADER_FINS);
            c.AppendBeInt(12);
            c.Append(new byte[] {
                0, 0, 0,  0, 
                0, 0, 0,  0
            });
            c.Append(0);//client or server
            c.Append(0);
            c.Append(0);
            c.Append(ommgr.Config.SrcNodeNo);
            h.WriteFlush(c.ToBytes);
            // A fixed 24-byte reply is read, and its byte 15 is taken as the end code.
            byte[] resp = h.ReadBytes(24);
            byte endcode = resp[15];
            if (endcode != 0) {
                logger.E("FINS Session Error, "
                    + "Source Node No Auto Rolling '{0}'",
                    ommgr.Config.SrcNodeNo);
                ommgr.Config.SrcNodeNo++;
                if (ommgr.Config.SrcNodeNo > 255) {
                    ommgr.Config.SrcNodeNo = 10;
                }
                // The next pass reconnects and asks again with the new node number.
                h.CloseSocket();
            }
        }
        private void ReadGroup(Group grp) {
            long prev = SwUtils.T;
            ReadBitOrWordGroup(grp);
            // Logs a warning through CatchSlowIO when the whole group read takes over 1 s.
            CatchSlowIO(prev, grp, 1 * 1000);
        }
        public override void _ThPekenReq() {
            while (true) {
                try {
                    if (!h.Connected) {
                        TryToConnect();
                        // Skips the dequeue, so nothing is taken from the queue until a connection
                        // exists.
                        continue;
                    }
                    // One item per pass, so the connection is checked again before each item.
                    object o = qqW.Dequeue();
                    if (o is Group) {
                        ReadGroup(o as Group);
                    } else if (o is Block) {
                        WriteOneBlock(o as Block);
                    } else if (o is EthSession) {
                        FinsSessionInit();
                    } else if (o is DoInvokeChgdBlockNow) {
                        ommgr._InvokeChgdWordsAndBits();
                    } else {
                        Assert.Fail("Unknown queue object");//never happen
                    }
                } catch (ObjectDisposedException e) {
                    TcpError(e);
                } catch (IOException e) {
                    TcpError(e);
                } catch (ThreadAbortException e) {
                    logger.I("CxTcpNet {0}", e.Message);
                    h.CloseSocket();
                    break;
                } catch (Exception e) {
                    logger.E(e);
                }
            }
        }
        private void TcpError(Exception e) {
            logger.W(TcpUtils.GetTcpErrMsg(h.IPClient, e));
            // The manager is told about the lost link before the socket is closed, and the next
            // pass reconnects.
            ommgr._OnDiscontd();
            h.CloseSocket();
        }
        /// <summary>
        /// Waits 500 ms before each attempt and drops all queued reads and writes. The connect
        /// timeout is 5 s and the receive timeout 10 s. The session is set up right after
        /// connecting, before anything queued is sent.
        /// </summary>
        private void TryToConnect() {
            LockUtils.Wait(500);
            h.IpAddress = ommgr.Config.IpAddress;
            h.Port = ommgr.Config.Port;
            qqW.Clear();
            h.TryToConnect(5 * 1000);
            h.ChangeRecvTimeout(10 * 1000);
            FinsSessionInit();
            // A refused node number has closed the socket: not connected until the next pass.
            if (h.Connected) ommgr._OnContd();
        }
        /// <summary>
        /// The one connection every frame goes through; Connected reports its state.
        /// </summary>
        TcpConnector h = new TcpConnector();
    }
}
