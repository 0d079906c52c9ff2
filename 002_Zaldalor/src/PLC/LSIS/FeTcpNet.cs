/*
 * A worker loop drains a queue shared with Enqueue callers over one TCP connection to the PLC.
 * Groups trigger batch reads, blocks trigger single word or bit writes, and a marker object makes
 * the manager invoke its change notification. Every request starts with a 20-byte header: company
 * id, CPU info, frame info, length, position and checksum. If there is no connection, the loop
 * reconnects first. Socket and I/O errors close the socket, so the next pass reconnects. mgr must
 * be set before use, because Config reads through it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net.Sockets;

using Zaldalor.PLC.Model;
using Zaldalor.PLC.LSIS.Enums;
using Zaldalor.PLC.LSIS.Model;
using Zaldalor.Utils;
using Zaldalor.TCP;
using Zaldalor.Concurrent;

namespace Zaldalor.PLC.LSIS
{
	internal class FeTcpNet : PLCNet
	{
		public LsManager mgr { get; set; }
		/// <summary>
		/// Both company ids are 10 bytes, and the XGT one is padded with two zeros.
		/// </summary>
		private static byte[] HEADER_XGT   = new byte[] { (byte)'L', (byte)'S', (byte)'I', (byte)'S', (byte)'-', (byte)'X', (byte)'G', (byte)'T', 0, 0 };
		private static byte[] HEADER_GLOFA = new byte[] { (byte)'L', (byte)'G', (byte)'I', (byte)'S', (byte)'-', (byte)'G', (byte)'L', (byte)'O', (byte)'F', (byte)'A' };

		public byte[] FeNetHeader()
		{
			MemoryBuffer buff = new MemoryBuffer(32);
			// The comm type picks the company id, and XGT and XEC share one.
			switch (Config.CommType.CTValue)
			{
				case (int)LsCommType.CNET_GLOFA:
					buff.Append(HEADER_GLOFA);
					break;

				case (int)LsCommType.CNET_XGT:
				case (int)LsCommType.CNET_XEC:
					buff.Append(HEADER_XGT);
					break;

				default:
					Assert.Fail("Unknown LSIS Mode");
					break;
			}
			//cpu info
			buff.Append(new byte[2]);
			buff.Append(new byte[2] { 0, 0X33 });

			//frame info
			buff.Append(new byte[2]);
			return buff.ToBytes;
		}

		private LsConfig Config
		{
			get { return mgr.Config; }
		}

		public bool Connected
		{
			get { return h.Connected; }
		}

		private TsQueue<object> qqW = new TsQueue<object>(256);

		public void Enqueue(object o)
		{
			qqW.Enqueue(o);
		}

		public TcpConnector h = new TcpConnector();

		public override void _ThPekenReq()
		{
			while (true)
			{
				try
				{
					if (!h.Connected)
					{
						TryToConnect();
						// Loops back to check the connection again, so nothing is dequeued until a
						// connect attempt has succeeded.
						continue;
					}

					object o = qqW.Dequeue();

					if (o is LsGroup)
					{
						LsGroup g = o as LsGroup;
						ReadGroup(g);
					}
					else if (o is Block)
					{
						Block block = o as Block;
						WriteOneBlock(block);
					}
					else if (o is Support.DoInvokeChgdBlockNow)
					{
						mgr._InvokeChgdWordsAndBits();
					}
					else
					{
						Assert.Fail("Unknown queue object");
					}
				}
				catch (ObjectDisposedException e)
				{
					TcpError(e);
				}
				catch (IOException e)
				{
					TcpError(e);
				}
				catch (ThreadAbortException e)
				{
					logger.W("FeTcpNet {0}", e.Message);
					h.CloseSocket();
					// A thread abort closes the socket and ends the loop. Other exceptions are
					// only logged, and the loop carries on.
					break;
				}
				catch (Exception e)
				{
					logger.E(e);
				}
			}
		}

		private void TcpError(Exception e)
		{
			logger.W(TcpUtils.GetTcpErrMsg(h.IPClient, e));
			mgr._OnDiscontd();
			h.CloseSocket();
		}

		/// <summary> Interal use </summary>
		private void TryToConnect()
		{
			// The queue is cleared first, so reads and writes queued while disconnected are
			// dropped rather than sent on the new connection.
			qqW.Clear();
			LockUtils.Wait(500);

			h.IpAddress = Config.IpAddress;
			h.Port = Config.Port;
			h.TryToConnect(10000);
			h.ChangeRecvTimeout(10000);

			mgr._OnContd();
		}

		private void WriteOneBlock(Block block)
		{
			if (block.IsBit)
			{
				WriteOneBit(block as LsBitBlock);
			}
			else
			{
				WriteOneWord(block as LsWordBlock);
			}
			ReadWriteAck(block);
			mgr._OnWrited(block);
		}

		/// <summary> response recv </summary>
		private void ReadWriteAck(Block req)
		{
			// Skips the 16 fixed header bytes, reads the length and skips 2 more bytes. It then
			// skips len-4 bytes so that the last 4 are the error state and error code. With len
			// 10, it skips 6 bytes.
			h.ReadBytes(16);
			int len = h.ReadLeUshort();
			h.ReadBytes(2);
			h.ReadBytes(len - 4);
			int errState = h.ReadLeUshort();
			int err = h.ReadLeUshort();
			if (errState != 0)
			{
				logger.E("FEnet Write Error {0} '{1}'", req, LsErrorCode.GetErrorText(err));
			}
		}

		public void WriteOneWord(LsWordBlock block)
		{
			MemoryBuffer buff = new MemoryBuffer(128);
			buff.Append(FeNetHeader());
			// The length field holds 22 fixed bytes plus 2 per word, so writing 3 words gives 28.
			buff.AppendLeUshort(22 + block.Point * 2);
			buff.Append((byte)0);
			byte[] asHeader = buff.ToBytes;
			// The checksum covers the 19 header bytes built so far.
			buff.Append(HeaderChecksum(asHeader));

			buff.Append(Command.WRITE.Codes);
			buff.Append(new byte[2] { 0x14, 0 });
			buff.Append(new byte[2]);
			buff.Append(new byte[2] { 1, 0 });
			buff.Append(new byte[2] { 0X0a, 0 });
			buff.Append((byte)'%');
			buff.Append(new byte[] { block.Device.Code });
			buff.Append((byte)'B');
			// Word addresses become byte offsets written as 7 decimal digits, so word 12 is sent
			// as "0000024".
			int offset = block.Address * 2;
			buff.AppendAscii(offset.ToString("d7")); //org
			byte[] raw = block.Encode;
			buff.AppendLeUshort(raw.Length);
			buff.Append(raw);

			h.WriteFlush(buff.ToBytes);
		}

		public void WriteOneBit(LsBitBlock block)
		{
			MemoryBuffer buff = new MemoryBuffer(64);
			buff.Append(FeNetHeader());
			buff.AppendLeUshort(23);
			buff.Append((byte)0);
			byte[] asHeader = buff.ToBytes;
			buff.Append(HeaderChecksum(asHeader));

			buff.Append(Command.WRITE.Codes);
			buff.Append(new byte[2]);
			buff.Append(new byte[2]);
			buff.Append(new byte[2] { 1, 0 });
			buff.Append(new byte[2] { 0X0a, 0 });
			buff.Append((byte)'%');
			buff.Append(new byte[] { block.Device.Code });
			buff.Append((byte)'X');

			switch (Config.CommType.CTValue)
			{
				case (int)LsCommType.CNET_GLOFA:
				case (int)LsCommType.CNET_XEC:
					{
						// Address 12, bit 10 becomes "000012A": six decimal digits, then the bit
						// index in hex.
						string a = string.Format("{0:d6}{1:X}", block.Address, block.BitIndex);
						buff.AppendAscii(a); //org 
					}
					break;

				case (int)LsCommType.CNET_XGT:
					{
						// Address 12, bit 10 becomes 12*16+10 = 202, sent as "0000202".
						string a = (block.Address * 0x10 + block.BitIndex).ToString("d7");
						buff.AppendAscii(a); //org 
					}
					break;
				default:
					Assert.Fail("Unknown LSIS Mode");
					break;
			}

			buff.Append(block.Encode);

			h.WriteFlush(buff.ToBytes);
		}

		private void ReadGroup(LsGroup grp)
		{
			long tck = SwUtils.T;
			ReadBitOrWordGroup(grp);
			// The whole group read is timed from SwUtils.T and handed to CatchSlowIO with a limit
			// of 1000.
			CatchSlowIO(tck, grp, 1000);
		}

		/// <summary> 
		/// Add every frame content value <br />
		/// <para> Take the remainder byte of 256 (8 bits) </para>
		/// </summary>
		private byte HeaderChecksum(byte[] bs)
		{
			int sum = 0;

			for (int i = 0; i < bs.Length; i++)
			{
				sum += bs[i] & 0xff;
			}
			// Keeps the first byte of the sum, which is its low 8 bits on little-endian machines;
			// a sum of 0x1F3 yields 0xF3.
			return BitConverter.GetBytes(sum)[0];
		}

		private void ReadBitOrWordGroup(LsGroup grp)
		{
			// read req responed batch
			MemoryBuffer readRes = new MemoryBuffer(1024 * 8);
			foreach (Peken p in grp.PekenList)
			{
				FillSpace1Word(readRes, grp, p);

				MemoryBuffer buff = new MemoryBuffer(64);
				buff.Append(FeNetHeader());
				buff.AppendLeUshort(22);
				buff.Append((byte)0);
				byte[] asHeader = buff.ToBytes;
				buff.Append(HeaderChecksum(asHeader));

				buff.Append(Command.READ.Codes);
				buff.Append(new byte[2] { 0x14, 0 });
				buff.Append(new byte[2]);
				buff.Append(new byte[2] { 1, 0 });
				buff.Append(new byte[2] { 0X0a, 0 });
				buff.Append((byte)'%');
				buff.Append(new byte[] { grp.Device.Code });
				buff.Append((byte)'B');

				int offset = p.Address * 2;
				buff.AppendAscii(offset.ToString("d7"));

				// Point*2 bytes are requested because the address is a byte offset.
				buff.AppendLeUshort(p.Point * 2); //yes, x2

				h.WriteFlush(buff.ToBytes);
				// The first response byte is stored as the active client count, and the next 25
				// bytes are skipped to reach the error field.
				mgr.VPFActiveClientCount = h.Read1Byte();
				h.ReadBytes(25);
				int err = h.ReadLeUshort();
				if (err != 0)
				{
					err = h.ReadLeUshort();
					logger.E("Fenet Batch Bit Read Error '{0}'", LsErrorCode.GetErrorText(err));
					// On an error, the method returns before decoding, so no block in the group is
					// updated on this pass.
					return;
				}
				h.ReadBytes(4);
				byte[] batch = h.ReadBytes(p.Point * 2);
				readRes.Append(batch);
			}

			if (grp.IsBit)
			{
				_BitReadComp(grp, readRes.ToBytes);
			}
			else
			{
				_WordReadComp(grp, readRes.ToBytes);
			}
		}

		///<summary> read_request responded batch word, divide and decode </summary>
		private void _WordReadComp(LsGroup grp, byte[] batches)
		{
			foreach (WordBlock b in grp.BlockList)
			{
				// The byte offset is taken relative to the group start, so a block at 105 in a
				// group from 100 starts at byte 10.
				int s = (b.Address - grp.FromAddress) * 2;
				byte[] bytes = new byte[b.Point * 2];
				Array.Copy(batches, s, bytes, 0, bytes.Length);
				b.SetRawBytes(bytes); //cache it
				b.Decode(bytes);
			}
		}

		///<summary> read_request responded batch bit to word, divide and decode </summary>
		private void _BitReadComp(LsGroup grp, byte[] org)
		{
			byte[] bs = BitUtils.Enlarge8(org);
			foreach (BitBlock bitblok in grp.BlockList)
			{
				int index = bitblok.Address - grp.FromAddress;
				// Each word address spans 16 entries of the enlarged array, so bit 3 of address
				// 102 in a group from 100 reads entry 35.
				index *= 16;
				if (bitblok.Byte != bs[index + bitblok.BitIndex])
				{
					bitblok.IsChanged = true;
					bitblok.Byte = bs[index + bitblok.BitIndex];
				}
			}
			// On the first scan every bit is marked changed, so each one is reported once even if
			// it matched its starting value.
			if (grp.IsFirstScanInvoke)
			{
				foreach (BitBlock bitblok in grp.BlockList)
				{
					bitblok.IsChanged = true;
				}
				grp.IsFirstScanInvoke = false;
			}
		}
	}
}
