namespace Zaldalor.PLC.Model
{
	using System;
	/// <summary>
	/// A run of Point consecutive addresses starting at Address.
	/// </summary>
	[Serializable]
	internal class Peken
	{
		public int Address { get; set; }
		public int Point { get; set; }
		/// <summary>
		/// Word Block 용
		/// </summary>
		public bool HexAddrType { get; set; }

		/// <summary>
		/// Every member is a value type, so this shallow copy is fully independent of the original.
		/// </summary>
		public Peken Clone()
		{
			return base.MemberwiseClone() as Peken;
		}

		/// <summary>
		/// point가 1이면 address가 8000 이고 ~ 는 8000이다.
		/// point가 2이면 시작이 8000 이고 ~는 8001이다.
		/// </summary>
		private int ToAddress
		{
			get
			{
				// Point 0 gives Address - 1, which is below the start.
				return this.Address + this.Point - 1;
			}
		}

		public override string ToString()
		{
			return string.Format("Peken Addr={0}~{1} Point={2:d3}",
				this.HexAddrType ? "0x" + this.Address.ToString("X4") : this.Address.ToString("d4"),
				this.HexAddrType ? "0x" + this.ToAddress.ToString("X4") : this.ToAddress.ToString("d4"),
				this.Point);
		}
	}
}
