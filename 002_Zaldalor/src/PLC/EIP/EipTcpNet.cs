/*
 * Runs one worker loop that owns a single TCP connection to the PLC and serves queued requests one
 * at a time. EipGroup items become word reads, Block items become single writes, EthSession
 * repeats session registration and connection setup, and DoInvokeChgdBlockNow calls back into the
 * manager. Every connect empties the queue, draws a new serialNo and queues an EthSession first,
 * so cipSession and connID are set before later requests carry them. Socket failures close the
 * socket and notify the manager, and the loop calls TryToConnect on any pass where h.Connected is
 * false.
 */
using System;
using System.IO;
using System.Threading;
using Zaldalor.Concurrent;
using Zaldalor.Utils;
using Zaldalor.PLC.Model;
using Zaldalor.TCP;
using Zaldalor.PLC.EIP.Model;
using Zaldalor.PLC.Support;

namespace Zaldalor.PLC.EIP
{
    class EipTcpNet : PLCNet
    {
        /// <summary>
        /// TryToConnect reads Config through this, so it has to be set before _ThPekenReq runs; the
        /// worker also reports connect, disconnect, write and change events to it.
        /// </summary>
        public EipManager mgr { get; set; }

        /// <summary>
        /// Accepts EipGroup, Block, EthSession or DoInvokeChgdBlockNow; any other type reaches
        /// Assert.Fail in the worker loop.
        /// </summary>
        public void Enqueue( object o )
        {
            qqW.Enqueue( o );
        }

        TcpConnector h = new TcpConnector ();

        TsQueue<object> qqW = new TsQueue<object> ( 64 );

        public bool IsConnected {
            get { return h.Connected; }
        }

        private EipConfig Config {
            get { return mgr.Config; }
        }

        void TryToConnect()
        {
            // The loop calls this on every pass while disconnected, so this wait sets the pace of
            // retries.
            LockUtils.Wait( 500 );
            h.IpAddress = Config.IpAddress;
            h.Port = Config.Port;
            h.TryToConnect( 10000 );
            h.ChangeRecvTimeout( 10000 );

            // Clearing before the EthSession is queued makes session setup the first item served
            // after a reconnect, and drops requests made for the old connection.
            qqW.Clear();
            // A new serialNo for each connection; ConnectionManage and every read and write
            // request send it.
            serialNo = NumUtils.Random( 1, 32767 );
            qqW.Enqueue( new EthSession() );

            // Runs after the EthSession is queued, so anything enqueued from here on is served
            // after session setup.
            mgr._OnContd();
        }

        public override void _ThPekenReq()
        {
            while (true) {
                try {
                    if (!h.Connected) {
                        TryToConnect();
                    }
                    else {
                        Object req = qqW.Dequeue();
                        if (req is EipGroup) {
                            EipGroup grp = req as EipGroup;
                            ReadGroup( grp );
                        }
                        else if (req is Block) {
                            Block one = req as Block;
                            WriteOneBlock( one );
                        }
                        else if (req is EthSession) {
                            // RegisterSession sets cipSession, which ConnectionManage sends in its
                            // header; ConnectionManage then sets connID, which every later read
                            // and write carries.
                            RegisterSession();
                            ConnectionManage();
                        }
                        else if (req is DoInvokeChgdBlockNow) {
                            this.mgr._InvokeChgdWordsAndBits();
                        }
                        else {
                            Assert.Fail( "Unknown queue object" );
                        }
                    }
                }
                catch (ObjectDisposedException e) {
                    // Closing the socket and notifying the manager here lets a later pass take the
                    // reconnect branch.
                    this._Disconnect( e );
                }
                catch (IOException e) {
                    this._Disconnect( e );
                }
                catch (ThreadAbortException e) {
                    logger.I( "EipTcpNet {0}", e.Message );
                    h.CloseSocket();
                    break;
                }
                catch (Exception e) {
                    // Other exceptions are only logged; the socket stays open and the loop goes on
                    // to the next queue item.
                    logger.E( e );
                }
            }
        }

        private void _OnWordScanComplete( Group group, byte[] batches )
        {
            // The foreach casts every BlockList entry to WordBlock, so a group passed here must
            // hold word blocks only.
            foreach (WordBlock blk in group.BlockList) {
                // Byte offset of this block in the joined reply, at two bytes per word:
                // FromAddress 100, Address 105 and Point 3 give offset 10 and copy bytes 10 to 15.
                int offset = (blk.Address - group.FromAddress) * 2;
                byte[] bytes = new byte[blk.Point * 2];
                Array.Copy( batches, offset, bytes, 0, bytes.Length );
                blk.SetRawBytes( bytes );
                blk.Decode( bytes );
            }
        }

