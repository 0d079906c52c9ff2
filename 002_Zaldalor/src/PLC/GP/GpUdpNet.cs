/*
 * Runs one worker thread that owns a UDP connection and a queue, serving queued group reads, block
 * writes and change-notification requests one at a time through GpManager. Each request frame is
 * built from three MemoryBuffer parts: a fixed header, an I/O section and a property section. The
 * property section is built first because the I/O section ends with its length plus 2, and the
 * header carries the big-endian length of both sections. The sequence number goes into every
 * frame, advances after each exchange and wraps back to its start value. On socket errors the loop
 * closes, waits five seconds and reconnects, and reconnecting clears the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;
using System.Net.NetworkInformation;
using Zaldalor.Concurrent;
using Zaldalor.UDP;


namespace Zaldalor.PLC.GP {
	class GpUdpNet : PLCNet {

		public GpManager mgr { get; set; }

		//--------------- queue
		UdpNet h = new UdpNet();
		/// <summary>
		/// Holds up to 128 pending groups, blocks or notification objects, filled through Enqueue
		/// and drained by the worker loop.
		/// </summary>
		TsQueue<object> qqW = new TsQueue<object>(128);
		public void Enqueue(object o) { qqW.Enqueue(o); }

		//---------------- thread

		int seq_no = 10;
		//====
		static byte[] MEM_SIO_B_READ = new byte[] { 0x6f, 0x0a, 0xa8, 0xc0 }; //MEM_SIO-RB111
		/// <summary>
		/// Bit reads use the READ prefix, bit writes the WRITE prefix, and word reads and writes
		/// MEM_SIO_W; every frame carries its prefix twice, once before and once after the sequence
		/// numbers.
		/// </summary>
		static byte[] MEM_SIO_B_WRITE = new byte[] { 0x6f, 0x0a, 0xa8, 0xc0 }; //MEM_SIO-RB111
		static byte[] MEM_SIO_W = new byte[] { 0x17, 0x8B, 7, 0x0a }; //MEM_SIO-RW1A

		/// <summary>
		/// Copies the address and port from the manager's config once, then loops with no end, so
		/// all reads and writes share one socket in queue order. Only a thread abort leaves the
		/// loop.
		/// </summary>
		public override void _ThPekenReq() {

			h.IpAddress = mgr.Config.IpAddress;
			h.Port = mgr.Config.Port;
			TryConnect();

			for (; ; ) {
				try {
					object o = qqW.Dequeue();
					if (o is Group) {
						Model.GpGroup grp = o as Model.GpGroup;
						ReadGroup(grp);
					} else if (o is Block) {
						Block blk = o as Block;
						WriteOneBlock(blk);
					} else if (o is Support.DoInvokeChgdBlockNow) {
						mgr._InvokeChgdWordsAndBits();
					} else {
						Assert.Fail("Unknown GPUdpNet Queue Object:{0}", o);
					}
				} catch (System.Net.Sockets.SocketException me) {
					logger.E("{0}/{1} ({2}) {3}", h.IpAddress, h.Port, me.ErrorCode, me.Message);
					h.QuietClose();
					mgr._OnDiscontd();
					LockUtils.Wait(5000);
					TryConnect();
				} catch (System.Threading.ThreadAbortException te) {
					logger.W("GpUdpNet {0}", te.Message);
					h.QuietClose();
					break; //no need to restart
				} catch (Exception e) {
					logger.E(e);
				}
			}
		}

		/// <summary>
		/// Clears the queue before connecting so requests from before an outage are not sent. A
		/// failed connect is only logged, _OnContd is not called, and nothing here tries again.
		/// </summary>
		private void TryConnect() {
			try {
				qqW.Clear();
				h.Connect(10000);
				mgr._OnContd();
			} catch (Exception e) {
				logger.E(e.Message);
			}
		}


		/// <summary>
		/// Sends one read request for Point words starting at the Peken's Address and returns only
		/// the data words from the reply.
		/// </summary>
		private byte[] ReadPeken(Group grp, Peken pek) {
			/* data frame make */
			MemoryBuffer proper = new MemoryBuffer(32);
			proper.Append(new byte[4]);
			proper.Append(new byte[] { 0x00, 0x00, 0x40, 0x40 });//MEMORY_LINK
			proper.AppendLeUshort(pek.Address);
			proper.Append(new byte[] { 0x01, 0x01 });
			proper.AppendLeShort(pek.Point);
			//--------------- PLC_IO
			MemoryBuffer plcIo = new MemoryBuffer(32);
			plcIo.Append(new byte[] { 7, 10 });
			plcIo.Append(new byte[] { 0x0a, 0x01, 0x05, 0x00, 0x00, 0x00 }); //DataType RD:01
			if (grp.IsBit) {
				plcIo.Append(MEM_SIO_B_READ);
			} else {
				plcIo.Append(MEM_SIO_W);
			}
			if (grp.IsBit) {
				plcIo.Append(new byte[] { 0x2C, 0 });
			} else {
				plcIo.Append(new byte[] { 0x37, 0 });
			}

			plcIo.Append(new byte[] { 0x02, 0x00 });

			// Read frames carry the current sequence number followed by zero, while write frames
			// carry the current and the previous number.
			plcIo.AppendLeUshort(SeqNo);
			plcIo.AppendLeUshort(0x00);

			if (grp.IsBit) {
				plcIo.Append(MEM_SIO_B_READ);
			} else {
				plcIo.Append(MEM_SIO_W);
			}
			plcIo.AppendLeShort(proper.Length + 2);
			//----------------- GP
			MemoryBuffer tx = new MemoryBuffer(512);

			tx.Append(new byte[] { 0x42, 00, 00, 00, 00, 00 });
			tx.AppendBeShort(plcIo.Length + proper.Length);

			//-------- append
			tx.Append(plcIo.ToBytes);
			tx.Append(proper.ToBytes);
			h.Send(tx.ToBytes); SeqNo++;
			//=== receive
			byte[] reply = h.Receive(48 + pek.Point * 2); //TRNCTL(4) + GP_RECV_HDR(42) + WHO(2)
			byte[] data = new byte[pek.Point * 2];
			Array.Copy(reply, 48, data, 0, data.Length);
			return data;
		}

		/// <summary>
		/// _OnWrited is reported only after the reply has been received; if the write throws, the
		/// report is skipped.
		/// </summary>
		private void WriteOneBlock(Block block) {
			if (block.IsBit) {
				WriteOneBit(block as BitBlock);
			} else {
				WriteOneWord(block as WordBlock);
			}

			mgr._OnWrited(block);
		}

		/// <summary>
		/// Values at or above short.MaxValue reset to 0x0A, so SeqNo++ from 32766 stores 10 instead
		/// of 32767.
		/// </summary>
		public int SeqNo {
			get {
				return seq_no;
			}
			set {
				seq_no = value >= short.MaxValue ? 0x0A : value;
			}
		}

		//---------

		private void WriteOneWord(WordBlock block) {
			MemoryBuffer gp = new MemoryBuffer(64);
			gp.Append(new byte[] { 0x42, 0x00, 0x00, 0x00, 0x00, 0x00 });
			//---------
			MemoryBuffer plcio = new MemoryBuffer(32);
			plcio.Append(new byte[] { 7, 10 });
			plcio.Append(new byte[] { 0x0a, 0x01, 0x06, 0x00, 0x00, 0x00 });
			plcio.Append(MEM_SIO_W);
			plcio.Append(new byte[] { 0x82, 0 });
			plcio.Append(new byte[] { 0x03, 0x00 });

			plcio.AppendLeUshort(SeqNo);
			plcio.AppendLeUshort(SeqNo - 1);

			plcio.Append(MEM_SIO_W);
			//--------
			MemoryBuffer prop = new MemoryBuffer(64);
			prop.Append(new byte[] { 0x00, 0x00, 0x00, 0x00 });
			prop.Append(new byte[] { 0x00, 0x00, 0x40, 0x40 });
			prop.AppendLeUshort(block.Address);
			prop.Append(0x01);
			// The type byte is 1 for a one-point numeric block, 2 for a multi-point numeric block
			// and 5 otherwise, followed by Point and the encoded value.
			if (block.IsNumeric) {
				if (block.Point.Equals(1)) {
					prop.Append(0x01);
				} else {
					prop.Append(0x02);
				}
			} else {
				prop.Append(0x05);
			}
			prop.AppendLeShort(block.Point);
			prop.Append(block.Encode);
			plcio.AppendLeShort(prop.Length + 2);

			gp.AppendBeShort(plcio.Length + prop.Length);
			gp.Append(plcio.ToBytes);
			gp.Append(prop.ToBytes);

			h.Send(gp.ToBytes);
			// The write reply is read as a fixed 48 bytes and its content is not checked.
			h.Receive(48);
			SeqNo++;
		}

		private void WriteOneBit(BitBlock block) {

			MemoryBuffer gp = new MemoryBuffer(64);
			gp.Append(new byte[] { 0x42, 0x00, 0x00, 0x00, 0x00, 0x00 });
			//------
			MemoryBuffer plcio = new MemoryBuffer(32);
			plcio.Append(new byte[] { 7, 10 });
			plcio.Append(new byte[] { 0x0a, 0x01, 0x06, 0x00, 0x00, 0x00 });
			plcio.Append(MEM_SIO_B_WRITE);
			plcio.Append(new byte[] { 0x2e, 0x00 });
			plcio.Append(new byte[] { 0x03, 0x00 });

			plcio.AppendLeUshort(SeqNo);
			plcio.AppendLeUshort(SeqNo - 1);
			plcio.Append(MEM_SIO_B_WRITE); //proper pos
			//-----
			MemoryBuffer prop = new MemoryBuffer(64);
			prop.Append(new byte[] { 0x00, 0x00, 0x00, 0x00 });
			prop.Append(new byte[] { 0x00, 0x00 });

			// The bit index is added to 0x40, so bit 3 gives 0x43 and index 0 to 15 gives 0x40 to
			// 0x4F.
			prop.Append(0x40 + block.BitIndex); //i=0~15
			prop.Append(0x40);
			prop.AppendLeUshort(block.Address);
			prop.AppendLeShort(0x100);
			prop.AppendLeShort(0x01);
			prop.AppendLeShort(block.IsBitOn ? 1 : 0);
			plcio.AppendLeShort(prop.Length + 2);

			gp.AppendBeShort(plcio.Length + prop.Length);
			gp.Append(plcio.ToBytes);
			gp.Append(prop.ToBytes);

			h.Send(gp.ToBytes);
			h.Receive(0x30);

			SeqNo++;
		}

		//

		private void ReadGroup(Group grp) {
			// The start stamp is taken before all Peken requests, so CatchSlowIO is given the time
			// of the whole group read along with the limit 1000.
			long sw = SwUtils.T;

			ReadBitOrWordGroup(grp);

			CatchSlowIO(sw, grp, 1000);
		}

		private void ReadBitOrWordGroup(Group grp) {
			// The completion methods index this buffer by each block's address offset from
			// grp.FromAddress, so the pieces must be appended in PekenList order, with
			// FillSpace1Word run before each.
			MemoryBuffer mb = new MemoryBuffer(16 * 1024); //max 16kb
			foreach (Peken pek in grp.PekenList) {
				FillSpace1Word(mb, grp, pek);
				mb.Append(ReadPeken(grp, pek));
			}

			if (grp.IsBit) {
				BitReadComp(grp, mb.ToBytes);
			} else {
				WordReadComp(grp, mb.ToBytes);
			}
		}

		private void WordReadComp(Group grp, byte[] all) {
			foreach (WordBlock wb in grp.BlockList) {
				// Two bytes per word: a block at Address 105 with Point 3 in a group starting at
				// 100 copies bytes 10 to 15.
				int idx = (wb.Address - grp.FromAddress) * 2;
				byte[] bytes = new byte[wb.Point * 2];
				Array.Copy(all, idx, bytes, 0, bytes.Length);
				wb.SetRawBytes(bytes);
				wb.Decode(bytes);
			}
		}

		private void BitReadComp(Group grp, byte[] org) {
			// The enlarged array is indexed with 16 entries per word, one per bit; a block at
			// Address 102 with BitIndex 5 in a group from 100 reads entry 37.
			byte[] all = BitUtils.Enlarge8(org);
			foreach (BitBlock bb in grp.BlockList) {
				int idx = bb.Address - grp.FromAddress;
				idx *= 16; // 8->16bit
				// Only a changed bit sets IsChanged; an unchanged bit leaves its earlier flag as
				// it was.
				if (bb.Byte != all[idx + bb.BitIndex]) {
					bb.IsChanged = true;
					bb.Byte = (all[idx + bb.BitIndex]);
				}
			}

			// On the first scan every block is flagged, even if its bit has not changed, so
			// initial values are reported once; the group flag is then cleared.
			if (grp.IsFirstScanInvoke) {
				foreach (BitBlock bb in grp.BlockList) {
					bb.IsChanged = true;
				}
				grp.IsFirstScanInvoke = false;
			}
		}

	}

}
