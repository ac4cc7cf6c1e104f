/*
 * Time helpers that make Unix timestamps in milliseconds or seconds from the current UTC time,
 * turn a timestamp string back into local time, and build fixed-pattern date strings. Timestamps
 * count from a UTC epoch, so they do not depend on the machine's time zone. The date strings use
 * the local clock through DateTime.Now. Formatting uses the invariant culture, so output does not
 * change with the system locale.
 */
using System;
using System.Globalization;

namespace lorverel.util
{
    /// <summary>
    /// 时间工具：时间戳与日期格式化。时间戳以 1970-01-01 UTC 为起点。
    /// </summary>
    public static class DateUtils
    {
        /// <summary>
        /// Marked as UTC so that subtracting it from DateTime.UtcNow and calling ToLocalTime after
        /// adding to it both treat it as UTC.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// 当前时间戳（毫秒）
        /// </summary>
        public static long getTimeStamp()
        {
            // The cast truncates, so sub-millisecond parts are dropped.
            return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
        }

        /// <summary>
        /// 当前时间戳（秒）
        /// </summary>
        public static long getTimeStampSeconds()
        {
            return (long)(DateTime.UtcNow - Epoch).TotalSeconds;
        }

        /// <summary>
        /// 按格式输出日期，如 "yyyy-MM-dd HH:mm"
        /// </summary>
        public static string FormatDate(DateTime date, string format)
        {
            return date.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 时间戳转本地时间；isSecond 为 true 时按秒解析，否则按毫秒
        /// </summary>
        public static DateTime FormatDate(this string timeStamp, bool isSecond)
        {
            // long.Parse throws on empty, non-numeric or out-of-range text, and a null string
            // throws at Trim. With isSecond false, "1500" is 1.5 seconds after the epoch.
            long stamp = long.Parse(timeStamp.Trim(), CultureInfo.InvariantCulture);
            DateTime utc = isSecond ? Epoch.AddSeconds(stamp) : Epoch.AddMilliseconds(stamp);
            return utc.ToLocalTime();
        }

        /// <summary>
        /// 当前日期，如 2020-01-01
        /// </summary>
        public static string GetCurDate()
        {
            // Identical to SimpleFormat(), since both format the local current date as yyyy-MM-dd.
            return SimpleFormat(DateTime.Now);
        }

        /// <summary>
        /// 当前时间，如 2020-01-01 12:00:00
        /// </summary>
        public static string GetCurFormatDate()
        {
            return FormatDate(DateTime.Now, "yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 今天的日期，如 2020-01-01
        /// </summary>
        public static string SimpleFormat()
        {
            return SimpleFormat(DateTime.Now);
        }

        /// <summary>
        /// 日期，如 2020-01-01
        /// </summary>
        public static string SimpleFormat(DateTime date)
        {
            return FormatDate(date, "yyyy-MM-dd");
        }
    }
}
