/*
 * Defines the X8 device kinds as shared static instances, each holding a one-byte code; ToString
 * maps each code back to its letter.
 */
using System;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.X8 {
	[Serializable]
	public class X8Device : Device {
		public static X8Device X = new X8Device(140);
		public static X8Device Y = new X8Device(139);
		public static X8Device B = new X8Device(133);
		public static X8Device N = new X8Device(137);
		public static X8Device F = new X8Device(138);
		public static X8Device L = new X8Device(145);
		public static X8Device A = new X8Device(142);
		public static X8Device ST = new X8Device(141);
		
		X8Device(byte code) {
			this.code = code;
			// Only 0x8B and 0x8C, the codes given to Y and X, are marked as bit devices.
			switch (code) {
				case 0x8B :
				case 0x8C :
					IsBit = true;
					break;
			}
		}
		
		public override string ToString() {
			switch (Code) {
				case 0x8C :
					return "X";
				case 0x8B :
					return "Y";
				case 0x85 :
					return "B";
				case 0x89 :
					return "N";
				case 0x8A :
					return "F";
				case 0x91 :
					return "L";
				case 0x8E :
					return "A";
				case 0x8D :
					return "ST";
				// Any code not listed prints Unk.
				default :
					return "Unk";					
			}
		}
	}
}
