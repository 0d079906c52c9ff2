/*
 * Drives one serial link with binary request and reply frames through a single worker loop,
 * _ThPekenReq. The loop opens the port whenever it is closed, then takes queued items one at a
 * time and turns each into a poll of a group, a write of one block, or a call that reports changed
 * blocks. A poll sends one read frame per Peken and gathers the replies into one buffer. It then
 * spreads that buffer over the group's blocks by address offset, flagging bits whose byte differs.
 * Every frame is answered before the next is sent, and link errors close the port so the next pass
 * reconnects and drops whatever was queued.
 */
namespace Zaldalor.PLC.Mitsubishi.IO
{
	using Zaldalor.Concurrent;
	using Zaldalor.IO;
	using Zaldalor.PLC.Model;
	using Zaldalor.Utils;
	using Zaldalor.PLC.Mitsubishi.Enums;

	using Zaldalor.PLC.Support;
	using System;
	using System.Threading;
	using System.IO;


	/// <summary>
	/// MC protocol binary frames (3E) over a serial port, chosen by MizConfig.IsSerialComn. Port
	/// is the COM number: "COM7" opens the device named so (on Linux, a link in the working folder).
	/// </summary>
	internal class McCommNet : McTcpNet
	{
		private MizManager mgr;
		private MizConfig Config { get { return mgr.Config; } }

		/// <summary>
		/// Serial handle; its IsOpen is what IsConnected reports and what the loop checks before
		/// each dequeue.
		/// </summary>
		private SerialComm h = new SerialComm();

		protected McCommNet(MizManager miz):base()
		{
			mgr = miz;
		}

		public static McCommNet NewInstance(MizManager miz)
		{
			return new McCommNet(miz);
		}
		//--------------------------------
		public void Enqueue(Object o)
		{
			// Items go to the queue the worker loop drains: a Group means poll, a Block means
			// write.
			qqW.Enqueue(o);
		}
		//--------------------------------
		public override bool IsConnected { get { return h.IsOpen; } }
		//--------------------------------
		public override void _ThPekenReq()
		{
			// The loop leaves only on thread abort; other exceptions are logged or reported, and
			// the next pass retries, reconnecting first if the port was closed.
			while(true)
			{
				try
				{
					if(!h.IsOpen)
					{
						// continue re-checks IsOpen, so if Open throws, the catches handle it and
						// the next pass tries again after TryToConnect's 500 ms wait.
						TryToConnect(); continue;
					}
					Object o = qqW.Dequeue();
					if(o is Group)
					{
						ReadGroup(o as Group);
					}
					else if(o is Block)  // Write Block
					{
						WriteOneBlock(o as Block);
					}
					else if(o is DoInvokeChgdBlockNow)
					{
						mgr._InvokeChgdWordsAndBits();
					}
					else
					{
						Assert.Fail("Unknown queue object");
					}
				}
				catch(ThreadAbortException e){ PLCNet.logger.W("McTcpNet {0}", e.Message); h.QuietClose(); break; }
				catch(ObjectDisposedException e) { TcpError(e); }
				catch(IOException e) { TcpError(e); }
				catch(Exception e) { PLCNet.logger.E(e); mgr._OnLogEnque(e.Message);}
			}
		}

		private void TcpError(Exception e)
		{
			// Reports the loss to the manager and closes the port, so the next loop pass goes
			// through TryToConnect.
			PLCNet.logger.W(e.Message);
			mgr._OnDiscontd();
			h.QuietClose();
		}

		private void TryToConnect()
		{
			// Items queued before the reconnect are discarded rather than sent on the new
			// connection.
			qqW.Clear();
			LockUtils.Wait(500);
			h.PortName = "COM" + Config.Port;
			h.Open();
			h.ReadTimeout = 10000;
			mgr._OnContd();
		}
		//--------------------------------
		protected void WriteOneBlock(Block block)
		{
			if(block.IsBit)
			{
				WriteOneBit(block as BitBlock);
			}
			else
			{
				WriteOneWord(block as WordBlock);
			}
			// The manager hears of the write only when WriteOneBit or WriteOneWord returned
			// without throwing.
			mgr._OnWrited(block);
		}

