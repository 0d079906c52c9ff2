using System.Text;

namespace Zaldalor.OPC
{
	/// <summary>
	/// An OPC group of items. Only the quality text is here.
	/// </summary>
	public static class OpcGroup
	{
		/// <summary>
		/// The quality word's bits 7-6 name it (BAD, UNCERTAIN, GOOD), bits 5-2 are the substatus
		/// and bits 1-0 the limit (LOW, HIGH, CONST). 0xC0 gives "GOOD", 0x56 "UNCERTAIN sub=5 HIGH".
		/// </summary>
		public static string QualityToString(short quality)
		{
			string[] names = { "BAD", "UNCERTAIN", "?", "GOOD" };
			string[] limits = { string.Empty, " LOW", " HIGH", " CONST" };
			StringBuilder sb = new StringBuilder(names[(quality >> 6) & 3]);
			int sub = (quality >> 2) & 0xF;
			if (sub != 0)
				sb.Append(" sub=").Append(sub);
			return sb.Append(limits[quality & 3]).ToString();
		}
	}
}
