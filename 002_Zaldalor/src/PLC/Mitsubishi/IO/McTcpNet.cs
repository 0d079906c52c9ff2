namespace Zaldalor.PLC.Mitsubishi.IO
{
    using System;
    using System.Threading;

    using Zaldalor.Concurrent;
    using Zaldalor.PLC.Model;
    using Zaldalor.PLC.Mitsubishi.Enums;
    using Zaldalor.PLC.Support;
    using Zaldalor.TCP;
    using Zaldalor.Utils;

    /// <summary>
    /// McTcpNet.
    /// </summary>
    internal class McTcpNet : PLCNet
    {
        #region Variables

        /// <summary>
        /// Req fifo queue.
        /// </summary>
        protected TsQueue<object> qqW = new TsQueue<object>(128);

        /// <summary>
        /// Tcp Connector.
        /// </summary>
        protected TcpConnector h = new TcpConnector();

        /// <summary>
        /// IO lock.
        /// </summary>
        private readonly object lock0 = new object();

        #endregion

        #region Properties

        public MizManager Mgr { get; set; }

        /// <summary>
        /// Mgr must be assigned before any connect or request, because every config value is read
        /// through it.
        /// </summary>
        private MizConfig Config { get { return Mgr.Config; } }

        #endregion

        #region Public Methods

        public void Enqueue(object o)
        {
            this.qqW.Enqueue(o);
        }

        public virtual bool IsConnected
        {
            get
            {
                return h.Connected;
            }
        }

        /// <summary>
        /// Entry point for EtherNET thread.
        /// </summary>
        public override void _ThPekenReq()
        {
            while (true)
            {
                try
                {
                    //PLC가 연결이 안되어있으면 접속하기까지 대기하고 돌아가기.
                    if (!h.Connected)
                    {
                        TryToConnect();
                        // After a connect attempt the loop checks the connection again before it
                        // dequeues anything.
                        continue;
                    }

                    //Queue 또는 block Pooling
                    var obj = this.qqW.Dequeue(); //will be blocked if Enqueue'e not called.
                    if (obj is Group)
                    {
                        this.ReadGroup(obj as Group);
                    }
                    else if (obj is Block)
                    {
                        WriteOneBlock(obj as Block);
                    }
                    else if (obj is DoInvokeChgdBlockNow)
                    {
                        Mgr._InvokeChgdWordsAndBits();
                    }
                    else
                    {
                        Assert.Fail("Unknown queue object");
                    }
                }
                catch (ThreadAbortException ex) //Manager.Stop 을 호출하면 이 에러가 발생한다.
                {
                    logger.I("McTcpNet {0}", ex.Message);
                    // The socket is closed before the thread leaves the loop, which ends the
                    // thread.
                    h.CloseSocket();
                    break;
                }
                catch (ObjectDisposedException ex)
                {
                    // Socket faults report a disconnect and close the socket, so the next pass of
                    // the loop reconnects.
                    TcpError(ex);
                }
                catch (System.IO.IOException ex)
                {
                    TcpError(ex);
                }
                catch (Exception ex)
                {
                    // Other errors, such as a failed end-code assert, are only logged, and the
                    // connection stays open.
                    logger.E(ex);
                    Mgr._OnLogEnque(ex.Message);
                }
            }
        }

        private void TcpError(Exception e)
        {
            logger.W(TcpUtils.GetTcpErrMsg(h.IPClient, e));
            Mgr._OnDiscontd();
            h.CloseSocket();
        }

        /// <summary>
        /// PLC 연결상태가 아니면 접속을 시도한다.
        /// </summary>
        private void TryToConnect()
        {
            // Requests queued before a disconnect are discarded, so stale polls and writes are not
            // replayed after reconnecting.
            qqW.Clear();
            h.Connect(new TcpComm()
            {
                Ip = this.Config.IpAddress,
                PortNo = this.Config.Port,
                RollCnt = this.Config.RollingCount
            });
            Mgr._OnContd();
        }

        protected void WriteOneBlock(Block block)
        {
            if (block.IsBit)
                WriteOneBit(block  as BitBlock);
            else
                WriteOneWord(block as WordBlock);

            // Completion is reported only after the PLC accepted the write. A failed end code
            // throws before this line.
            Mgr._OnWrited(block);
        }

        // PLC의 해당 워드에 데이타를 쓴다.
        public virtual void WriteOneWord(WordBlock block)
        {
            lock (this.lock0)
            {
                var mb = new MemoryBuffer(128);
                mb.Append(this.Config.HeaderCh(block.Group));  // Subheader (Request Res 0001). (8,9,0A,0B,0C,0D) Reserved

                var rlen = 12 + block.Point * 2;    // 1E부터 8byte 고정 + 2*포인트수
                mb.AppendLeShort(rlen);                            // Request data length. Byte after this header 

                mb.AppendLeUshort(0x28);           // 모니터링 타이머. 40=0x28
                mb.Append(MizCommand.WRITE.Codes);       // PC Monitoring command
                mb.Append(MizSubCommand.WORD.Codes);    // PC Monitoring command Subcommand

                Append3ByteAddr(mb, block.Address);

                mb.Append(new byte[] { block.Group.Device.Code });   // 장치코드 - 새로운 PLC Code 체계 사용

                // The length field counts the 12 fixed bytes after it plus 2 bytes per word, e.g.
                // 10 words give 12 + 20 = 32.
                mb.AppendLeShort(block.Point);   // 워드수

                mb.Append(block.Encode);     // Data

                this.h.WriteFlush(mb.ToBytes);

                this.h.ReadBytes(7);      // Network Module (00,0A,AE)

                int rcv_byte_len = this.h.ReadLeUshort();   // Request Destination I/O response Length
                int rcv_end_code = this.h.ReadLeUshort();   // Request Destination I/O module S/N

                if (rcv_byte_len == 2) return;  // normal if remaining is only end-code.

                // The rest of the reply is drained before the end code is checked. This keeps the
                // socket aligned for the next request even when the assert throws.
                this.h.ReadBytes(rcv_byte_len - 2);

                Assert.IsTrue(rcv_end_code.Equals(0), "{0} Write Error:{1:X4}->{2}",
                    block, rcv_end_code, MizErrorCode.GetErrorText(rcv_end_code));
            }
        }

        // PLC의 해당 워드(bit)에 ON/OFF 데이타를 쓴다.
        public virtual void WriteOneBit(BitBlock block)
        {
            lock (this.lock0)
            {
                var mb = new MemoryBuffer(64);
                mb.Append(Config.HeaderCh(block.Group));  // Subheader (Request Res 0001). (8,9,0A,0B,0C,0D) Reserved

                // The length is fixed at 13, which is the 12 fixed bytes plus the single data byte
                // appended below.
                mb.Append(new byte[] { 0x0D, 0x00 });           // 13 byte length of request

                mb.AppendLeUshort(0x28);           // 모니터링 타이머. 40=0x28
                mb.Append(MizCommand.WRITE.Codes);       // PC Monitoring command
                mb.Append(MizSubCommand.BIT.Codes);    // PC Monitoring command Subcommand

                Append3ByteAddr(mb, block.Address);

                mb.Append(new byte[] { block.Device.Code });   // 장치코드 - 새로운 PLC Code 체계 사용

                mb.AppendLeShort(block.Point);   // 포인트수

                // 0x10 sets the high nibble, which carries the first point of a packed pair, so
                // only one point is sent.
                mb.Append(block.IsBitOn ? (byte)0x10 : (byte)0x00);     // Data (Coil data of ON/OFF)

                this.h.WriteFlush(mb.ToBytes);

                this.h.ReadBytes(7);      // Network Module (00,0A,AE)

                int rcv_byte_len = this.h.ReadLeUshort();   // Request Destination I/O response Length
                int rcv_end_code = this.h.ReadLeUshort();   // Request Destination I/O module S/N

                if (rcv_byte_len == 2) return;  // normal if remaining is only end-code.

                this.h.ReadBytes(rcv_byte_len - 2);

                Assert.IsTrue(rcv_end_code.Equals(0), "{0} Write error:{1:X4}->{2}",
                    block, rcv_end_code, MizErrorCode.GetErrorText(rcv_end_code));
            }
        }

        private void ReadGroup(Group grp)
        {
            long t = SwUtils.T;
            if (grp.IsBit) _ioPollBits(grp);
            else _ioPollWords(grp);
            CatchSlowIO(t, grp, 1000);
        }

        /// <summary>
        /// 6.6.2.1.6 Detailed explanation of subheader
        /// =====
        /// 10.3.1 request packet(120page)
        /// [01,(?),83][00,00,00]     Request data Length CC-; 
        /// [01]      첫번째 Subcommand
        /// [FF]      목적지국번 PC=ff
        /// [03]      10.3.3.8 Requested destination module I/O number
        /// [00]      Requested destination module station number
        /// [10,00]   Length of request destination module I/O number
        /// [00,00]   Monitoring timer 2s
        /// [01,04]   Monitoring command Batch read in word units
        /// [00]      Monitoring information Reservation 0
        /// [1E]      시작 element # word/bit-E0-2E unit 
        /// [00,00,00]Device number xxx decimal
        /// [A8]      Device code X=9Cd, M=90d,D=A8h
        /// [FF,00]   read points word/bit-960
        /// 10.3.2
        /// [00,00,FF,FF,03,00]  Network Module (00,0A,AE)
        /// [02,00]   Request Destination I/O response Length
        /// [00,00]   Request Destination I/O module S/N
        /// [43,17]   읽어진 데이타- Response data
        /// </summary>
        private void Append3ByteAddr(MemoryBuffer mb, int addr)
        {
            // The address is written as a 4-byte little-endian int, then the position steps back
            // one byte so the next append overwrites the high byte. This leaves a 3-byte address,
            // e.g. 0x001234 goes out as 34 12 followed by the device code. Only addresses below
            // 0x1000000 survive intact.
            mb.AppendLeInt(addr);
            mb.PosShift(-1);
        }

        protected virtual void _ioPollBits(Group grp)
        {
            var mbRcvAll = new MemoryBuffer(8192);

            // Group의 Range가 Peken단위로 누락되는 공간없이 스캔하도록 분할했으니 단순하게 분할된 Peken을 이용한다.
            lock (this.lock0)
            {
                foreach (Peken pk in grp.PekenList)
                {
                    // The gap before each Peken is filled so that the buffer offset always equals
                    // the point address minus the group's FromAddress, which _BitReadComp relies
                    // on.
                    FillSpace1Byte(mbRcvAll, grp, pk);                    // 공백에 대한 읽기입력을 수행한다.

                    var mb = new MemoryBuffer(32);
                    mb.Append(this.Config.HeaderCh(grp));  // Subheader (Request Res 0001). (8,9,0A,0B,0C,0D) Reserved

                    mb.AppendLeShort(0x0C);            // 0C00 = 12 byte length of request

                    mb.AppendLeUshort(0x28);           // 모니터링 타이머=40=0x28
                    mb.Append(MizCommand.READ.Codes);     // PC Monitoring command
                    mb.Append(MizSubCommand.BIT.Codes); // PC Monitoring command Subcommand

                    Append3ByteAddr(mb, pk.Address);

                    mb.Append(new byte[] { grp.Device.Code });       // 장치코드

                    mb.AppendLeUshort(pk.Point);       // 읽을 포인트 수

                    this.h.WriteFlush(mb.ToBytes);

                    this.h.ReadBytes(7); // Network Module (00,0A,AE)

                    int rcvByteLen = this.h.ReadLeUshort();   // 수신메시지 길이
                    int rescode = this.h.ReadLeUshort();   // 결과코드
                    // The payload is read before the result code is asserted, so a rejected
                    // request still leaves the stream positioned at the next reply.
                    byte[] bs = this.h.ReadBytes(rcvByteLen - 2);  // 포인트 데이타를 읽는다.

                    Assert.IsTrue(rescode.Equals(0), "{0} Read error:{1:X4}->{2}", grp, rescode, MizErrorCode.GetErrorText(rescode));

                    var to = EnlargeInReadBinaryBits(bs);
                    mbRcvAll.Append(to);
                }
            }

            _BitReadComp(grp, mbRcvAll.ToBytes);
        }
        /// <summary>
        /// 0x00 : 1bit 0
        /// 0x01 : 1bit 1
        /// 0x10   : 0 1
        /// 0x11 : 1 1
        /// 즉 0x10 은 뒤에서 부터 온,오프가 된다.
        /// </summary>
        private byte[] EnlargeInReadBinaryBits(byte[] org)
        {
            // Each response byte packs two points, one per nibble, with the high nibble holding
            // the lower address. The output has one byte per point, so it is twice the input
            // length, e.g. 0x10 becomes [1,0].
            byte[] to = new byte[org.Length * 2];

            for (var i = 0; i < org.Length; i++)
            {
                switch (org[i])
                {
                    // A new array is already all zero, so 0x00 needs no writes. Any byte other
                    // than the four listed values also leaves both points at 0.
                    case 0x00:
                        break;
                    case 0x01:
                        to[i * 2] = 0;
                        to[i * 2 + 1] = 1;
                        break;
                    case 0x10:
                        to[i * 2] = 1;
                        to[i * 2 + 1] = 0;
                        break;
                    case 0x11:
                        to[i * 2] = 1;
                        to[i * 2 + 1] = 1;
                        break;
                }
            }
            return to;
        }

        protected virtual void _ioPollWords(Group grp)
        {
            var mbRcvAll = new MemoryBuffer(8192);

            // Group의 Range가 Peken단위로 누락되는 공간없이 스캔하도록 분할했으니 단순하게 분할된 Peken을 이용한다.
            lock (this.lock0)
            {
                foreach (Peken pk in grp.PekenList)
                {
                    // The word gap is filled for the same reason, so _WordReadComp can index by
                    // (Address - FromAddress) * 2.
                    FillSpace1Word(mbRcvAll, grp, pk);                    // 공백에 대한 읽기입력을 수행한다.

                    var mb = new MemoryBuffer(32);
                    mb.Append(this.Config.HeaderCh(grp));  // Subheader (Request Res 0001). (8,9,0A,0B,0C,0D) Reserved

                    mb.AppendLeShort(0x0C);            // 0C00 = 12 byte length of request

                    mb.AppendLeUshort(0x28);           // 모니터링 타이머=40=0x28
                    mb.Append(MizCommand.READ.Codes);     // PC Monitoring command
                    mb.Append(MizSubCommand.WORD.Codes); // PC Monitoring command Subcommand

                    Append3ByteAddr(mb, pk.Address);

                    mb.Append(new byte[] { grp.Device.Code });       // 장치코드

                    mb.AppendLeUshort(pk.Point);       // 읽을 포인트 수

                    this.h.WriteFlush(mb.ToBytes);

                    this.h.ReadBytes(7); // Network Module (00,0A,AE)

                    int rcvByteLen = this.h.ReadLeUshort();   // 수신메시지 길이
                    int rescode = this.h.ReadLeUshort();   // 결과코드
                    byte[] bs = this.h.ReadBytes(rcvByteLen - 2);  // 포인트 데이타를 읽는다.

                    Assert.IsTrue(rescode.Equals(0), "{0} Read error:{1:X4}->{2}", grp, rescode, MizErrorCode.GetErrorText(rescode));

                    mbRcvAll.Append(bs);
                }
            }

            _WordReadComp(grp, mbRcvAll.ToBytes);
        }

        // _ioPollWords 의 읽기 결과 처리.
        protected void _WordReadComp(Group grp, byte[] bs_all)
        {
            foreach (WordBlock wb in grp.BlockList)
            {
                // For example, with a group from 100, a block at 105 with 3 points takes bytes 10
                // to 15.
                int s = (wb.Address - grp.FromAddress) * 2;     // UShort 1-Word base
                var bs = new byte[wb.Point * 2];                    // UShort 1-Word base
                Array.Copy(bs_all, s, bs, 0, bs.Length);

                wb.SetRawBytes(bs);
                wb.Decode(bs);
            }
        }

        // _ioPollBits 의 읽기 결과 처리.
        protected void _BitReadComp(Group grp, byte[] bs_all)
        {
            foreach (BitBlock bb in grp.BlockList)
            {
                int s = bb.Address - grp.FromAddress;

                // IsChanged is only ever set here and never cleared, so clearing it is up to
                // whoever consumes it.
                if (bb.Byte != bs_all[s])
                {
                    bb.IsChanged = true;
                    bb.Byte = bs_all[s];
                }
            }

            // On the first scan every block is marked changed, so the initial state is reported
            // even where the value matched the default.
            if(grp.IsFirstScanInvoke)
            {
                foreach (BitBlock bb in grp.BlockList)
                {
                    bb.IsChanged = true;
                }

                grp.IsFirstScanInvoke = false;
            }
        }

        /// <summary>
        /// 연속되는 디바이스 영역을 읽는다.
        /// 주의) 동기방식이다.
        /// </summary>
        public virtual byte[] ReadArray(MizDevice device, int address, int size)
        {
            if (!IsConnected)
            {
                logger.W("Not connected {0},{1},{2}", device, address, size);
                // When not connected, an empty array is returned instead of throwing. WriteArray
                // returns -1 in the same case.
                return new byte[0];
            }

            // The lock is held for the whole request/response exchange, so this synchronous call
            // never interleaves with polling or queued writes on the one socket.
            lock (this.lock0)
            {
                return device.IsBit ? ReadArrB(device, address, size) : ReadArrW(device, address, size);
            }
        }

        /// <summary>
        /// 연속되는 디바이스 영역을 쓴다.
        /// 주의) 동기방식이다.
        /// </summary>
        public virtual int WriteArray(MizDevice device, int address, byte[] bs)
        {
            if (!IsConnected)
            {
                logger.W("Not connected {0},{1},{2}", device, address, bs.Length);
                return -1;
            }

            // The lock covers every chunk, so no other request can slip between the chunks of one
            // write.
            lock (this.lock0)
            {
                const int WORDSIZE_PER_ONCE = 960;           // 한번에 interface 가 보낼 수 있는 범위. unit: word
                const int BYTESIZE_PER_ONCE = WORDSIZE_PER_ONCE * 2;           // 한번에 interface 가 보낼 수 있는 범위. unit: byte

                if (device.IsBit)
                    return WriteArrB(device, address, bs);

                // An odd byte count is padded with a zero byte so the last word is complete.
                var mbOut = new MemoryBuffer(bs.Length + 1); // 홀사이즈일지도 모르니 하나 더.
                mbOut.Append(bs);
                if (NumUtils.IsOddNumber(bs.Length)) mbOut.Append(0);

                mbOut.PosChange(0);

                // This is the number of full 960-word chunks, e.g. 2000 bytes gives one 1920-byte
                // chunk at address, then 80 bytes at address + 960.
                int chunkCnt = bs.Length / BYTESIZE_PER_ONCE;
                for (int i = 0; i < chunkCnt; i++)
                {
                    int rc = WriteArrW(device, address + WORDSIZE_PER_ONCE * i, mbOut.ReadBytes(BYTESIZE_PER_ONCE));
                    // Writing stops at the first non-zero end code, and chunks already sent stay
                    // written in the PLC.
                    if (rc != 0) return rc;
                }

                // Nothing left after the full chunks (or nothing at all): no zero-point request.
                if (mbOut.Pos == mbOut.Length) return 0;
                return WriteArrW(device, address + WORDSIZE_PER_ONCE * chunkCnt, mbOut.ReadBytesRest());
            }
        }

        private byte[] ReadArrB(MizDevice d, int addr, int psize)
        {
            // Bits come back two per byte, so an odd point count is rounded up to fill the last
            // byte. The returned bytes stay packed and are not expanded.
            if (NumUtils.IsOddNumber(psize)) psize++;

            var mb = new MemoryBuffer(32);
            mb.Append(Config.Header);
            mb.AppendLeShort(0x0C);					// 0C00 = 12 byte length of request
            mb.AppendLeUshort(0x28);          		// 모니터링 타이머=40=0x28
            mb.Append(MizCommand.READ.Codes);     	// PC Monitoring command
            mb.Append(MizSubCommand.BIT.Codes); 	// PC Monitoring command Subcommand
            Append3ByteAddr(mb, addr);
            mb.Append(new byte[] { d.Code });       // 장치코드
            mb.AppendLeUshort(psize);       // 읽을 포인트 수

            h.WriteFlush(mb.ToBytes);
            h.ReadBytes(7);

            int rcvByteLen = h.ReadLeUshort();   // 수신메시지 길이
            int rescode = h.ReadLeUshort();   // 결과코드
            byte[] bs = h.ReadBytes(rcvByteLen - 2);  // 데이타부만 읽는다.

            Assert.IsTrue(rescode.Equals(0), "{0} ReadArrB error:{1:X4}->{2}", d, rescode, MizErrorCode.GetErrorText(rescode));

            return bs;
        }

        private byte[] ReadArrW(MizDevice d, int addr, int bsize)
        {
            // Word reads take a byte count, which must be even because each word is 2 bytes.
            Assert.IsTrue(NumUtils.IsMultiple(bsize, 2), "ReadArray Word Only Support Even:{0}", bsize);

            const int WORDSIZE_PER_ONCE = 960;           // 한번에 interface 가 보낼 수 있는 범위. unit: word
            const int BYTESIZE_PER_ONCE = WORDSIZE_PER_ONCE * 2;           // 한번에 interface 가 보낼 수 있는 범위. unit: byte

            var mbOut = new MemoryBuffer(bsize);
            int count = 0;

            while (mbOut.Length < bsize)
            {
                int subaddr = addr + count * WORDSIZE_PER_ONCE;
                int subsize = bsize - mbOut.Length;
                // Each request asks for at most 960 words, e.g. 2400 bytes are read as 960 words,
                // then 240 words at addr + 960.
                int words = subsize > BYTESIZE_PER_ONCE ? WORDSIZE_PER_ONCE : subsize / 2;

                var mb = new MemoryBuffer(32);
                mb.Append(Config.Header);
                mb.AppendLeShort(0x0C);					// 0C00 = 12 byte length of request
                mb.AppendLeUshort(0x28);          		// 모니터링 타이머=40=0x28
                mb.Append(MizCommand.READ.Codes);     	// PC Monitoring command
                mb.Append(MizSubCommand.WORD.Codes); 	// PC Monitoring command Subcommand
                Append3ByteAddr(mb, subaddr);
                mb.Append(new byte[] { d.Code });       // 장치코드
                mb.AppendLeUshort(words);       // 읽을 포인트 수

                h.WriteFlush(mb.ToBytes);
                h.ReadBytes(7);

                int rcvByteLen = h.ReadLeUshort();   // 수신메시지 길이
                int rescode = h.ReadLeUshort();   // 결과코드
                byte[] bs = h.ReadBytes(rcvByteLen - 2);  // 대이타부만 읽는다.

                Assert.IsTrue(rescode.Equals(0), "ReadArrW error:{0:X4}->{1}", rescode, MizErrorCode.GetErrorText(rescode));
                mbOut.Append(bs);

                count++;
            }

            return mbOut.ToBytes;
        }

        private int WriteArrB(MizDevice d, int addr, byte[] bs)
        {
            var mb = new MemoryBuffer(64);
            mb.Append(Config.Header);

            int len = 12 + bs.Length;
            mb.AppendLeShort(len);			    // Request data length. Byte after this header 
            mb.AppendLeUshort(0x28);           	// 모니터링 타이머. 40=0x28
            mb.Append(MizCommand.WRITE.Codes);     	// PC Monitoring command
            mb.Append(MizSubCommand.BIT.Codes); 	    // PC Monitoring command Subcommand
            Append3ByteAddr(mb, addr);
            mb.Append(new byte[] { d.Code });         // 장치코드 - 새로운 PLC Code 체계 사용
            // Each data byte carries two points, so the point count is twice the byte count and
            // the length is 12 plus the byte count.
            mb.AppendLeShort(bs.Length * 2);     // 포인트수
            mb.Append(bs);     // Data (Coil data of ON/OFF)

            h.WriteFlush(mb.ToBytes);
            h.ReadBytes(7);      // Network Module (00,0A,AE)

            int rcv_byte_len = h.ReadLeUshort();   // Request Destination I/O response Length
            int rcv_end_code = h.ReadLeUshort();   // Request Destination I/O module S/N

            // normal if remaining is only end-code.
            if (rcv_byte_len == 2) return 0;

            h.ReadBytes(rcv_byte_len - 2);
            logger.W("WriteArrB Error:{0:X4}->{1}", rcv_end_code, MizErrorCode.GetErrorText(rcv_end_code));

            return rcv_end_code;
        }

        private int WriteArrW(MizDevice d, int addr, byte[] bs)
        {
            var mb = new MemoryBuffer(128);
            mb.Append(Config.Header);

            int len = 12 + bs.Length;
            mb.AppendLeShort(len);                // Request data length. Byte after this header 
            mb.AppendLeUshort(0x28);              // 모니터링 타이머. 40=0x28
            mb.Append(MizCommand.WRITE.Codes);    // PC Monitoring command
            mb.Append(MizSubCommand.WORD.Codes);  // PC Monitoring command Subcommand
            Append3ByteAddr(mb, addr);
            mb.Append(new byte[] { d.Code });     // 장치코드 - 새로운 PLC Code 체계 사용
            mb.AppendLeShort(bs.Length / 2);      // 워드수

            mb.Append(bs);     // Data

            this.h.WriteFlush(mb.ToBytes);
            this.h.ReadBytes(7);      // Network Module (00,0A,AE)

            int rcv_byte_len = this.h.ReadLeUshort();   // Request Destination I/O response Length
            int rcv_end_code = this.h.ReadLeUshort();   // Request Destination I/O module S/N

            // normal if remaining is only end-code.
            if (rcv_byte_len == 2) return 0;

            h.ReadBytes(rcv_byte_len - 2);
            logger.W("WriteArrW Error:{0:X4}->{1}", rcv_end_code, MizErrorCode.GetErrorText(rcv_end_code));

            return rcv_end_code;
        }

        #region // COMMAND SHEET 2, PG 20

        /// <summary>
        /// LED 상태. 항상 0을 돌려준다.
        /// </summary>
        public virtual short[] ReadLedState()
        {
            return new[] { (short)0, (short)0 };
        }

        #endregion

        #endregion
    }
}