		public override void WriteOneWord(WordBlock block)
		{
			MemoryBuffer mb = new MemoryBuffer(128);
			mb.Append(Config.Header); // HD
			// Size is 12 fixed bytes plus two per word; for example, Point 3 gives 18.
			int len = 12 + block.Point*2;
			mb.AppendLeShort(len); // SIZE
			mb.Append(new Byte[2]); // COMMAND....
			mb.Append(MizCommand.WRITE.Codes); // Command W
			mb.Append(MizSubCommand.WORD.Codes); // Sub Command
			mb.Append(Address3Byte(block.Address)); // Address
			mb.Append(new Byte[]{block.Group.Device.Code}); // Device Type
			mb.AppendLeShort(block.Point); // Word or Bit pint
			mb.Append(block.Encode); // Write Data
			
			h.Write(mb.ToBytes);
			
			// answer
			MemoryBuffer mbR = new MemoryBuffer(16);
			// Reads the 11-byte reply head; the two ushorts read after stepping back four bytes
			// are taken as the reply size and the end code.
			mbR.Append(h.ReadBytes(11));
			mbR.PosShift(-4);
			int size = mbR.ReadLeUshort();
			int errCode = mbR.ReadLeUshort();
			// A size of 2 covers only the end code, so nothing more is waiting on the line.
			if(size == 2)
			{
				// normal
				return;
			}
			// The remaining bytes are drained before the assert so the next reply starts at a
			// frame boundary.
			h.ReadBytes(size-2); // read err code remained
			Assert.IsTrue(errCode.Equals(0), "{0} Write Error:{1:X4}->{2}", block, errCode, MizErrorCode.GetErrorText(errCode));
		}

		public override void WriteOneBit(BitBlock block)
		{
			MemoryBuffer mb = new MemoryBuffer(64);
			mb.Append(Config.Header); // HD
			// Fixed size 13: the 12 bytes of a one-point request plus one data byte.
			mb.Append(new Byte[]{13, 0}); // SIZE
			mb.Append(new Byte[2]); // COMMAND....
			mb.Append(MizCommand.WRITE.Codes); // Command W
			mb.Append(MizSubCommand.BIT.Codes); // Sub Command
			mb.Append(Address3Byte(block.Address)); // Address
			mb.Append(new Byte[]{block.Group.Device.Code}); // Device Type
			mb.AppendLeShort(block.Point); // always 1 pint
			// 16 (0x10) sets the first point of the byte, matching the high-nibble-first packing
			// that EnlargeInReadBinaryBits undoes.
			mb.Append(block.IsBitOn ? 16 : 0); // Write Data
			
			h.Write(mb.ToBytes);
			
			// answer
			MemoryBuffer mbR = new MemoryBuffer(16);
			mbR.Append(h.ReadBytes(11));
			mbR.PosShift(-4);
			int size = mbR.ReadLeUshort();
			int errCode = mbR.ReadLeUshort();
			if(size == 2)
			{
				// normal
				return;
			}
			h.ReadBytes(size-2); // read err code remained
			Assert.IsTrue(errCode.Equals(0), "{0} Write error:{1:X4}->{2}", block, errCode, MizErrorCode.GetErrorText(errCode));
		}
		//--------------------------------
		private void ReadGroup(Group grp)
		{
			// The clock is read before the poll so the time passed to CatchSlowIO covers every
			// request of the group.
			long t1 = SwUtils.T;
			if(grp.IsBit)
			{
				_ioPollBits(grp);
			}
			else
			{
				_ioPollWords(grp);
			}
			CatchSlowIO(t1, grp, 1000);
		}

		private byte[] Address3Byte(int address)
		{
			// BitConverter gives bytes in machine order; on a little-endian machine the first
			// three are the low bytes, so 0x012345 becomes 45 23 01, and any bits above 24 are
			// dropped.
			byte[] bs = BitConverter.GetBytes(address); // this len is 4 bytes.
			byte[] addrBs = new byte[3];
			Array.Copy(bs, 0, addrBs, 0, 3);
			return addrBs;
		}

		protected virtual void _ioPollBits(Group grp)
		{
			MemoryBuffer ioGather = new MemoryBuffer(1024*8);
			foreach(Peken peken in grp.PekenList)
			{
				FillSpace1Byte(ioGather, grp, peken);

				MemoryBuffer mb = new MemoryBuffer(32);
				mb.Append(Config.Header); // HD
				mb.AppendLeShort(12); // Word Size
				mb.Append(new Byte[2]); // COMMAND....
				mb.Append(MizCommand.READ.Codes); // Command
				mb.Append(MizSubCommand.BIT.Codes); // Sub Command
				mb.Append(Address3Byte(peken.Address)); // Address
				mb.Append(new Byte[]{grp.Device.Code}); // Device Type
				mb.AppendLeUshort(peken.Point); // Word or Bit pint
				h.Write(mb.ToBytes);
				
				// answer
				MemoryBuffer mbR = new MemoryBuffer(16);
				mbR.Append(h.ReadBytes(11));
				mbR.PosShift(-4);
				int size = mbR.ReadLeUshort();
				int errCode = mbR.ReadLeUshort();
				
				// Reply data is read before the assert so a failing request still leaves the
				// stream aligned for the next frame.
				byte[] bs = h.ReadBytes(size-2);
				Assert.IsTrue(errCode.Equals(0), "{0} Read error:{1:X4}->{2}", grp, errCode, MizErrorCode.GetErrorText(errCode));

				byte[] bits = EnlargeInReadBinaryBits(bs); // bits 입장에서 2 bits for 1 byte.
				ioGather.Append(bits);
			}
			_BitReadComp(grp, ioGather.ToBytes);
		}

