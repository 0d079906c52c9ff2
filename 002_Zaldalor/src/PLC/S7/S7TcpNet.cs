/*
 * Drives one TCP link to a PLC from a single worker loop. _ThPekenReq connects through
 * TryToConnect's two-frame handshake, then takes queued group reads, bit writes, word writes or a
 * changed-block trigger and reports results and link changes to Mgr. Group reads are fetched in
 * MAX_SIZE chunks and laid out by offset from the group's FromAddress before blocks are decoded or
 * bits compared. Each request is a TPKT header, the three COTP bytes and a body, sent and answered
 * under lock0.
 */
using System;
using System.Threading;
using Zaldalor.Concurrent;
using Zaldalor.Logging;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Support;
using Zaldalor.Utils;
using Group=Zaldalor.PLC.Model.Group;
using System.IO;

namespace Zaldalor.PLC.S7
{
	class S7TcpNet : PLCNet
	{
		/// <summary>
		/// Held across each send and its reply so that the public WriteBit and WriteArrW cannot
		/// interleave frames with the worker's reads on connection h.
		/// </summary>
		private readonly object lock0 = new object();
		private TsQueue<object> qqW = new TsQueue<object>(128);
		private Zaldalor.TCP.TcpConnector h         = new Zaldalor.TCP.TcpConnector();
		public S7Manager Mgr { get;set;}
		private S7Config Config{ get { return Mgr.Config;} }

		public void Enqueue(object o){ qqW.Enqueue(o); }

		public virtual bool IsConnected{ get{ return h.Connected; } }

		public override void _ThPekenReq()
		{
			while ( true )
			{
				try
				{
					if ( !h.Connected )
					{
						TryToConnect();
						continue;
					}
                    
					object o = qqW.Dequeue();
					if ( o is Group )
					{
						S7Group grp = o as S7Group;
						long t0 = Zaldalor.Utils.SwUtils.T;
						ReadGroup( grp );
						CatchSlowIO( t0, grp, 1000 );
					}
					else if ( o is BitBlock )
					{
						var bb = o as BitBlock;
						WriteBit( bb as S7BitBlock );
						// _OnWrited runs only after the reply has passed ErrCheck; a failed write
						// throws and skips it.
						Mgr._OnWrited( bb );
					}
					else if ( o is WordBlock )
					{
						var wb = o as WordBlock;
						WriteArrW( wb.Group.DbNo, wb.Address, wb.Encode );
						Mgr._OnWrited( wb );
					}
					else if ( o is DoInvokeChgdBlockNow )
					{
						Mgr._InvokeChgdWordsAndBits();
					}
					else
					{
						Zaldalor.Utils.Assert.Fail( "Unknown queue object" );
					}
				}
				catch ( System.Threading.ThreadAbortException ta )
				{
					logger.I( "S7TcpNet {0}", ta.Message );
					h.CloseSocket();
					break;
				}
				catch ( ObjectDisposedException e )
				{
					TcpError( e );
				}
				catch ( IOException e )
				{
					TcpError( e );
				}
				catch ( Exception e )
				{
					logger.E( e );
					Mgr._OnLogEnque( e.Message );
				}
			}
		}

		void ReadGroup( S7Group grp )
		{
			var mb = new MemoryBuffer( 4096 );
			foreach ( Peken pkn in grp.PekenList )
			{
				// Pads zeros so each peken's bytes land at its address minus FromAddress. For
				// example, with FromAddress 100, a first peken at 100 covering 10 bytes and the
				// next at 120, the pad is 120-100-10 = 10 bytes.
				var lenBefore = pkn.Address-grp.FromAddress-mb.Length;
				mb.Fill( lenBefore, 0 );
				mb.Append(ReadArr( grp.DbNo, pkn.Address, pkn.Point ));
			}

			// 读取后按Block解包
			if (grp.IsBit)
				_BitReadComp( grp, mb.ToBytes);
			else
				_WordReadComp( grp, mb.ToBytes );
		}

		/// <summary>
		/// Reports the drop to Mgr and closes the socket, then waits before the loop tries to
		/// reconnect.
		/// </summary>
		void TcpError( Exception e )
		{
			logger.W( TCP.TcpUtils.GetTcpErrMsg(h.IPClient, e) );
			Mgr._OnDiscontd();
			h.CloseSocket();
			LockUtils.Wait(1000);// for monitor
		}

