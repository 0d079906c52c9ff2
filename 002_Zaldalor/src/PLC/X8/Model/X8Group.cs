/*
 * A group type that creates X8 word and bit blocks and caps each read at 100 points. It defaults
 * to the data table "N100" with a split gap of 100.
 */
namespace Zaldalor.PLC.X8.Model
{
	using System;

	using Zaldalor.PLC.Model;
	using Zaldalor.Utils;

	[Serializable]
	public class X8Group : Group
	{
		public X8Group () : base ()
		{
			this.DataTable = "N100";
			this.SplitGapPointSize = 100;
		}

		public string DataTable { get; set; }

		internal int DataTableNo
		{
			get
			{
				// Drops the first character and passes the rest to NumUtils.IntV, so "N100" passes
				// "100".
				return NumUtils.IntV (this.DataTable.Substring (1));
			}
		}

		protected override WordBlock NewWordInstance
		{
			get
			{
				return new X8WordBlock ();
			}
		}

		protected override BitBlock NewBitInstance
		{
			get
			{
				return new X8BitBlock ();
			}
		}

		/// <summary>
		/// X8는 word 100개 단위 취급 해야한다.
		/// 100개 이상 읽으면 IO 에러도 발생한다.
		/// </summary>
		internal override int MaxPointSize
		{
			get
			{
				return 100;
			}
		}
	}
}