		/// <summary>
		/// Each reply byte carries two points, high nibble first: 0x10 gives [1,0], 0x01 gives
		/// [0,1], 0x11 gives [1,1]. Zero and any other value leave both outputs 0, so [0x11, 0x01]
		/// becomes [1,1,0,1], twice the input length.
		/// </summary>
		private byte[] EnlargeInReadBinaryBits(byte[] org)
		{
			byte[] target = new byte[org.Length*2];
			for(int i=0; i<org.Length; i++)
			{
				switch(org[i])
				{
					case 0: continue;
					case 0x01:
						target[i*2] = 0;
						target[i*2+1] = 1;
						break;
					case 0x10:
						target[i*2] = 1;
						target[i*2+1] = 0;
						break;
					case 0x11:
						target[i*2] = 1;
						target[i*2+1] = 1;
						break;
					default: continue;
				}
			}
			return target;
		}

		protected virtual void _ioPollWords(Group grp)
		{
			MemoryBuffer ioGather = new MemoryBuffer(1024*8);
			foreach(Peken peken in grp.PekenList)
			{
				FillSpace1Word(ioGather, grp, peken);

				MemoryBuffer mb = new MemoryBuffer(32);
				mb.Append(Config.Header); // HD
				mb.AppendLeShort(12); // Word Size
				mb.Append(new Byte[2]); // COMMAND....
				mb.Append(MizCommand.READ.Codes); // Command
				mb.Append(MizSubCommand.WORD.Codes); // Sub Command
				mb.Append(Address3Byte(peken.Address)); // Address
				mb.Append(new Byte[]{grp.Device.Code}); // Device Type
				mb.AppendLeUshort(peken.Point); // Word or Bit pint
				h.Write(mb.ToBytes);
				
				// answer
				MemoryBuffer mbR = new MemoryBuffer(16);
				mbR.Append(h.ReadBytes(11));
				mbR.PosShift(-4);
				int size = mbR.ReadLeUshort();
				int errCode = mbR.ReadLeUshort();
				
				byte[] bs = h.ReadBytes(size-2);
				Assert.IsTrue(errCode.Equals(0), "{0} Read error:{1:X4}->{2}", grp, errCode, MizErrorCode.GetErrorText(errCode));

				ioGather.Append(bs);
			}
			_WordReadComp(grp, ioGather.ToBytes);
		}

		protected void _WordReadComp(Group grp, byte[] bs_all)
		{
			foreach(WordBlock block in grp.BlockList)
			{
				// The gathered bytes are taken to start at the group's FromAddress; for example,
				// FromAddress 100 and a block at Address 103 with Point 2 copies bytes 6 to 9.
				int offset = (block.Address-grp.FromAddress)*2; // word is 2 bytes
				byte[] bs = new byte[block.Point*2];
				Array.Copy(bs_all, offset, bs, 0, bs.Length);
				// fire
				block.SetRawBytes(bs);
				block.Decode(bs);
			}
		}

		protected void _BitReadComp(Group grp, byte[] bs_all)
		{
			foreach(BitBlock block in grp.BlockList)
			{
				// After expansion there is one byte per bit, so the offset is the plain address
				// difference with no scaling.
				int offset = block.Address-grp.FromAddress;
				// This method sets IsChanged but never clears it.
				if(block.Byte != bs_all[offset])
				{
					block.IsChanged = true;
					block.Byte = bs_all[offset];
				}
			}
			// On a group's first scan every block is flagged as changed even if its byte matched,
			// and clearing IsFirstScanInvoke makes later scans flag only differences.
			if(grp.IsFirstScanInvoke)
			{
				foreach(BitBlock block in grp.BlockList)
				{
					block.IsChanged = true;
				}
				grp.IsFirstScanInvoke = false;
			}
		}

		public override byte[] ReadArray(MizDevice device, int address, int size)
		{
			return new byte[size]; // dummy
		}

		public override int WriteArray(MizDevice device, int address, byte[] bs)
		{
			logger.W("WriteArray only support MELSEC or CCIE");
			return -1;
		}

		public override short[] ReadLedState()
		{
			return new short[2];
		}
	}
}
