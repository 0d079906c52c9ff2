/*
 * Serves two in-memory byte maps, D and L, of 128 KiB each to TCP clients, keeping them in the
 * files D.map and L.map in the working folder. Init loads the files, writing the current map over
 * any file that is missing or of the wrong length. It then starts a thread that rewrites both
 * files every minute and a listener on PortNo. Each accepted connection is handed to a _ThReadNode
 * loop that parses fixed-layout requests, where a 'T' type byte asks for a read and anything else
 * for a write. The maps, their lock and the logger are static, so every VPFServer instance shares
 * the same data.
 */
using System;
using System.Collections;
using System.Threading;
using Zaldalor.Concurrent;
using Zaldalor.Logging;
using Zaldalor.TCP;
using Zaldalor.Utils;

namespace Zaldalor.PLC.VPF
{
	public class VPFServer
	{
		private const int MAP_SIZE = 128*1024;
		// file path
		private const string PATH_MAP_L = "L.map";
		private const string PATH_MAP_D = "D.map";
		//-----------------------------
		private static object lock1 = new Object();
		private static byte[] L = new byte[MAP_SIZE];
		private static byte[] D = new byte[MAP_SIZE];
		private static Logger logger = Logger.GetLogger();
		//
		private int contdClientCnt = 0;
		//----------------------------------
		private void InitMM()
		{
			ReadHDD();
			ThreadUtils.Invoke(_ThDump);
		}

		private void _ThDump()
		{
			while(true)
			{
				try
				{
					lock(lock1)
					{
						WriteHDD();
					}
				}
				catch(Exception e) {logger.E("VPF {0}", e);}
				finally
				{
					// Waiting in finally keeps the one-minute period even when a write throws.
					LockUtils.Wait(60000);
				}
			}
		}

		private void WriteHDD()
		{
			System.IO.File.WriteAllBytes(PATH_MAP_L, L);
			System.IO.File.WriteAllBytes(PATH_MAP_D, D);
		}

		private static bool NeedCreateFile(string path)
		{
			System.IO.FileInfo fi = new System.IO.FileInfo(path);
			if(!fi.Exists) return true;
			// A file of any other length is replaced by the current map before being read back.
			return fi.Length != MAP_SIZE;
		}

		private void ReadHDD()
		{
			try
			{
				if(NeedCreateFile(PATH_MAP_L)) System.IO.File.WriteAllBytes(PATH_MAP_L, L);
				L = System.IO.File.ReadAllBytes(PATH_MAP_L);
				if(NeedCreateFile(PATH_MAP_D)) System.IO.File.WriteAllBytes(PATH_MAP_D, D);
				D = System.IO.File.ReadAllBytes(PATH_MAP_D);
			}
			catch(Exception e) {logger.E("VPF {0}", e);}
		}

		private string DeviceName(int device)
		{
			return device.Equals(68)?"D":"L"; // D:68, L:76
		}

		private byte[] WhatDevice(int device)
		{
			// Only 68 selects D; any other device code, not just 76, maps to L.
			return device.Equals(68)? D:L; // D:68, L:76
		}

		private static void CheckRange(byte[] all, int offset, int length)
		{
			// Comparing offset with all.Length - length avoids overflowing offset + length; for
			// example, offset 131071 with length 2 fails because 131071 > 131070.
			if(offset < 0 || length < 0 || offset > all.Length - length)
			{
				throw new ArgumentOutOfRangeException("offset", string.Format("VPF range {0}+{1} exceeds map size {2}", offset, length, all.Length));
			}
		}

		private void WriteBit(int device, int address, bool bitOn)
		{
			if(address < 0)
			{
				throw new ArgumentOutOfRangeException("address");
			}
			// Holding the lock makes the two-byte read-modify-write atomic against the dump thread
			// and other writers.
			lock(lock1)
			{
				// The address counts bits, 16 per word: address 35 gives word 2, bit 3, and byte
				// offset 4 after doubling.
				int wordIndex = address/16;
				int bitIndex = address-wordIndex*16;
				string.Format("[{0}:{1}.{2:X}]", DeviceName(device), wordIndex, bitIndex);
				wordIndex *= 2; // byte unit

				byte[] bs = WhatDevice(device);
				CheckRange(bs, wordIndex, 2);
				byte[] source = new byte[2];
				Array.Copy(bs, wordIndex, source, 0, 2);
				// BitArray numbers bits from the lowest bit of the first byte, so bits 0 to 7 are
				// in the first byte and 8 to F in the second.
				BitArray ba = new BitArray(source);
				ba[bitIndex] = bitOn; // 01234567.89ABCDEF
				byte[] worded = BitUtils.ChgBytes(ba);
				Array.Copy(worded, 0, bs, wordIndex, 2);
			}
		}

