using System;
using Zaldalor.Utils;

namespace Zaldalor.PLC
{
	/// <summary>
	/// Helpers shared by the PLC managers.
	/// </summary>
	public static class FpcUtils
	{
		/// <summary>
		/// The time now as 7 little-endian words, the layout of a PLC clock: year, month, day,
		/// hour, minute, second, day of week (0 = Sunday). A new buffer on every call.
		/// </summary>
		public static MemoryBuffer CurrTime
		{
			get
			{
				DateTime n = DateTime.Now;
				MemoryBuffer mb = new MemoryBuffer(14);
				foreach (int v in new[] { n.Year, n.Month, n.Day, n.Hour, n.Minute, n.Second, (int)n.DayOfWeek })
				{
					mb.AppendLeUshort(v);
				}
				return mb;
			}
		}
	}
}