		void TryToConnect()
		{
			// Emptied on every connect, so items queued while offline are dropped rather than sent
			// on the new link.
			qqW.Clear();
			h.Connect( new TCP.TcpComm() { Ip = Config.IpAddress, PortNo = Config.Port } );

			// Send: TPKT Len=22
			MemoryBuffer mb1     = new MemoryBuffer(32);
			mb1.Append(TPKT( 22 ));
			// 17 counts the bytes after it (1+2+2+6+2+2+2), so the frame is 4 TPKT + 1 + 17 = 22
			// bytes.
			mb1.Append( 17 );
			mb1.Append( 0xE0 );
			mb1.AppendBeUshort( Config.RefPLC);
			mb1.AppendBeUshort( Config.RefMe );
			mb1.Append( 0x00 );
			mb1.Append( 0xC0 );
			mb1.Append( 0x01 );
			mb1.Append( 0x0A );
			mb1.Append( 0xC1 );
			mb1.Append( 0x02 );
			mb1.AppendBeUshort(Config.TsapMe);
			mb1.Append( 0xC2 );
			mb1.Append( 0x02 );
			mb1.AppendBeUshort( Config.TsapPLC );
			h.Flush(mb1);
			// The reply is read as exactly 22 bytes and not checked.
			h.ReadBuf( 22 );

			MemoryBuffer mb2     = new MemoryBuffer(32);
			// 25 = 4 TPKT + 3 COTP + 10 header bytes + 8 parameter bytes; the answer is read as 27
			// bytes.
			mb2.Append( TPKT( 25 ));
			mb2.Append( COTP( ) );
			mb2.Append( 0x32, REQ, 0x00, 0x00 );   // REQ,REF=00
			mb2.Append( new byte[]{0x91, 0x11} );  // PDUREF
			mb2.AppendBeUshort( 8 );               // PARAM LEN=8
			mb2.AppendBeUshort( 0 );               // DATALEN=0
			mb2.Append( 0xF0 );                    // Setup communication
			mb2.Append( 0x00 );
			mb2.AppendBeShort( 1 );
			mb2.AppendBeShort( 1 );
			mb2.AppendBeShort( 480 );
			h.Flush(mb2);
			h.ReadBuf( 27 );

			Mgr._OnContd();
		}


		void _WordReadComp( Group grp, byte[] bb_all )
		{
			foreach ( WordBlock blk in grp.BlockList )
			{
				// Offset into the group buffer, with Point*2 bytes per block. For example,
				// FromAddress 100, Address 104 and Point 3 copy bytes 4 to 9.
				var blockStart = blk.Address - grp.FromAddress;
				var bb_blk = new byte[ blk.Point * 2 ];
				Array.Copy( bb_all, blockStart, bb_blk, 0, bb_blk.Length );
				blk.SetRawBytes(bb_blk);
				blk.Decode( bb_blk );
			}
		}
		
		


		void _BitReadComp( Group grp, byte[] bb_all )
		{
			// The lookups below treat bb_enlarge as eight entries per source byte. For example, a
			// block at Address 102 with BitIndex 5 and FromAddress 100 reads entry 2*8+5 = 21.
			var bb_enlarge = BitUtils.Enlarge8(bb_all);
			foreach ( BitBlock one in grp.BlockList )
			{
				var byteIndex = one.Address - grp.FromAddress;
				byteIndex *= 8;
				if (one.Byte != bb_enlarge[byteIndex + one.BitIndex])
				{
					one.IsChanged = true;
					one.Byte = bb_enlarge[byteIndex+one.BitIndex];
				}

			}

			// Only first scan, Invoke all BitBlock properties
			if (grp.IsFirstScanInvoke)
			{
				foreach ( BitBlock one in grp.BlockList )
				{
					one.IsChanged = true;
				}
				grp.IsFirstScanInvoke = false; // 首次全部扫描一次
			}
			
		}
		




		/// <summary>
		/// Four-byte TPKT header: version 3, a zero byte, then the big-endian total frame length
		/// including these four bytes.
		/// </summary>
		MemoryBuffer TPKT( int len )
		{ 
			MemoryBuffer mb = new MemoryBuffer(4);
			mb.Append(3);
			mb.Append(0);
			mb.AppendBeUshort(len);
			return mb;
		}

