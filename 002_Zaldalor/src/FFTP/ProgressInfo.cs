/*
 * Holds transfer byte counts and derives a whole-number percentage of AccumSize over TotalSize
 * through NumUtils.Percent and Convert.ToInt32.
 */
using System;
using Zaldalor.Utils;

namespace Zaldalor.FFTP {
	[Serializable]
	public class ProgressInfo {
		public int TotalSize{ get; set; }
		public int AccumSize{ get; set; }
		public int ProgressPercentage {
			get{
				var percent = NumUtils.Percent(AccumSize, TotalSize);
				return Convert.ToInt32(percent);
			}
		}
		public override string ToString() {
			return string.Format("{0}/{1}", AccumSize, TotalSize);
		}
	}
}
