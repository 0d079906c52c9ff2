/*
 * Formats an X8 bit as data table, address and two-digit bit index, printing UNK when there is no
 * group and adding /R or /H flags.
 */
using Zaldalor.PLC.Model;
using System;

namespace Zaldalor.PLC.X8.Model {
	[Serializable]
	public class X8BitBlock : BitBlock {
		public override string ToString() {
			return string.Format("[B][{0}.{1:d2}.{2:d2}] {3,-20} [{4}]{5}{6}",
				Group == null ? "UNK" : ((X8Group)Group).DataTable, Address, BitIndex,
				Name, IsBitOn ? "ON" : "OFF",
				IsAutoOff && !IsBitOn ? " /R":string.Empty,
				IsAutoHandshake? " /H":string.Empty);
		}
	}
}