        void ReadGroup( EipGroup grp )
        {
            // Taken before the first request and passed to CatchSlowIO with 1000 after the blocks
            // are updated, so it spans every Peken round trip of the group.
            long sw = SwUtils.T;
            // One request per Peken; each run's words land at its offset from FromAddress.
            MemoryBuffer all = new MemoryBuffer( 2048 );
            foreach (Peken pek in grp.PekenList) {
                // _OnWordScanComplete indexes the joined bytes by (Address - FromAddress) * 2, so
                // the buffer length before each Peken's words are appended has to equal that
                // Peken's offset.
                FillSpace1Word( all, grp, pek );
                all.Append( ReadPeken( grp, pek ) );
            }
            // Blocks are updated only after every Peken has been read, so a failure in any one of
            // them leaves all blocks of the group unchanged.
            _OnWordScanComplete( grp, all.ToBytes );

            CatchSlowIO( sw, grp, 1000 );
        }

        /// <summary>
        /// Sends one read of pek.Point words starting at pek.Address and returns exactly Point * 2
        /// bytes taken from the end of the reply.
        /// </summary>
        byte[] ReadPeken( EipGroup grp, Peken pek )
        {
            MemoryBuffer buf = new MemoryBuffer( 512 );
            buf.Append( new Byte[] {
				0x70,			//!>  Service Code
				0x00,			//!> Path Size
			} );

            byte[] csd = CommandSpecificDataRead( grp, pek );
            // The length field counts only csd; the header itself is 24 bytes: 2 + 2 + 4 + 4 + 8 +
            // 4.
            buf.AppendLeShort( csd.Length );

            buf.AppendLeInt( cipSession );
            buf.AppendLeInt( 0 ); 				//!> Status : 0
            buf.Append( new Byte[] { 0, 0, 0, 0, 0, 0, 0, 0 } ); 	//!> // Sender Context
            buf.AppendLeInt( 0 ); 				//!> Options: 0
            buf.Append( csd );

            h.WriteFlush( buf.ToBytes );

            //Recving, Response Header
            byte[] cmd = h.ReadBytes( 2 );
            // Length of the data after the 24-byte reply header; the other header fields below are
            // read and discarded.
            int pktSize = h.ReadLeShort();
            h.ReadLeInt();
            h.ReadLeInt();
            h.ReadBytes( 0x08 );
            h.ReadBytes( 4 ); //0x00000000 interface handle
            // The word data is the last point * 2 bytes of the reply, after the PCCC status (STS) at
            // 34. The whole reply is read first, so a refused read leaves nothing on the socket.
            byte[] reply = h.ReadBytes( pktSize );
            Assert.IsTrue( reply[34] == 0, "EIP read error STS:{0:X2}", reply[34] );
            // With Point 10 and pktSize 60, reply bytes 40 to 59 are returned; a reply shorter
            // than 35 bytes throws at the status check instead.
            byte[] words = new byte[pek.Point * 2];
            Array.Copy( reply, pktSize - words.Length, words, 0, words.Length );
            return words;
        }

        /// <summary>
        /// Writes one block and waits for the reply before the queue moves on; the manager hears of
        /// the write only when both checks pass.
        /// </summary>
        void WriteOneBlock( Block block )
        {
            MemoryBuffer buf = new MemoryBuffer( 512 );
            buf.Append( new Byte[] {
				0x70,			//!> offset 00 : Service Code
				0x00,			//!> offset 01 : Path Size
			} );

            byte[] csd = CommandSpecificDataWrite( block );
            buf.AppendLeShort( csd.Length );

            buf.AppendLeInt( cipSession );
            buf.AppendLeInt( 0 ); 					//!> Status : 0
            buf.Append( new Byte[] { 0, 0, 0, 0, 0, 0, 0, 0 } ); 		//!> Sender Context
            buf.AppendLeInt( 0 ); 					//!> Options: 0
            buf.Append( csd );

            h.WriteFlush( buf.ToBytes );

            //Recving, Response Header
            byte[] cmd = h.ReadBytes( 2 );
            // This is the reply's data length. The rest of the 24-byte header and all of the data are
            // read first; then the length must be above zero and the PCCC status (STS, at 34) zero.
            int dataLen = h.ReadLeShort();
            h.ReadBytes( 0x08 );
            h.ReadBytes( 0x0c );
            byte[] reply = h.ReadBytes( dataLen );
            Assert.IsTrue( dataLen > 0, "EIP invalid length may be write error" );
            Assert.IsTrue( reply[34] == 0, "EIP write error STS:{0:X2}", reply[34] );
            mgr._OnWrited( block );
        }

