/*
 * Reads and writes a tag over TCP using ASCII hex frames. Each request starts with ENQ, followed
 * by two hex characters each for reader id, channel, address and size; a write also carries the
 * data as hex text. A checksum of every byte so far comes last. The reply is read up to ETX, and
 * its first byte decides success: ACK for a write, STX for a read. Any other first byte means an
 * error code follows. Exceptions end up in ErrText, and the link closes afterwards only when the
 * object asks for it.
 */
namespace Zaldalor.IFF.CEYON
{
	using System;

	using Zaldalor.Utils;	

	public class AscTcpReader : BinTcpReader
	{
		/// <summary>
		/// Adds every byte already in the buffer into one byte that wraps past 255, so this must
		/// run after all other fields are appended. For example, bytes 0x30 and 0xF0 sum to 0x20,
		/// which is appended as "20".
		/// </summary>
		internal void ChksumAsc (MemoryBuffer mb)
		{
			byte chksum = 0;
			foreach (byte b in mb.ToBytes)
			{
				chksum += b;
			}
			mb.AppendAscii (chksum.ToString ("X2"));
		}

		/// <summary>
		/// 05030DC000313130393002
		/// </summary>
		/// <param name="iff"></param>
		public override void Write (IffObject iff)
		{
			long _t = SwUtils.T;
			try
			{
				TcpConnect ();
				if (!h.Connected)
				{
					iff.ErrText = String.Format ("Connect fail {0}/{1}", h.IpAddress, h.Port);
					return;
				}

				MemoryBuffer mb = iff.Req;
				mb.Append (ENQ);

				// 고정값
				mb.AppendAscii (ReaderID.ToString ("X2"));
				mb.AppendAscii (AdjustChNo (ChNo).ToString ("X2"));
				mb.AppendAscii (iff.Addr.ToString ("X2"));

				mb.AppendAscii (iff.Size.ToString ("X2"));
				byte[] v = iff.WriteV.Change ();
				string s = HexaUtils.ToFF (v);
				// The field width passed here is Size*2, which is two hex characters per data
				// byte.
				mb.AppendAscii (iff.Size * 2, s);
				ChksumAsc (mb);

				IffComm.logger.I ("->RF Write {0} {1} {2}", SwUtils.F(_t), h.IPClient, mb.ToHex );
				h.WriteFlush (mb.ToBytes);

				MemoryBuffer rsp = iff.Rsp;
				rsp.Append (h.ReadUntil (ETX));
				IffComm.logger.I ("<-RF Write {0} {1} {2}", SwUtils.F(_t), h.IPClient, rsp.ToHex);
				// Parsing restarts from the first byte, then skips the four bytes after it before
				// any data or error code.
				rsp.ResetSeek ();
				byte ack = rsp.ReadByte ();
				rsp.ReadBytes (4);

				// 06, 02 pkt[0] = 06 means Anck
				if (ACK == ack)
				{
					iff.ErrCode = 0;
				}
				else
				{
					// On any other first byte, the two characters after the skipped four are
					// parsed as a hex error code.
					iff.ErrCode = Int32.Parse (rsp.ReadAscii (2), System.Globalization.NumberStyles.HexNumber);
					iff.ErrText = String.Format ("Nak {0}/{1}", h.IPClient, iff.ErrCode);
				}
			}
			catch (Exception e)
			{
				IffComm.logger.E (e);
				iff.ErrText = e.Message;
			}
			finally
			{
				// This also runs after the early return on a failed connect, so the close rule
				// holds on every path.
				if (iff.IsClose)
				{
					TcpClose ();
				}
			}
		}

		public override void Read(IffObject iff)
		{
			long _t = SwUtils.T;
			try
			{
				TcpConnect ();
				if (!h.Connected)
				{
					iff.ErrText = String.Format ("Connect fail {0}/{1}", h.IpAddress, h.Port);
					return;
				}
				MemoryBuffer mb = iff.Req;
				mb.Append (ENQ);

				// 고정값
				mb.AppendAscii (ReaderID.ToString ("X2"));
				mb.AppendAscii (ChNo.ToString ("X2"));
				mb.AppendAscii (iff.Addr.ToString ("X2"));
				mb.AppendAscii (iff.Size.ToString ("X2"));
				ChksumAsc (mb);
				IffComm.logger.I ("->RF Read  {0} {1} {2}", SwUtils.F(_t), h.IPClient, mb.ToHex);
				h.WriteFlush (mb.ToBytes);
				MemoryBuffer rsp = iff.Rsp;
				rsp.Append(h.ReadUntil (ETX));
				IffComm.logger.I ("<-RF Read  {0} {1} {2}", SwUtils.F(_t), h.IPClient, rsp.ToHex );
				rsp.ResetSeek ();
				byte ack = rsp.ReadByte ();
				rsp.ReadBytes (4);

				// 06, 02 pkt[0] = 06 means Anck
				if (STX == ack)
				{
					// A successful reply carries Size*2 hex characters, which are decoded back
					// into Size bytes.
					string s = rsp.ReadAscii (iff.Size * 2);
					byte[] v = HexaUtils.FromFF (s);
					iff.ReadV = v.Change ();

					iff.ErrCode = 0;
				}
				else
				{
					iff.ErrCode = Int32.Parse (rsp.ReadAscii (2), System.Globalization.NumberStyles.HexNumber);
					iff.ErrText = String.Format ("Nak {0}/{1}", h.IPClient, iff.ErrCode);
				}
			}
			catch (Exception e)
			{
				IffComm.logger.E (e);
				iff.ErrText = e.Message;
			}
			finally
			{
				if (iff.IsClose)
				{
					TcpClose ();
				}
			}
		}

		public override string ToString()
		{
			return String.Format ("Ceyon AsciiMode TcpReader");
		}
	}
}