		/// <summary>
		/// addr is used directly as a byte offset here, unlike WriteBit's bit address.
		/// </summary>
		private void WriteWord(int device, int addr, byte[] bs)
		{
			lock(lock1)
			{
				byte[] all = WhatDevice(device);
				CheckRange(all, addr, bs.Length);
				for(int i=0; i<bs.Length; i++)
				{
					all[addr+i] = bs[i];
				}
			}
		}

		private byte[] ReadGroup(int device, int addr, int size)
		{
			lock(lock1)
			{
				byte[] all = WhatDevice(device);
				CheckRange(all, addr, size);
				byte[] tg = new byte[size];
				// A copy is returned so the reply is built from a snapshot taken under the lock.
				Array.Copy(all, addr, tg, 0, tg.Length);
				return tg;
			}
		}

		public VPFServer()
		{
			PortNo = 2004;
		}

		public void Init()
		{
			InitMM();
			ThreadUtils.Invoke(_ThListen);
		}

		public int PortNo
		{
			get;
			set;
		}

		private void _ThListen()
		{
			while(true)
			{
				try
				{
					// A fresh connector is made on each pass; after a connection is handed off,
					// listening restarts after the one-second wait.
					TcpConnector h = new TcpConnector{ Port = PortNo };
					h.TryToListen();
					if(h.Connected)
					{
						_OnContd(h);
					}
				}
				catch(Exception e) {logger.E("VPF {0}", e);}
				finally {LockUtils.Wait(1000);}
			}
		}

		private void _OnContd(TcpConnector h)
		{
			h.ChangeRecvTimeout(60000);
			ThreadUtils.Invoke(_ThReadNode, h);
			Interlocked.Increment(ref contdClientCnt);
		}

		private void _ThReadNode(TcpConnector h)
		{
			while(true)
			{
				try
				{
					h.ReadBytes(20); // recognize by only req length
					byte typer = h.ReadByte();
					bool isRead = typer.Equals((byte)'T');
					if(isRead)
					{
						ReadReq(h);
					}
					else
					{
						WriteReq(h);
					}
				}
				catch(ThreadInterruptedException) { }
				catch(System.IO.IOException e)
				{
					// IO and disposal errors end this reader and lower the client count; other
					// errors are logged and the next request is read.
					TcpErrorCatched(e);
					break;
				}
				catch(ObjectDisposedException e)
				{
					TcpErrorCatched(e);
					break;
				}
				catch(Exception e)
				{
					logger.E("VPF {0}", e);
				}
			}
		}

		private void TcpErrorCatched(Exception e)
		{
			logger.E("VPF {0}", TcpUtils.GetTcpErrMsg(e));
			Interlocked.Decrement(ref contdClientCnt);
		}

		private void WriteReq(TcpConnector h)
		{
			// After the 21 bytes read in _ThReadNode come 10 skipped bytes, a device byte, 'X' for
			// a bit write, 7 ASCII characters parsed as the address, a little-endian size, then
			// that many data bytes.
			h.ReadBytes(10);
			int device = h.ReadByte() & 0xff;
			bool isBitType = h.ReadByte().Equals((byte)'X');
			int addr = NumUtils.IntV(h.ReadAscii(7));
			int size = h.ReadLeUshort();
			byte[] data = h.ReadBytes(size);
			if(isBitType)
			{
				// Bit writes use only the first data byte, and only a value of exactly 1 turns the
				// bit on.
				WriteBit(device, addr, data[0] == 1);
			}
			else
			{
				WriteWord(device, addr, data);
			}
			// The reply is 30 zero bytes with a newline at index 16.
			byte[] res = new byte[16+1+4+8+1];
			res[16] = (byte)'\n';
			h.WriteFlush(res);
		}

		private void ReadReq(TcpConnector h)
		{
			h.ReadBytes(10);
			int device = h.ReadByte() & 0xff;
			h.ReadBytes(1);
			int addr = NumUtils.IntV(h.ReadAscii(7));
			int size = h.ReadLeUshort();
			byte[] bs = ReadGroup(device, addr, size);
			byte[] resBs = new byte[32];
			// The client count goes in the first byte of a 32-byte reply head, cut to its low 8
			// bits, and the data follows.
			resBs[0] = (byte)contdClientCnt;
			h.WriteFlush(resBs);
			h.WriteFlush(bs);
		}
	}
}