        private byte[] CommandSpecificDataWrite( Block block )
        {
            MemoryBuffer buf = new MemoryBuffer( 256 );
            buf.Append( new Byte[] {
				0x00, 0x00, 0x00, 0x00, //0x00000000 interface handle
				0x00, 0x00, 			//0x00
				0x02, 0x00, 			//!> Item count
				0xa1, 0x00,				//!> item type connection based
				0x04, 0x00,
			} );
            buf.AppendLeInt( connID );
            buf.Append( new Byte[] { 0xb1, 0x00 } );	//!> item type no connection
            // Counts every byte after this field, taking each Append of an int as one byte. That
            // is 2 sequence bytes plus 25 fixed request bytes, then the data, which matches only
            // if Encode returns Point * 2 bytes; Point 4 gives 27 + 8 = 35.
            buf.AppendLeShort( 27 + block.Point * 2 );

            buf.AppendLeShort( NextSequenceNO );

            buf.Append( 0x4b );			//!> Service
            buf.Append( 0x02 );			//!> request path lenth(words)
            buf.Append( new Byte[] { 0x20, 0x67 } );		//!> class
            buf.Append( new Byte[] { 0x24, 0x01 } );		//!> instance
            buf.Append( new Byte[] { 0x03, 0x4b, 0x54 } );	//!> Forward Open, Vender
            buf.AppendLeInt( serialNo );

            buf.Append( new Byte[] {
				0x0f,			//!> timeout ticks
				0x00, 0x12, 0x07, 0xab,	//!> Timeout multiplier
			} );
            buf.Append( block.Point * 2 );
            // The group name is sent as one byte, so it has to be decimal text from 0 to 255, or
            // byte.Parse throws.
            buf.Append( new Byte[] { byte.Parse( block.Group.Name ) } );
            buf.Append( new Byte[] { block.Device.Code } );
            buf.AppendLeShort( block.Address );
            buf.Append( new Byte[] { 0xff, 0xff } );
            buf.Append( block.Encode );
            return buf.ToBytes;
        }

        private int seqNO = 2;

        public int NextSequenceNO {
            get {
                // Each read advances the counter, so it is read once per request. Values are even:
                // the first read returns 4, then 6, 8 and so on; after 32766 the next step passes
                // 32767 and yields 2.
                seqNO += 2;
                if (seqNO > 32767) {
                    seqNO = 2;
                }
                return seqNO;
            }
        }

        /// <summary>
        /// Same frame as CommandSpecificDataWrite, with other bytes after serialNo and without the
        /// two 0xff bytes and the data. That is why the length field is the fixed 25: 2 sequence
        /// bytes plus 23 request bytes.
        /// </summary>
        private byte[] CommandSpecificDataRead( EipGroup grp, Peken pek )
        {
            MemoryBuffer buf = new MemoryBuffer( 256 );
            buf.Append( new Byte[] {
				0x00, 0x00, 0x00, 0x00, //0x00000000 interface handle
				0x00, 0x00, 			//0x00
				0x02, 0x00, 			//!> Item count
				0xa1, 0x00,				//!> item type connection based
				0x04, 0x00,
			} );
            buf.AppendLeInt( connID );
            buf.Append( new Byte[] { 0xb1, 0x00 } );	//!> item type no connection
            buf.AppendLeShort( 25 ); //0x19

            buf.AppendLeShort( NextSequenceNO );

            buf.Append( 0x4b );			//!> Service
            buf.Append( 0x02 );			//!> request path lenth(words)
            buf.Append( new Byte[] { 0x20, 0x67 } );		//!> class
            buf.Append( new Byte[] { 0x24, 0x01 } );		//!> instance
            buf.Append( new Byte[] { 0x03, 0x4b, 0x54 } );	//!> Forward Open, Vender
            buf.AppendLeInt( serialNo );

            buf.Append( new Byte[] {
				0x0f,			//!> timeout ticks
				0x00, 0x00, 0x08, 0xa2,	//!> Timeout multiplier
			} );

            buf.Append( pek.Point * 2 );
            buf.Append( new Byte[] { byte.Parse( grp.Name ) } );
            buf.Append( new Byte[] { grp.Device.Code } );
            buf.AppendLeShort( pek.Address );
            return buf.ToBytes;
        }

