namespace Zaldalor.PLC.SLMP
{
	using System;

	using Zaldalor.Utils;

	[Serializable]
	public class SlmpConfig : PFConfig
	{
		public SlmpConfig () : base ()
		{
			this.Id = "X";
			this.Port = 8001;
			this.IpAddress = "127.0.0.1";
			this.RollingCount = 1;
			// PcNo is private and set only here, so every header carries 255.
			this.PcNo = 255; // (fix value OxFF<Note that if 0xff is set, the setting of the station number is invalid
			// Header writes this little-endian, so 0x3FF goes out as 0xFF 0x03.
			this.IoNo = 0x3ff;
			this.AliveTime = 10;
		}

		// ---------------------------------------------------------------------------------------------------------
		// report configure
		// ---------------------------------------------------------------------------------------------------------
		/// <summary>
		/// 접속 별 익명 변수 차단하기
		/// seq +1 
		/// </summary>
		public int RollingCount { get; set; }
		// ---------------------------------------------------------------------------------------------------------
		// SLMP 프로토콜은 크게 3부분으로 구성 되어있다.
		// ---------------------------------------------------------------------------------------------------------

		// ---------------------------------------------------------------------------------------------------------
		// 첫번째는 request data 앞단 부분(routing 관련 부분)
		// ---------------------------------------------------------------------------------------------------------

		/// <summary>
		/// Network number 
		/// </summary>
		public int NetNo { get; set; }

		/// <summary>
		/// 접속 별 살아 있는지 검사
		/// </summary>
		public int AliveTime { get; set; }


		/// <summary>
		/// station number
		/// </summary>
		public int StNo { get; set; }

		/// <summary>
		/// 여러 PLC 서버가 여러개 있을 경우,그 중 하나의 서버PLC에 Unit number(0x_FE).
		/// </summary>
		public int IoNo { get; set; }

		/// <summary>
		/// 여러 PC를 사용 할 경우 PC의 NO 
		/// PC no,0xFF fix
		/// 여러 PC 사용하면 QCPU timeout 발생 
		/// </summary>
		private int PcNo { get; set; }


		// ---------------------------------------------------------------------------------------------------------
		// 두번째 request data (Monitoring timer + command + subcommand+addr+code+points)
		// ---------------------------------------------------------------------------------------------------------

		/// <summary>
		/// no send buffer 
		/// ICommand class에서 처리함
		/// </summary>
		/// <param name="length"></param>
		/// <returns></returns>
		internal MemoryBuffer Header (int length)
		{
			// Field order: REQ, NetNo, PcNo, IoNo (2 bytes, little-endian), StNo, length, timer.
			// The receiver depends on this order.
			MemoryBuffer mb = new MemoryBuffer (16 + length);
			mb.Append (REQ);
			mb.Append (this.NetNo);
			mb.Append (this.PcNo);
			mb.AppendLeUshort (this.IoNo);
			mb.Append (this.StNo);

			//The number of bytes from the monitoring timer to the end of the request data.
			mb.AppendLeUshort (length);
			// AliveTime is sent multiplied by 4, so the default 10 goes out as 40.
			mb.AppendLeUshort (this.AliveTime * 4);
			return mb;
		}

		public override string ToString ()
		{
			return string.Format ("{0} N:{1} ST:{2} IO:{3} {4}", "SLMP", this.NetNo, this.StNo, this.IoNo, base.ToString());
		}

		private static byte[] REQ = new byte[] { 0x50, 0x00 };
	}
}
