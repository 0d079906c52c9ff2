namespace Zaldalor.PLC.Mitsubishi.Enums
{
	/// <summary>
	/// The subcommand of a batch read or write: word units (0000) or bit units (0001), as 2
	/// little-endian bytes in binary framing and 4 characters in ASCII framing.
	/// </summary>
	internal class MizSubCommand
	{
		internal static MizSubCommand WORD = new MizSubCommand(new byte[] { 0x00, 0x00 }, "0000");
		internal static MizSubCommand BIT = new MizSubCommand(new byte[] { 0x01, 0x00 }, "0001");

		private MizSubCommand(byte[] codes, string ascii)
		{
			Codes = codes;
			AsciiCodes = System.Text.Encoding.ASCII.GetBytes(ascii);
		}

		internal byte[] Codes { get; private set; }
		internal byte[] AsciiCodes { get; private set; }
	}
}
