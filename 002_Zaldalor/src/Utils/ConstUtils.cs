/*
 * Shared constants: byte sizes in powers of 1024, time spans built up from ONE_SECOND, space and
 * quote strings, the loopback address, and the platform's directory separator.
 */
namespace Zaldalor.Utils
{
	using System.IO;

	public class ConstUtils
	{
		internal const byte BYTE_1 = 1;
		public const int ONE_KILO_BYTES = 1024;
		public const int ONE_MEGA_BYTES = 1024*1024;
		public const int ONE_GIGA_BYTES = 1024*1024*1024;
		/// <summary>
		/// Time values are milliseconds; the largest, ONE_WEEK at 604,800,000, still fits in int.
		/// </summary>
		public const int ONE_SECOND = 1000;
		public const int ONE_MINUTE = 60*ONE_SECOND;
		public const int ONE_HOUR = 60*ONE_MINUTE;
		public const int ONE_DAY = 24*ONE_HOUR;
		public const int ONE_WEEK = 7*ONE_DAY;
		public const char SPACE_CHAR = ' ';
		public const string SPACE = " ";
		public const string QUOTATION = "\"";
		public const string QUOTATION_SINGLE = "'";
		public const string SPACE20 = "                    ";
		public const string SPACE25 = "                         ";
		public const string IP_LOCAL_HOST = "127.0.0.1";
		public static readonly char DIR_CHAR = Path.DirectorySeparatorChar;
		public static readonly string DIR = Path.DirectorySeparatorChar.ToString();
	}
}
