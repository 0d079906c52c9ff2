/*
 * Keeps an OPC bit's state in the inherited Value string as bool's text, starting off, so IsBitOn
 * is true only for the exact "True" text.
 */
namespace Zaldalor.OPC.Model
{
	using System;
	using Zaldalor.Utils;


	[Serializable]
	public class OpcBitBlock : OpcBlock
	{
		private static readonly string BIT_ON = true.ToString();
		private static readonly string BIT_OFF = false.ToString();

		public OpcBitBlock()
		{
			Value = BIT_OFF;
		}
		public override bool IsBit
		{
			get { return true; }
		}

		public bool IsBitOn
		{
			get { return Value.Equals(BIT_ON); }
		}

		public override string ToString()
		{
			return string.Format("[B] {0} [{1}] {2}", Name.PadRight(20), (IsBitOn?"ON":"OFF"), AliasName);
		}
	}
}
