/*
 * Holds the connection settings for an HSMS link. The constructor sets the defaults: a local
 * address, port 5000 and the timer values.
 */
namespace Zaldalor.HSMS
{
	using System;

	[Serializable]
	public class HsmsConfig : Foco
	{
		public HsmsConfig()
		{
			this.ID = "HSMS";
			this.IpAddress = "127.0.0.1";
			this.Port = 5000;
			this.T3 = 45;
			this.T5 = 10;
			this.T6 = 30;
			this.HideLogLink = false;
			this.TLink = 180;
		}
		public string ID { get; set; }
		public string IpAddress { get; set; }
		public int Port { get; set; }
		public int DeviceID { get; set; }

		public int T3 { get; set; }
		public int T5 { get; set; }
		public int T6 { get; set; }
		public bool HideLogLink { get; set; }
		public int TLink { get; set; }

		[Obsolete ("deprecated" )]
		public int AutoRepDelay { get; set; }

		internal int TcpRecdTimeout
		{
			get
			{
				if (this.TLink <= 0)
				{
					return -1;
				}
				// The timeout is TLink plus T6, times 1000. With the defaults of 180 and 30 this
				// gives 210000. A TLink of zero or less returns -1 instead.
				return (this.TLink + this.T6) * 1000;
			}
		}
	}
}
