/*
 * Turns an MC protocol end code into a readable text for error messages, falling back to the code
 * itself in hex when it is not one of the listed ones.
 */
namespace Zaldalor.PLC.Mitsubishi.Enums
{
	/// <summary>
	/// Text of the end codes an MC protocol reply carries (0 is a normal end).
	/// </summary>
	public static class MizErrorCode
	{
		public static string GetErrorText(int code)
		{
			// Only the low 16 bits are matched, so a code that arrives sign-extended, such as
			// -16303 (0xFFFFC051), still finds case 0xC051.
			switch (code & 0xFFFF)
			{
				case 0x0000: return "Normal end";
				case 0x0055: return "Write during RUN is not enabled";
				case 0xC050: return "ASCII data that cannot be converted to binary, check the ASCII/binary setting";
				// These four end codes fall through to one shared text.
				case 0xC051:
				case 0xC052:
				case 0xC053:
				case 0xC054: return "Number of read/write points out of range";
				case 0xC056: return "Read/write request exceeds the maximum address";
				case 0xC058: return "Request data length does not match the data";
				case 0xC059: return "Command or subcommand is wrong";
				case 0xC05B: return "The device cannot be read or written";
				case 0xC05C: return "Request content is wrong (bit access to a word device, etc.)";
				case 0xC05F: return "The request cannot be executed by the target station";
				case 0xC060: return "Request content is wrong for the device";
				case 0xC061: return "Request data length is wrong";
			}
			// The fallback prints the same masked value in 4 hex digits, so -16303 shows as
			// "C051".
			return string.Format("Unknown end code {0:X4}", code & 0xFFFF);
		}
	}
}
