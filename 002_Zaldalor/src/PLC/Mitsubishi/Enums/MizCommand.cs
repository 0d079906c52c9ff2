/*
 * A fixed command table where each entry pairs a binary code with a four-byte ASCII code, for
 * read, write and CPU-model requests. The private constructor keeps the entries to these three.
 */
namespace Zaldalor.PLC.Mitsubishi.Enums
{
	internal class MizCommand
	{
		internal static MizCommand READ = new MizCommand(new byte[] {0x01, 0x04}, new byte[] {0x30, 0x34, 0x30, 0x31});
		internal static MizCommand WRITE   = new MizCommand(new byte[]{0x01, 0x14}, new byte[]{0x31, 0x34, 0x30, 0x31});
		internal static MizCommand CPUMODEL  = new MizCommand(new byte[]{0x01, 0x01}, new byte[]{0x30, 0x31, 0x30, 0x31});

		private byte[] codes;
		/// <summary>
		/// The initial array is replaced by the constructor argument.
		/// </summary>
		private byte[] asciiCodes = new byte[4];

		private MizCommand(byte[] codes, byte[] asciiCodes)
		{
			this.codes = codes;
			this.asciiCodes = asciiCodes;
		}

		internal byte[] Codes { get { return codes; } }
		internal byte[] AsciiCodes { get { return asciiCodes; } }
	}
}
