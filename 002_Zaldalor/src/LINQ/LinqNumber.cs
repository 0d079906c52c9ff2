using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zaldalor.LINQ
{
    /// <summary>
    /// Short forms for numbers read from text and for range checks.
    /// </summary>
    public static class LinqNumber
    {
        /// <summary>True when lo &lt;= v &lt;= hi.</summary>
        public static bool btw(int v, int lo, int hi)
        {
            return lo <= v && v <= hi;
        }

        /// <summary>The decimal value of s, or dflt when s is not a number.</summary>
        public static int intOf(this string s, int dflt)
        {
            int v;
            return int.TryParse(s.Trim(), out v) ? v : dflt;
        }

        /// <summary>The value of s read as hexadecimal when hex, else as decimal; 0 when not a number.</summary>
        public static int intOf(this string s, bool hex)
        {
            int v;
            return int.TryParse(s.Trim(), hex ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>True when the sequence is null or holds nothing.</summary>
        public static bool empty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