		byte[] COTP()
		{
			return new byte[]{0x02,0xF0,0x80};
		}


		public void WriteBit( S7BitBlock block )
		{
			lock( lock0 )
			{
				MemoryBuffer mb = new MemoryBuffer(64);
				mb.Append(0x32,REQ,0x00,0x00);
				mb.AppendBeShort(NextSeqNo);
				mb.AppendBeShort( 14 );
				// Data length 5 covers the trailing 0x00, DATA_BIT, the 2-byte bit length 1 and
				// the value byte.
				mb.AppendBeUshort( 5);
				mb.Append( new byte[]{WRITE} );
				mb.Append( 1 );                  // write 1 variable
				mb.Append( new byte[]{0x12,0x0A,0x10} );
				mb.Append( new byte[]{TS_BIT} ); // bit
				mb.AppendBeShort( 1 );
				mb.AppendBeShort(block.Group.DbNo);
				mb.Append( new byte[]{block.Device.Code} );
				// The bit offset is byte address times 8 plus bit index; for example, byte 10 bit
				// 3 gives 83. On a little-endian host the reverse puts it in
				// most-significant-first order.
				int bitAddr = block.Address*8+block.BitIndex;
				byte[] bs = BitConverter.GetBytes( bitAddr );
				Array.Reverse(bs);
				mb.Append(bs, 1);
				mb.Append( 0x00 );

				mb.Append( new byte[]{DATA_BIT} );      // data type
				mb.AppendBeUshort(1);
				mb.Append(block.IsBitOn ? 0x01 : 0x00);

				MemoryBuffer payload = new MemoryBuffer(mb.Length + 10);
				payload.Append( TPKT(mb.Length + 4 + 3));
				payload.Append( COTP());
				payload.Append( mb );
				h.Flush(payload);


				// The second short is the total frame length, so frameLen - 4 bytes remain. The byte
				// after the first 17 is the return code.
				h.ReadBeShort();
				var frameLen = h.ReadBeShort();
				var reply = h.ReadBuf( frameLen- 4);
				reply.PosShift( 3 );
				reply.PosShift( 14 );
				var retCode = reply.Read1Byte();
				reply.PosShift( 1 );
				ErrCheck(retCode);
			}
		}

		public void WriteArrW( int dbNo, int addr, byte[] bs )
		{
			lock( lock0 )
			{
				MemoryBuffer mb = new MemoryBuffer(64);
				mb.Append(0x32,REQ,0x00,0x00);
				mb.AppendBeShort(NextSeqNo);
				mb.AppendBeShort( 14);
				// Data length is 4 header bytes plus the payload, while the length after DATA_WORD
				// is in bits, so 4 payload bytes give 8 and 32.
				mb.AppendBeUshort( 4 + bs.Length);
				mb.Append( new byte[]{WRITE} );
				mb.Append( 1 );                  // write 1 variable
				mb.Append( new byte[]{0x12,0x0A,0x10} );
				mb.Append( new byte[]{TS_BYTE} );
				mb.AppendBeShort(bs.Length);
				mb.AppendBeShort( dbNo );
				mb.Append( new byte[]{S7Device.DB.Code} );
				byte[] byteAddr = BitConverter.GetBytes( addr * 8 );
				Array.Reverse(byteAddr);
				mb.Append(byteAddr, 1);
				mb.Append( 0x00 );
				mb.Append( new byte[]{DATA_WORD} );
				mb.AppendBeUshort(bs.Length * 8);
				mb.Append( bs );
				MemoryBuffer payload = new MemoryBuffer(mb.Length + 10);
				payload.Append( TPKT (mb.Length+ 4+ 3) );
				payload.Append( COTP()  );
				payload.Append( mb);
				h.Flush(payload);

				h.ReadBeShort();

				var frameLen = h.ReadBeShort();
				var reply = h.ReadBuf( frameLen - 4 );
				reply.PosShift( 3 );
				reply.PosShift( 14 );
				var retCode = reply.Read1Byte();
				reply.PosShift( 1 );
				ErrCheck(retCode);
			}
		}

