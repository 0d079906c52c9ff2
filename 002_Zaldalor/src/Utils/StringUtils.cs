/*
 * String slicing helpers built on IndexOf. The plain versions assert that the markers exist, and
 * the Quiet versions turn any failure into an empty string.
 */
using System;

using Zaldalor.Utils;

namespace Zaldalor.Utils
{
	public static class StringUtils
	{
		public static string Int2Bit( int v )
		{
			// Negative values come out as 32-digit two's complement; otherwise there are no
			// leading zeros, so 5 gives "101".
			return Convert.ToString( v, 2 );
		}

		public static string Byte2Bit( byte v )
		{
			return Convert.ToString( v, 2 );
		}

		/// <summary>
		/// assert match exist, (return exclusive).   eg. "12345","23","4" => "1"
		/// </summary>
		/// <param name="original"></param>
		/// <param name="start"></param>
		/// <param name="end"></param>
		/// <returns></returns>
		public static string Substring( string original, string start, string end )
		{
			int s = original.IndexOf( start );
			Assert.IsTrue( s > -1, "Can't Find Substring Start '{0}'", start );
			// The end marker is searched only after the start marker. For example, "a[b]c" with
			// "[" and "]" gives s=1 and e=3, and the result is "b".
			int e = original.IndexOf( end, s + start.Length );
			Assert.IsTrue( e > -1, "Can't Find Substring End '{0}'", end );
			return original.Substring( s + start.Length, e - s - start.Length );
		}

		public static bool HasTwoParams( string org, string start, string end )
		{
			int s = org.IndexOf( start );
			int e = s > -1 ? org.IndexOf( end, s + start.Length ) : -1;
			return s > -1 && e > -1;
		}

		public static string QuietSubstring( string original, string start, string end )
		{
			// Catches the failed assertion and an exception from a null argument alike.
			try
			{
				return Substring( original, start, end );
			}
			catch ( Exception )
			{
				return string.Empty;
			}
		}


		public static String SubstringAfter(String original, String start)
		{
			var s = original.IndexOf(start);
			Assert.IsTrue(s > -1, "Can't Find SubstringAfter Start '{0}'", start);
			// Returns everything after the first match; "k=v=w" with "=" gives "v=w".
			return original.Substring(s + start.Length);
		}
		public static String QuietSubstringAfter(String original, String start)
		{
			try
			{
				return SubstringAfter(original, start);
			}
			catch (Exception)
			{
				return String.Empty;
			}
		}

		public static String SubstringBefore(String original, String start)
		{
			var s = original.IndexOf(start);
			Assert.IsTrue(s > -1, "Can't Find SubstringBefore Start '{0}'", start );
			// Returns the text before the first match; "=x" with "=" gives an empty string.
			return original.Substring(0, s);
		}

		/// <summary>"12345","6", no find return ""</summary>
		public static String QuietSubstringBefore(String original, String start)
		{
			try
			{
				return SubstringBefore(original, start);
			}
			catch (Exception)
			{
				return String.Empty;
			}
		}
	}
}