        private void _Disconnect( Exception e )
        {
            logger.E( e );
            h.CloseSocket();
            this.mgr._OnDiscontd();
        }

        /// <summary>
        /// Sends a 24-byte header plus 4 data bytes, the two shorts at the end that match the
        /// length 4 in the header, and keeps the session handle from the reply.
        /// </summary>
        private void RegisterSession()
        {
            //Sending
            MemoryBuffer buf = new MemoryBuffer( 128 );
            buf.Append( new Byte[] {
				0x65, 0x00,	//!> command
				0x04, 0x00, 	//!> length of packdet
				0x00, 0x00, 0x00, 0x00,	//!> session handle 00000000 .. 0
				0x00, 0x00, 0x00, 0x00,	//0x00000030 
			} );

            buf.Append( new Byte[] { 0, 0, 0, 0, 0, 0, 0, 0 } );  //!> Sender Context

            buf.AppendLeInt( 0 );	//!> 0x00000000
            buf.AppendLeShort( 0x0001 );	//!> 0x00000000
            buf.AppendLeShort( 0x0000 );	//!> 0x00000000

            h.WriteFlush( buf.ToBytes );

            //Recving.
            byte[] cmd = h.ReadBytes( 2 );
            h.ReadLeUshort();

            // The handle sits at reply offset 4, after command and length; the reply is read as 28
            // bytes in all.
            cipSession = h.ReadLeInt();
            h.ReadBytes( 16 );
            h.ReadBytes( 4 );
        }

        /// <summary>
        /// Set by RegisterSession and sent in the header of every later request on this connection.
        /// </summary>
        int cipSession;
        int connID;
        int serialNo = new Random().Next();

        private void ConnectionManage()
        {
            MemoryBuffer buf = new MemoryBuffer( 256 );
            buf.Append( new Byte[] {
				0x6f, 0x00,
			} );
            // 0x3e = 62 data bytes: 16 from the six fields through the length 46 below, plus those
            // 46.
            buf.AppendLeShort( 0x003e );

            buf.AppendLeInt( cipSession );
            buf.AppendLeInt( 0x00000000 );
            buf.Append( new Byte[] { 0x04, 0, 0, 0, 0, 0, 0, 0 } );  //Sender Context
            buf.AppendLeInt( 0x00000000 );
            //-------------------------
            buf.AppendLeInt( 0x00000000 );
            buf.AppendLeShort( 0x0000 );
            buf.AppendLeShort( 0x0002 );
            buf.AppendLeInt( 0x00000000 );
            buf.Append( new Byte[] { 0xb2, 0x00 } );
            // 46 = 20 bytes of the first array + 4 of serialNo + 22 of the last array.
            buf.AppendLeShort( 46 );
            buf.Append( new Byte[] { 0x54, 0x02, 0x20, 0x06,    // Forward Open
                0x24, 0x01, 0x05, 0xf7, 0x02, 0x00,
                0x00, 0x80, 0x01, 0x00, 0xfe, 0x80, 0x02, 0x00,
                0x5a, 0x54,
            } );
            buf.AppendLeInt( serialNo );
            buf.Append( new Byte[] {
                0x02, 0x00, 0x00, 0x00, 0x80, 0x84, 0x1e, 0x00, 0x02, 0x43, 0x80,
                0x84, 0x1e, 0x00, 0x02, 0x43, 0xa3, 0x02, 0x20, 0x02, 0x24,
                0x01,
            } );
            h.WriteFlush( buf.ToBytes );
            h.ReadBytes( 2 );
            // len is not used; the reads that follow take a fixed 66 more bytes, 70 with command
            // and length, and connID lies at offset 44.
            int len = h.ReadLeUshort();
            h.ReadBytes( 20 );
            h.ReadLeInt();
            h.ReadLeUshort();
            h.ReadLeUshort();
            h.ReadLeUshort();
            h.ReadLeUshort();
            h.ReadLeUshort();
            h.ReadLeUshort();
            h.ReadLeUshort();
            h.ReadLeUshort();
            connID = h.ReadLeInt();
            h.ReadBytes( 22 );
        }
    }
}