		/// <summary>
		/// The counter starts at 0, so the first number sent is 1; once it has passed
		/// short.MaxValue the getter returns 1 without incrementing.
		/// </summary>
		int seqNo;
		public int NextSeqNo
		{
			get
			{
				if (seqNo > short.MaxValue)
					return 1;
				return Interlocked.Increment(ref seqNo);
			}
		}

		public MemoryBuffer ReadArr( int dbNo, int addr, int bsize )
		{
			MemoryBuffer result = new MemoryBuffer(bsize);
			// Splits the read into MAX_SIZE chunks. For example, bsize 900 reads 400 at addr, 400
			// at addr+400, then 100 at addr+800. With bsize 800 the remainder is zero, and
			// ReadArrStep answers that with an empty buffer and sends no request.
			int maxCount = bsize / MAX_SIZE;
			for (int i=0; i < maxCount; i++)
			{
				result.Append(ReadArrStep(dbNo, addr + i * MAX_SIZE, MAX_SIZE));
			}
			result.Append(ReadArrStep( dbNo, addr+maxCount * MAX_SIZE, bsize-result.Length));
			result.PosChange(0);
			return result;
		}

		const int MAX_SIZE = 400;

		private MemoryBuffer ReadArrStep(int dbNo, int addr, int bsize )
		{
			if (bsize == 0)
				return new MemoryBuffer(0);
			
			lock( lock0 )
			{
				// Send Frame
				MemoryBuffer mb = new MemoryBuffer(64);
				mb.Append(0x32,REQ,0x00,0x00);
				mb.AppendBeShort(NextSeqNo);
				mb.AppendBeShort( 14);
				mb.Append( 0x00, 0x00);
				mb.Append( new byte[]{READ} );
				mb.Append( 0x01 );                  // read 1 variable
				mb.Append( new byte[]{0x12,0x0A,0x10} );
				mb.Append( new byte[]{TS_BYTE} );
				mb.AppendBeShort( bsize);
				mb.AppendBeShort(dbNo);
				mb.Append( new byte[]{S7Device.DB.Code} );
				byte[] byteAddr = BitConverter.GetBytes( addr * 8 );
				Array.Reverse(byteAddr);
				mb.Append(byteAddr, 1);

				MemoryBuffer payload = new MemoryBuffer(mb.Length+10);
				payload.Append( TPKT(mb.Length + 4 + 3));
				payload.Append( COTP());
				payload.Append( mb );
				h.Flush(payload);

				// Recv Frame
				h.ReadBeShort();
				var frameLen = h.ReadBeShort();

				var reply = h.ReadBuf( frameLen-4 );
				reply.PosShift( 3 );		//  included ROSCTR，RED_ID，AbvCodeRef
				reply.PosShift( 10 );	//  included  LEN(Param)，LEN(Data)
				// Reads the reply's error class; a nonzero class fails the assertion before the
				// return code is reached.
				int errClass = reply.Read1Byte();
				Assert.AreEqual(0, errClass, "Err class not 0, code{0:X}", errClass);

				reply.Read1Byte();
				reply.PosShift( 2 );
				var retCode = reply.Read1Byte();
				
				reply.PosShift( 1 );
				ErrCheck(retCode);

				// Skips the 2-byte length before the data and returns every remaining reply byte.
				reply.ReadBeUshort();
				return new MemoryBuffer(reply.ReadBytesRest());
			}
		}
		private void ErrCheck(int code)
		{
			// Only 0xFF passes silently; 0x05 and 0x0A fail with specific hints, and any other
			// code fails with its hex value.
			switch (code)
			{
				case 0x05:
					Zaldalor.Utils.Assert.Fail("Invalid address, {0:X2}, 1.create global DB type, 2. uncheck DB property optimized block access", code);
					break;
				case 0x0A:
					Zaldalor.Utils.Assert.Fail("DB number check, {0:X2}", code);
					break;
				case 0xFF:
					break;	
				default:
					Zaldalor.Utils.Assert.Fail("Unk code {0:X2}", code);
					break;
			}
		}

		private const byte DATA_BIT = 0x03;
		private const byte DATA_WORD = 0x04;
		private static byte REQ = 1;
		private static byte READ = 0x04;
		private static byte WRITE = 0x05;
		private static byte TS_BIT = 0x01;
		private static byte TS_BYTE = 0x02;
	}
}
