/*
 * A closed set of memory areas: the private constructor leaves only the static instances, each
 * wrapping a MemCode whose number is the byte sent as Code. IsBit is true for MR, LR, RX, RY and
 * B; HexAddrType is true for B and W; ToString gives the MemCode name.
 */
using System;

namespace Zaldalor.PLC.KNC
{
	[Serializable]
	public class KncDevice : Model.Device
	{
		private KncDevice(MemCode e)
		{
			MCode = e;
		}

		public static KncDevice B = new KncDevice(MemCode.B);
		public static KncDevice DM = new KncDevice(MemCode.DM);
		/// <summary>
		/// EM is built from MemCode.DM, so its Code and flags equal DM's.
		/// </summary>
		public static KncDevice EM = new KncDevice(MemCode.DM);
		public static KncDevice FM = new KncDevice(MemCode.FM);
		public static KncDevice LR = new KncDevice(MemCode.LR);
		public static KncDevice MR = new KncDevice(MemCode.MR);
		public static KncDevice RX = new KncDevice(MemCode.RX);
		public static KncDevice RY = new KncDevice(MemCode.RY);
		public static KncDevice W = new KncDevice(MemCode.W);
		public static KncDevice ZF = new KncDevice(MemCode.ZF);

		private MemCode MCode
		{
			get;
			set;
		}

		public override Boolean IsBit
		{
			get
			{
				switch (MCode)
				{
				case MemCode.MR:
				case MemCode.LR:
				case MemCode.RX:
				case MemCode.RY:
				case MemCode.B:
					return true;
				default:
					return false;
				}
			}
		}

		public override Boolean HexAddrType
		{
			get
			{
				switch (MCode)
				{
				case MemCode.B:
				case MemCode.W:
					return true;
				default:
					return false;
				}

			}
		}


		private enum MemCode
		{
			RX = 0x9C,
			RY = 0x9D,
			B = 0xA0,
			W = 0xB4,

			MR = 0x90,
			LR = 0x92,
			DM = 0xA8,
			EM = 0xA8,
			FM = 0xAF,
			ZF = 0xB0
		}


		public override byte Code
		{
			get
			{
				return (byte)MCode;
			}
		}

		public override String ToString()
		{
			return MCode.ToString();
		}
	}
}
