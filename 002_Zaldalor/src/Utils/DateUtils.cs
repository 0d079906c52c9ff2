/*
 * Calendar helpers on DateTime. They give the begin and end of a day, week, month, quarter or
 * year, quarter and week numbers, Unix-style milliseconds and formatted strings. A Win32
 * SetLocalTime call changes the system clock. End values are one tick before the next period
 * begins. Weeks run Sunday to Saturday because they are counted from DayOfWeek, where Sunday is 0,
 * and month lengths and week numbers come from the current culture's calendar.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Zaldalor.Utils
{
    public static class DateUtils
    {
        /// <summary>
        /// The sequential layout of eight ushorts matches the Win32 SYSTEMTIME field order;
        /// reordering the fields would break the native calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SYSTEMTIME
        {
            internal ushort Year;
            internal ushort Month;
            internal ushort DayOfWeek;
            internal ushort Day;
            internal ushort Hour;
            internal ushort Minute;
            internal ushort Second;
            internal ushort Milliseconds;
        }

        /// <summary>
        /// SetLocalTime returns nonzero on success and needs the system-time privilege;
        /// ChangeSystemTime discards the result.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint SetLocalTime(ref SYSTEMTIME lpSystemTime);

        [DllImport("kernel32.dll")]
        private static extern void GetLocalTime(ref SYSTEMTIME lpSystemTime);

        public static int Quarter(DateTime dt)
        {
            switch (dt.Month)
            {
                case 1:
                case 2:
                case 3: return 1;
                case 4:
                case 5:
                case 6: return 2;
                case 7:
                case 8:
                case 9: return 3;
                // Only months 10 to 12 reach the default.
                default: return 4;
            }
        }

        public static DateTime BeginOfMonth(int year, int month)
        {
            return new DateTime(year, month, 1);
        }

        public static DateTime BeginOfYear(int year)
        {
            return BeginOfMonth(year, 1);
        }

        public static DateTime BeginOfWeek(int year, int week)
        {
            DateTime f = BeginOfYear(year);
            // Weeks start on the Sunday on or before 1 January. For 2025, which begins on a
            // Wednesday (3), week 1 starts on 2024-12-29 and week 2 on 2025-01-05.
            int n = -((int) f.DayOfWeek);
            return f.AddDays(n).AddDays((week - 1) * 7);
        }

        public static DateTime BeginOfWeek(DateTime dt)
        {
            int days = -((int)dt.DayOfWeek);
            // .Date drops the time, so Wednesday 2025-01-01 15:00 becomes Sunday 2024-12-29 00:00.
            return dt.AddDays(days).Date;
        }

        public static DateTime EndOfWeek(DateTime dt)
        {
            // Saturday is 6 - DayOfWeek days ahead: a Wednesday moves +3 to Saturday
            // 23:59:59.9999999.
            int days = 6 - ((int)dt.DayOfWeek);
            return EndOfDay(dt.AddDays(days));
        }

        public static DateTime EndOfWeek(int year, int week)
        {
            // The week ends one tick before the next week's Sunday begins.
            return BeginOfWeek(year, week + 1).AddTicks(-1);
        }

        public static DateTime BeginOfQuarter(int year, int q)
        {
            switch (q)
            {
                case 1: return BeginOfMonth(year, 1);
                case 2: return BeginOfMonth(year, 4);
                case 3: return BeginOfMonth(year, 7);
                // Any q other than 1 to 3, including 0 or 7, yields October.
                default: return BeginOfMonth(year, 10);
            }
        }

        public static DateTime EndOfYear(int year)
        {
            return EndOfMonth(year, 12);
        }

        public static DateTime EndOfQuarter(int year, int q)
        {
            switch (q)
            {
                case 1: return EndOfMonth(year, 3);
                case 2: return EndOfMonth(year, 6);
                case 3: return EndOfMonth(year, 9);
                // As with the begin, any q other than 1 to 3 ends on 31 December.
                default: return EndOfMonth(year, 12);
            }
        }

        public static DateTime EndOfMonth(int year, int month)
        {
            DateTime date = BeginOfMonth(year, month);
            // February 2024 gives 29, so the result is 2024-02-29 23:59:59.9999999.
            int n = DayCount(date);
            DateTime date2 = new DateTime(year, month, n);
            return EndOfDay(date2);
        }

        public static DateTime EndOfDay(DateTime dt)
        {
            var date = dt.Date;
            // 2024-02-29 10:00 becomes 2024-02-29 23:59:59.9999999.
            return date.AddDays(1).AddTicks(-1);
        }

        /// <summary>
        /// 시스템 시간 수정
        /// </summary>
        /// <param name="changeTime">yyyyMMddHHmmss</param>
        public static void ChangeSystemTime(string changeTime)
        {
            SYSTEMTIME st = new SYSTEMTIME();

            // Fixed positions follow yyyyMMddHHmmss, so "20240301093000" gives 2024, 3, 1, 9, 30,
            // 0. Shorter strings make Substring throw. DayOfWeek stays 0, and SetLocalTime ignores
            // that field.
            st.Year = ushort.Parse(changeTime.Substring(0, 4));
            st.Month = ushort.Parse(changeTime.Substring(4, 2));
            st.Day = ushort.Parse(changeTime.Substring(6, 2));
            st.Hour = ushort.Parse(changeTime.Substring(8, 2));
            st.Minute = ushort.Parse(changeTime.Substring(10, 2));
            st.Second = ushort.Parse(changeTime.Substring(12, 2));
            st.Milliseconds = 0;

            SetLocalTime(ref st);
        }


        public static long CurrentTimeMillis
        {
            get
            {
                return ToTimeMillis(DateTime.Now);
            }
        }

        public static long ToTimeMillis(DateTime date)
        {
            // 621355968000000000 is the tick count of 1970-01-01. Kind is not considered, so
            // DateTime.Now yields milliseconds counted in local time.
            return (date.Ticks - 621355968000000000) / TimeSpan.TicksPerMillisecond;
        }

        public static string ToString(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        public static string ToString(DateTime dt, string format)
        {
            // Invariant formatting keeps separators and month names independent of the current
            // culture.
            return dt.ToString(format, DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// 주단위 계산
        /// </summary>
        public static int WeekNumber(DateTime dt)
        {
            // The week is judged by its Saturday unless that falls outside the date's own year, in
            // which case its Sunday is used. Week rule and first day come from the current
            // culture.
            var day = EndOfWeek(dt);
            // For Tuesday 2024-12-31, the Saturday 2025-01-04 is in another year, so Sunday
            // 2024-12-29 is used instead.
            if (day.Year != dt.Year)
            {
                day = BeginOfWeek(dt);
            }
            DateTimeFormatInfo d = DateTimeFormatInfo.CurrentInfo;
            Calendar cal = d.Calendar;
            return cal.GetWeekOfYear(day, d.CalendarWeekRule, d.FirstDayOfWeek);
        }

        /// <summary>
        /// 한달에 해당하는 날수를 구한다.
        /// </summary>
        public static int DayCount(DateTime dt)
        {
            DateTimeFormatInfo d = DateTimeFormatInfo.CurrentInfo;
            Calendar cal = d.Calendar;
            return cal.GetDaysInMonth(dt.Year, dt.Month);
        }

        /// <summary>
        /// 유효하지 않는 날짜일시 MinValue
        /// </summary>
        public static DateTime Parse(string date)
        {
            var dt = new DateTime(1, 1, 1);
            // Parsing follows the current culture. On failure TryParse sets dt to MinValue, which
            // is the same 0001-01-01 as the starting value.
            DateTime.TryParse(date, out dt);
            return dt;
        }
    }
}
