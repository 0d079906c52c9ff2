/*
 * Word-valued OPC block: Value returns an empty string instead of null, IntValue reads the text
 * through NumUtils.IntV and stores integers as decimal strings, and IsBit is always false.
 */
using System;

namespace Zaldalor.OPC.Model
{
	[Serializable]
	public class OpcWordBlock : OpcBlock
	{
		public int IntValue
        {
			get { return Zaldalor.Utils.NumUtils.IntV(base.Value); }
			set { base.Value = value.ToString(); }
        }
        public override string Value
        {
			get 
			{ 
				if(base.Value != null) return base.Value;
				return string.Empty;
			}
        }

		public override bool IsBit
		{
			get
			{
				return false;
			}
		}

		public override string ToString()
		{
			return string.Format("[W] {0} [{1}] {2}", Name.PadRight(20), Value, AliasName);
		}
	}
}
