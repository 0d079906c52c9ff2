/*
 * Mitsubishi PLC manager built on PFManager that picks a transport when Connect runs and forwards
 * reads and writes to it. Connect builds mcnet from MizConfig and starts its _ThPekenReq loop on a
 * thread kept in _TIO. Disconnect kills that thread before the base teardown. Until Connect runs,
 * mcnet is null: IsConnected reports false and the forwarding methods cannot be used.
 */
using System.Collections;
using Zaldalor.Concurrent;
using Zaldalor.Utils;
using Zaldalor.PLC.Mitsubishi.IO;
using Zaldalor.PLC.Mitsubishi.Enums;
using Zaldalor.Logging;
using Zaldalor.PLC.Model;
using Zaldalor.Collections;

namespace Zaldalor.PLC.Mitsubishi
{
	public class MizManager : PFManager
	{
		private McTcpNet mcnet;

		public MizManager()
			: base()
		{
			Config = new MizConfig();

		}

		public override bool IsConnected
		{
			get
			{
				if (mcnet == null) return false;
				return mcnet.IsConnected;
			}
		}

		public MizConfig Config
		{
			get;
			set;
		}

		protected override void Enqueue(object o)
		{
			mcnet.Enqueue(o);
		}

		public void Timeset(MizDevice device, int addr)
		{
			WriteArray(device, addr, FpcUtils.CurrTime.ToBytes);
		}

		public override void Connect()
		{
			base.Connect();

			// The serial and then the Mnet board settings override the ASCII or binary choice,
			// and the object built just before is discarded.
			mcnet = Config.IsAsciiComn ? new McAsciiNet() : new McTcpNet();
			mcnet.Mgr = this;
			if (Config.IsSerialComn)
			{
				mcnet = McCommNet.NewInstance(this);
				mcnet.Mgr = this;
			}
			if (Config.IsMnetBoard)
			{
				mcnet = new MnetBoard();
				mcnet.Mgr = this;
			}

			_TIO = ThreadUtils.Invoke(new TAction(mcnet._ThPekenReq));
		}

		public override void Disconnect()
		{
			ThreadUtils.Kill(_TIO);

			base.Disconnect();
		}

		public byte[] ReadArray(MizDevice device, int address, int size)
		{
			return mcnet.ReadArray(device, address, size);
		}

		public int WriteArray(MizDevice device, int address, int size, byte[] bs)
		{
			// Throws AssertException when the manager is not alive; an empty array is refused with
			// a warning and a return of -1, and no request is sent.
			Assert.IsTrue(Alive, "{0} Not Inited", PFConfig);
			if (bs.Length < 1)
			{
				logger.W("MizManager WriteArray byte size 0: {0},{1},{2}", device, address, bs.Length);
				return -1;
			}

			if (size == bs.Length)
			{
				return mcnet.WriteArray(device, address, bs);
			}

			// When size differs from the array length, only the first size bytes of bs are
			// appended and written, e.g. size 4 with a 6-byte array writes bytes 0 to 3.
			MemoryBuffer mbuff = new MemoryBuffer(size);
			mbuff.Append(bs, 0, size);
			return mcnet.WriteArray(device, address, mbuff.ToBytes);
		}

		public int WriteArray(MizDevice device, int address, byte[] bs)
		{
			return WriteArray(device, address, bs.Length, bs);
		}

		public override void WriteWord(int dcode, int addr, MemoryBuffer mb)
		{
			MizDevice dev = MizDevice.W;
			// Only the low byte of dcode is compared with the D, R and ZR codes; any other code
			// throws through Assert.Fail.
			byte dcd = (byte)dcode;
			if (dcd == MizDevice.D.Code)
			{
				dev = MizDevice.D;
			}
			else if (dcd == MizDevice.R.Code)
			{
				dev = MizDevice.R;
			}
			else if (dcd == MizDevice.ZR.Code)
			{
				dev = MizDevice.ZR;
			}
			else
			{
				Assert.Fail("Unk device code:{0}", dcode);
			}

			WriteArray(dev, addr, mb.ToBytes);
		}

		public void WriteWordBit(string name, int idx, bool v)
		{
			// Read-modify-write: the current word is read, the bit at idx is set or cleared, and
			// the whole word is written back, so the other bits keep the values just read.
			int prev = ReadWord(name).IntValue;
			BitArray ba = BitUtils.ChgBitArray(prev);
			ba[idx] = v;
			int chged = BitUtils.ChgInt32(ba);
			WriteWord(name, chged);
		}

		public void WriteBit(BitBlock b)
		{
			mcnet.WriteOneBit(b);
		}

		public void WriteWord(WordBlock w)
		{
			mcnet.WriteOneWord(w);
		}

		#region Exp
		public short[] ReadLedState()
		{
			return mcnet.ReadLedState();
		}
		#endregion
		internal override PFConfig PFConfig
		{
			get { return Config; }
		}

		public override string ToString()
		{
			return string.Format("Mitsubishi {0}", Config);
		}
	}
}
