using System;
using Zaldalor.PLC.Mitsubishi.Model;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Mitsubishi
{
	/// <summary>
	/// MC protocol (3E frame) settings. The mode switches pick the transport at Connect: ASCII
	/// framing over TCP, the serial port (Port is then the COM number), or the MELSECNET board
	/// (Channel). Network and station numbers go in every binary frame header.
	/// </summary>
	[Serializable]
	public class MizConfig : PFConfig
	{
		public MizConfig()
		{
			Id = "MITSUBISHI";
			Channel = 51;
			StationNo = 0xFF;
			RollingCount = 1;
		}

		public bool IsAsciiComn { get; set; }
		public bool IsSerialComn { get; set; }
		public bool IsMnetBoard { get; set; }
		/// <summary>Board channel given to mdOpen, 51 for the first MELSECNET/H board.</summary>
		public int Channel { get; set; }
		public int NetworkNumber { get; set; }
		/// <summary>The PC (station) number; 0xFF is the station the link is plugged into.</summary>
		public int StationNo { get; set; }
		/// <summary>Ports from Port on that a connect try picks from at random; at least 1.</summary>
		public int RollingCount { get; set; }

		/// <summary>
		/// The 7 bytes ahead of the request length: subheader 50 00, network number, PC number,
		/// destination module I/O 03FF (little-endian) and destination module station 00.
		/// </summary>
		public byte[] Header
		{
			get { return Header3E(NetworkNumber, StationNo); }
		}

		/// <summary>The header with the network and station of a MizGroup; other groups get Header.</summary>
		public byte[] HeaderCh(Group g)
		{
			MizGroup mg = g as MizGroup;
			return mg == null ? Header : Header3E(mg.NetNo, mg.StNo);
		}

		private static byte[] Header3E(int net, int st)
		{
			return new byte[] { 0x50, 0x00, (byte)net, (byte)st, 0xFF, 0x03, 0x00 };
		}

		public override string ToString()
		{
			string mode = IsMnetBoard ? "MNET CH" + Channel : IsSerialComn ? "COM" + Port : IsAsciiComn ? "ASCII" : "BINARY";
			return string.Format("{0} {1} NET[{2}] ST[{3}]", base.ToString(), mode, NetworkNumber, StationNo);
		}
	}
}
