/*
 * Holds S7 connection settings, defaulting to port 102, PLC reference 0, local reference 1 and
 * TSAP 256 on both sides.
 */
namespace Zaldalor.PLC.S7
{
	using Zaldalor.Concurrent;
	using Zaldalor.PLC.Support;
	using Zaldalor.TCP;

	using System;
	[Serializable]
	public class S7Config : PFConfig
	{
		public S7Config()
		{
			Port = 102;
			RefPLC = 0;
			RefMe = 1;
			TsapMe = TsapPLC = 256;
		}

		public int RefPLC { get; set; }
		public int RefMe { get; set; }

		public int TsapMe { get; set; }
		public int TsapPLC { get; set; }
	}
}
