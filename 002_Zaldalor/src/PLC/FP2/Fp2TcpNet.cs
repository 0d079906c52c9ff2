/*
 * Talks to a PLC over TCP using ASCII command frames, driven by one request queue. Callers use
 * Enqueue to add a Group to read, a Block to write, or a DoInvokeChgdBlockNow marker. _ThPekenReq
 * takes these off one at a time, reconnecting first whenever the socket is down, so each request
 * waits for its reply before the next one goes out. Reads update each block's value and changed
 * flag, and writes are reported through mgr._OnWrited. Socket errors close the socket and call
 * mgr._OnDiscontd.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;
using Zaldalor.TCP;
using Zaldalor.PLC.Support;
using System.Linq;
using Zaldalor.PLC.Aromat;
using Zaldalor.PLC.Aromat.Model;
using Zaldalor.Concurrent;

namespace Zaldalor.PLC.FP2
{
    class Fp2TcpNet : PLCNet
    {
        /// <summary>
        /// Supplies the IP address, port and unit number, and receives the connect, disconnect,
        /// write and change callbacks. UnitNo casts it to Fp2Manager, so any other PFManager type
        /// throws there.
        /// </summary>
        public PFManager mgr { get; set; }

        /// <summary>
        /// The PLC's unit (station) number, sent after '%' or '&lt;' in every request.
        /// </summary>
        protected virtual int UnitNo
        {
            get { return ((Fp2Manager)mgr).Config.PlcNode; }
        }
        public bool IsConnected
        {
            get { return this.h.Connected; }
        }



        public void Enqueue(Object o)
        {
            this.qqW.Enqueue(o);
        }



        /// <summary>
        /// Waits 500 ms, then reloads the address and port from the config on each call. It empties
        /// the request queue before connecting, so requests queued while the link was down are
        /// dropped rather than sent late. The body ends in return, so the loop runs at most once.
        /// </summary>
        void TryToConnect()
        {
            while (true)
            {
                LockUtils.Wait(500);
                h.IpAddress = mgr.PFConfig.IpAddress;
                h.Port = mgr.PFConfig.Port;

                // try to connect
                qqW.Clear();
                h.TryToConnect(10000);

                // connect success
                h.ChangeRecvTimeout(10000);
                mgr._OnContd();
                return;
            }
        }


        #region overrides

        public override void _ThPekenReq()
        {
            while (true)
            {
                try
                {
                    // Tested before every dequeue; while the socket is not connected, the loop
                    // only tries to reconnect.
                    if (!this.h.Connected)
                    {
                        this.TryToConnect();
                        continue;
                    }


                    object o = qqW.Dequeue(); // may throw exception sock close
                    if (o is Group)
                    {
                        Group grp = o as Group;
                        this.ReadBitOrWordGroup(grp);
                        continue;
                    }

                    if (o is Block)
                    {
                        Block block = o as Block;
                        this.WriteOneBlock(block);
                        continue;
                    }

                    // One loop serves the queue in order, so this marker calls
                    // mgr._InvokeChgdWordsAndBits only after every request queued before it has
                    // finished.
                    if (o is DoInvokeChgdBlockNow)
                    {
                        mgr._InvokeChgdWordsAndBits();
                        continue;
                    }

                    Assert.Fail("Unknown queue object");
                }
                catch (ObjectDisposedException e)
                {
                    // close socket 하게 되면
                    // dequeue(GetObject) 에서 갑작스럽게 exception
                    TcpError(e);
                }
                catch (IOException e)
                {
                    TcpError(e);
                }
                catch (ThreadAbortException e)
                {
                    // On thread abort, the socket is closed and the loop exits without the
                    // _OnDiscontd call that TcpError makes.
                    logger.W("Fp2TcpNet {0}", e.Message);
                    this.h.CloseSocket();
                    break;
                }
                catch (Exception e)
                {
                    // Any other exception is only logged; the connection stays up and the loop
                    // moves on to the next queued item.
                    logger.E(e);
                }
            } // while
        }//func _ThPekenReq


        private void TcpError(Exception e)
        {
            logger.E(e.Message);
            this.h.CloseSocket();
            mgr._OnDiscontd();
        }
        #endregion

        #region socket logics
        // bitty word read
        private void ReadBitOrWordGroup(Group grp)
        {
            // Sends one read request per entry of grp.PekenList, waits for each reply and appends
            // the decoded data to totalBuf. The bit or word blocks are updated only after the last
            // entry. A failed reply stops the group without updating any block.
            long startTick = SwUtils.T;
            MemoryBuffer totalBuf = new MemoryBuffer(8192);
            MewDevice dev = grp.Device as MewDevice;
            bool isBit = grp.IsBit;


            foreach (Peken pk in grp.PekenList)
            {
                this.FillSpace1Word(totalBuf, grp, pk);
                // make request
                MemoryBuffer reqCmd = new MemoryBuffer(64);
                reqCmd.AppendAscii("<");
                // Frame: "<", two-digit unit (1 becomes "01"), "#", command, device code, start
                // and inclusive end address, "**", CR. Bit addresses use 4 digits and word addresses 5.
                reqCmd.AppendAscii(UnitNo.ToString("d2"));
                reqCmd.AppendAscii("#");

                // The end address is inclusive: a start of 100 with 10 points requests addresses
                // 100 to 109.
                int to = pk.Address + pk.Point - 1;
                if (isBit)
                {
                    reqCmd.AppendAscii(READ_BIT);
                    reqCmd.AppendAscii(dev.GetAsciiCode());
                    reqCmd.AppendAscii(pk.Address.ToString("d4"));
                    reqCmd.AppendAscii(to.ToString("d4"));
                }
                else
                {
                    reqCmd.AppendAscii(READ_WORD);// 읽기 명령어
                    reqCmd.AppendAscii(dev.GetAsciiCode());
                    reqCmd.AppendAscii(pk.Address.ToString("d5"));
                    reqCmd.AppendAscii(to.ToString("d5"));
                }
                reqCmd.AppendAscii("**");
                reqCmd.Append(NEWLINE);

                // send
                h.WriteFlush(reqCmd.ToBytes);

                // recive 
                MemoryBuffer recvBuf = new MemoryBuffer(1024);
                recvBuf.Append(h.ReadUntil(NEWLINE));
                recvBuf.ResetSeek();

                // check
                recvBuf.ReadBytes(3); // cpu 번호
                // The fourth reply character is the control code, and only '$' counts as success.
                string ctrlCode = recvBuf.ReadAscii(1);
                bool isSuccess = ctrlCode.Equals(ACK);
                if (!isSuccess)
                {
                    Assert.Fail("Read {0} Error:{1}", pk, recvBuf.ToAscii);
                    return;
                }

                recvBuf.ResetSeek();
                // Data starts after the first 6 characters and takes 4 ASCII characters per point,
                // so a 10-point read takes 40 characters before decoding.
                recvBuf.ReadBytes(6);
                byte[] raw = recvBuf.ReadBytes(pk.Point * 4);
                byte[] btVals = Fp2AsciiUtils.DecodeAsciiModeWord(raw);
                totalBuf.Append(btVals);
            }

            if (grp.IsBit)
            {
                this._BitReadComplete(grp, totalBuf.ToBytes);
            }
            else
            {
                this._WordReadComplete(grp, totalBuf.ToBytes);
            }

            // SLOW TRAP
            CatchSlowIO(startTick, grp, 1000);
        }//func ReadBitOrWordGroup

        private void _BitReadComplete(Group grp, byte[] org)
        {
            // 8배 enlarge
            byte[] bs = BitUtils.Enlarge8(org);
            foreach (BitBlock bb in grp.BlockList)
            {
                // Each word address spans 16 entries of the enlarged array. A block two words past
                // FromAddress with BitIndex 5 therefore reads bs[37].
                int n = bb.Address - grp.FromAddress;
                n *= 16;
                if (bb.Byte != bs[n + bb.BitIndex])
                {
                    bb.IsChanged = true;
                    bb.Byte = bs[n + bb.BitIndex];
                }
            }

            // On the group's first scan, every block is flagged as changed once, even if its value
            // matched.
            if (grp.IsFirstScanInvoke)
            {
                foreach (BitBlock bb in grp.BlockList)
                {
                    bb.IsChanged = true;
                }
                grp.IsFirstScanInvoke = false;
            }
        }
        private void _WordReadComplete(Group group, byte[] batches)
        {
            foreach (WordBlock in_block in group.BlockList)
            {
                // 해당 위치의 배열 추출
                int n = (in_block.Address - group.FromAddress) * 2;
                // Each word takes two bytes, so a block three words past FromAddress with 2 points
                // takes bytes 6 to 9.
                byte[] byte_array = new byte[in_block.Point * 2];
                Array.Copy(batches, n, byte_array, 0, byte_array.Length);

                // 원시 바이트열 저장
                in_block.SetRawBytes(byte_array);
                // IsAscii blocks are reversed before Decode; WriteOneWord reverses their Encode
                // output the same way before sending.
                if (in_block.IsAscii)
                {
                    Array.Reverse(byte_array);
                }


                // 디코드
                in_block.Decode(byte_array);
            }// End Foreach In_Block
        }




        /// <summary>
        /// mgr._OnWrited is reached only when the bit or word write returns without throwing.
        /// </summary>
        private void WriteOneBlock(Block block)
        {
            if (block.IsBit)
            {
                this.WriteOneBit(block as BitBlock);
            }
            else
            {
                this.WriteOneWord(block as WordBlock);
            }

            mgr._OnWrited(block);
        }

        /// <summary>
        /// Sends a single WD request: a '%' frame with the two-digit unit, 5-digit start and
        /// inclusive end, the block's encoded words as ASCII, '**' and CR. It then checks the
        /// reply's control code.
        /// </summary>
        private void WriteOneWord(WordBlock block)
        {
            MewDevice mvd = block.Device as MewDevice;

            var reqBuf = new MemoryBuffer(128);
            reqBuf.AppendAscii("%");
            reqBuf.AppendAscii(UnitNo.ToString("d2"));
            reqBuf.AppendAscii("#");
            reqBuf.AppendAscii(WRITE_DATA);// 쓰기 명령어
            reqBuf.AppendAscii(mvd.GetAsciiCode());

            int to = block.Address + block.Point - 1;

            reqBuf.AppendAscii(block.Address.ToString("d5"));
            reqBuf.AppendAscii(to.ToString("d5"));
            byte[] bs = block.Encode;
            if (block.IsAscii)
            {
                Array.Reverse(bs);
            }
            byte[] bw = Fp2AsciiUtils.EncodeAsciiModeWord(bs);
            reqBuf.Append(bw);

            reqBuf.AppendAscii("**");
            reqBuf.Append(NEWLINE);

            // send
            h.WriteFlush(reqBuf.ToBytes);

            // recive 
            string recvStr = h.ReadUntilAscii(NEWLINE);

            // check
            string ctrlCode = recvStr.Substring(3, 1);
            bool isSuccess = ctrlCode.Equals(ACK);
            Assert.IsTrue(isSuccess, "Write {0} Error:{1}", block, recvStr);
        }

        private void WriteOneBit(BitBlock block)
        {
            MewDevice mvd = block.Device as MewDevice;

            var reqBuf = new MemoryBuffer(32);
            reqBuf.AppendAscii("%");
            reqBuf.AppendAscii(UnitNo.ToString("d2"));
            reqBuf.AppendAscii("#");
            reqBuf.AppendAscii(WRITE_BIT);// 쓰기 명령어
            reqBuf.AppendAscii(mvd.GetAsciiCode());

            // 시작 주소
            reqBuf.AppendAscii(block.Address.ToString("d3"));
            // The bit address is the word address as 3 decimal digits followed by the bit index as
            // one hex digit; address 12 with bit 10 gives "012A".
            reqBuf.AppendAscii(block.BitIndex.ToString("X"));


            // 데이터
            string bit = block.IsBitOn ? "1" : "0";
            reqBuf.AppendAscii(bit);

            reqBuf.AppendAscii("**");
            reqBuf.Append(NEWLINE);

            // send
            h.WriteFlush(reqBuf.ToBytes);

            // recive 
            string recvStr = h.ReadUntilAscii(NEWLINE);

            // check
            string ctrlCode = recvStr.Substring(3, 1);
            bool isSuccess = ctrlCode.Equals(ACK);
            Assert.IsTrue(isSuccess, "Write {0} Error:{1}", block, recvStr);
        }
        #endregion


        const string READ_WORD = "RD";
        const string READ_BIT = "RCC";
        const string WRITE_DATA = "WD";
        const string WRITE_BIT = "WCS";
        const string ACK = "$";
        const string NAK = "!";
        const byte NEWLINE = 13;
        /// <summary>
        /// Shared between Enqueue callers and the loop in _ThPekenReq, which is the only reader;
        /// TryToConnect clears it.
        /// </summary>
        TsQueue<Object> qqW = new TsQueue<Object>(128); // request
        TcpConnector h = new TcpConnector(); // handy sock
    }//class
}
