/*
 * Numeric helpers: random picks that avoid repeats per thread, rounding of integer quotients
 * through double, modulo tests, inclusive range checks, percentages, type tests on boxed values,
 * descriptive statistics and lenient parsing that yields 0 on failure. Empty statistics inputs
 * return 0, except Variance, which returns -1 for fewer than two values. Only Random keeps state:
 * a shared generator and the last value picked on each thread.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Zaldalor.Utils
{
    public static class NumUtils
    {
        /// <summary>
        /// Last value returned on the current thread; each thread starts at 0.
        /// </summary>
        [ThreadStatic]
        private static int randV;
        private static Random _rand = new Random();

        public static int Random(int min, int max)
        {
            if (min.Equals(max))
            {
                return min;
            }
            // Draws again until the value differs from this thread's last one, for up to 65535
            // tries; min == max returns early because no other value exists.
            for (int i = 0; i < 65535; i++)
            {
                // max + 1 makes the upper bound inclusive.
                int v1 = _rand.Next(min, max + 1);
                if (!v1.Equals(randV))
                {
                    randV = v1;
                    break;
                }
            }
            return randV;
        }

        ///<summary>CEILING i/div</summary>
        public static int Ceiling(int i, int div)
        {
            // Going through double makes negative quotients round correctly: Ceiling(7, 2) is 4. A
            // div of 0 gives infinity or NaN, and Convert.ToInt32 throws OverflowException.
            double v1 = Convert.ToDouble(i) / Convert.ToDouble(div);
            return Convert.ToInt32(Math.Ceiling(v1));
        }
        ///<summary>FLOOR i/div</summary>
        public static int Floor(int i, int div)
        {
            // Floor(-7, 2) is -4, where integer division would give -3.
            double v1 = Convert.ToDouble(i) / Convert.ToDouble(div);
            return Convert.ToInt32(Math.Floor(v1));
        }

        public static int Round(int i, int div)
        {
            double v1 = Convert.ToDouble(i) / Convert.ToDouble(div);
            // Math.Round rounds halves to even: Round(5, 2) gives 2 from 2.5, while Round(7, 2)
            // gives 4 from 3.5.
            return Convert.ToInt32(Math.Round(v1));
        }

        ///<summary>i IS A MULTIPLE OF div</summary>
        public static bool IsMultiple(this int i, int div)
        {
            // A div of 0 throws DivideByZeroException.
            return Remainder(i, div).Equals(0);
        }

        public static bool IsOddNumber(int i)
        {
            // The remainder of a negative odd number is -1, which is still non-zero, so
            // IsOddNumber(-3) is true.
            return !IsMultiple(i, 2);
        }
        public static int Remainder(int i, int div)
        {
            return i % div;
        }
        public static bool RangeCheck(string s, int from, int to)
        {
            string v1 = s.Trim();
            Assert.IsTrue(v1.Length > 0, "Not numeric '{0}'", s);

            try
            {
                double d1;
                // The double overload is tried first, with the int bounds widened; int.Parse runs
                // only when that fails, and its failure goes to the catch.
                if (double.TryParse(s, out d1))
                {
                    return RangeCheck(d1, from, to);
                }

                int v2 = int.Parse(v1);
                return RangeCheck(v2, from, to);
            }
            catch (Exception e)
            {
                Assert.Fail("NumUtils RangeCheck:'{0}' {1}", v1, e.Message);
                return false;
            }
        }

        public static bool RangeCheck(string s, double from, double to)
        {
            string v1 = s.Trim();
            // Unlike the int-bound overload, an empty string returns false instead of failing an
            // assertion.
            if (v1.Length < 1)
                return false;

            try
            {
                double v2 = double.Parse(v1);
                // Both bounds are inclusive: "5" in [1, 5] is true.
                return v2 >= from && v2 <= to;
            }
            catch (Exception e)
            {
                Assert.Fail("NumUtils RangeCheck:'{0}' {1}", v1, e.Message);
                return false;
            }
        }

        public static bool RangeCheck(int i, int from, int to)
        {
            return i >= from && i <= to;
        }

        public static bool RangeCheck(double d, double from, double to)
        {
            return d >= from && d <= to;
        }

        public static float Percent(object value, object total)
        {
            // Equal boxed values give 100 even when both are 0; boxed 0 and boxed 0.0 are not
            // Equal, so they reach the zero check and give 0. Percent(1, 4) is 25.
            if (value.Equals(total))
            {
                return 100;
            }
            double v1 = Convert.ToDouble(value);
            double v2 = Convert.ToDouble(total);
            if (v2 == 0)
            {
                return 0;
            }
            double v3 = v1 / v2;
            return Convert.ToSingle(v3 * 100);
        }

        private static bool IsDecimal(object obj)
        {
            return obj is float || obj is double || obj is decimal;
        }
        private static bool IsInteger(object obj)
        {
            // char and bool count as neither kind.
            return obj is int || obj is short || obj is long ||
                obj is uint || obj is ushort || obj is ulong ||
                obj is byte || obj is sbyte;
        }
        public static bool IsNumber(object obj)
        {
            return IsInteger(obj) || IsDecimal(obj);
        }

        public static bool CanConvertToInteger(string s)
        {
            int i1 = default(int);
            return Int32.TryParse(s, out i1);
        }
        #region STATISTIC

        /// <summary>Arithmetic mean</summary>
        public static double Average(params int[] ints)
        {
            return Average(Int2Double(ints));
        }
        private static double[] Int2Double(params int[] ints)
        {
            double[] d1 = new double[ints.Length];
            // Array.Copy widens each int to double.
            Array.Copy(ints, d1, d1.Length);
            return d1;
        }

        public static double Average(params double[] ds)
        {
            double v1 = default(double);
            if (ds.Length.Equals(0))
            {
                return v1;
            }
            return ds.Average();
        }

        public static double Variance(params double[] ds)
        {
            // Below two values the sample variance is undefined, so -1 is returned; StdDev of that
            // is NaN.
            if (ds.Length < 2)
            {
                return -1;
            }

            int n = 0;
            double mean = 0;
            double M2 = 0;

            // Welford's single-pass method, divided by n - 1: {2, 4, 6} ends with mean 4 and M2 8,
            // giving a variance of 4.
            foreach (double x in ds)
            {
                n++;
                double delta = x - mean;
                mean += delta / n;
                M2 += delta * (x - mean);
            }
            return M2 / (n - 1);
        }

        public static double StdDev(params double[] ds)
        {
            double v1 = Variance(ds);
            return Math.Sqrt(v1);
        }

        ///<summary>
        /// https://en.wikipedia.org/wiki/Median
        /// </summary>
        public static double Median(params double[] vs)
        {
            var n = vs.Length;
            if (n.Equals(0))
            {
                return default(double);
            }
            var sorted = vs.OrderBy(x => x);
            int mid = n / 2;
            // {3, 1, 2, 4} sorts to 1, 2, 3, 4, mid is 2, and the result is (2 + 3) / 2 = 2.5.
            return n % 2 == 0 ? (sorted.ElementAt(mid - 1) + sorted.ElementAt(mid)) / 2 : sorted.ElementAt(mid);
        }

        public static double Min(params int[] ints)
        {
            return Min(Int2Double(ints));
        }
        public static double Min(params double[] ds)
        {
            double v1 = default(double);
            if (ds.Length.Equals(0))
            {
                return v1;
            }
            return ds.Min();
        }
        public static double Max(params int[] ints)
        {
            return Max(Int2Double(ints));
        }
        public static double Max(params double[] ds)
        {
            double v1 = default(double);
            if (ds.Length.Equals(0))
            {
                return v1;
            }
            return ds.Max();
        }
        #endregion

        public static int IntV(this string v)
        {
            int i1 = default(int);
            if (String.IsNullOrEmpty(v))
            {
                return i1;
            }
            v = v.Trim();
            // A failed parse leaves 0, so "abc" and "" both give 0; the current culture applies.
            Int32.TryParse(v, out i1);
            return i1;
        }
        public static int IntHexV(string v)
        {
            int i1 = default(int);
            if (String.IsNullOrEmpty(v))
            {
                return i1;
            }
            v = v.Trim();
            // "ff" gives 255 and "FFFFFFFF" gives -1; a "0x" prefix does not parse and gives 0.
            Int32.TryParse(v, NumberStyles.HexNumber, null, out i1);
            return i1;
        }

        public static double DoubleV(string v)
        {
            double d1 = default(double);
            if (String.IsNullOrEmpty(v))
            {
                return d1;
            }
            v = v.Trim();
            // Parses with the current culture, so the decimal separator depends on the machine.
            Double.TryParse(v, out d1);
            return d1;
        }
    }
}
