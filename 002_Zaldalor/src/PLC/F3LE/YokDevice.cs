/*
 * A fixed set of device kinds, each a shared instance holding a byte code and a bit flag. The
 * constructor is private, so outside code can only use these fourteen instances. IsBit reports the
 * flag, and ToString turns the code back into its letter.
 */
namespace Zaldalor.PLC.F3LE
{
	using System;

	using Zaldalor.PLC.Model;

	[Serializable]
	public class YokDevice : Device
	{
		#region member
		public static YokDevice X = new YokDevice(0x18, true);
		public static YokDevice Y = new YokDevice(0x19, true);
		public static YokDevice I = new YokDevice(0x09, true);
		public static YokDevice E = new YokDevice(0x05, true);

		public static YokDevice M = new YokDevice(0x0d, true);
		public static YokDevice T = new YokDevice(0x14, true);
		public static YokDevice C = new YokDevice(0x03, true);
		public static YokDevice L = new YokDevice(0x0C, true);

		/// <summary>
		/// From here down, each device reports IsBit as false.
		/// </summary>
		public static YokDevice D = new YokDevice(0x04, false);
		public static YokDevice B = new YokDevice(0x02, false);
		public static YokDevice R = new YokDevice(0x12, false);
		public static YokDevice V = new YokDevice(0x16, false);

		public static YokDevice Z = new YokDevice(0x1A, false);
		public static YokDevice W = new YokDevice(0x17, false);
		#endregion

		bool bit;
		private YokDevice(byte code, bool bit)
		{
			this.code = code;
			this.bit = bit;
		}

		public override bool IsBit
		{
			get
			{
				return bit;
			}
		}

		/// <summary>
		/// The letter is found from the code, not stored, so any new instance needs a matching case
		/// here. Codes not listed give "UNK".
		/// </summary>
		public override string ToString()
		{
			switch (this.Code)
			{
				case 0x18: return "X";
				case 0x19: return "Y";
				case 0x09: return "I";
				case 0x05: return "E";
				case 0x0d: return "M";
				case 0x14: return "T";
				case 0x03: return "C";
				case 0x0C: return "L";
				case 0x04: return "D";
				case 0x02: return "B";
				case 0x12: return "R";
				case 0x16: return "V";
				case 0x1A: return "Z";
				case 0x17: return "W";
			}
			return "UNK";
		}
	}

}
