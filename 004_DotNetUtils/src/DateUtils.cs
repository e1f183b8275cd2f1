using System;
using System.Globalization;

namespace DotNetUtils
{
    /// <summary>
    /// Unix timestamps and calendar periods in UTC. A period ends on its last second.
    /// </summary>
    public static class DateUtils
    {
        public static readonly TimeSpan Zero = TimeSpan.Zero;
        public const int MillisecondsIn5Sec = 5000;
        public static DateTime LocalNow() => DateTime.Now;
        public static long ToOADateLong(this DateTime dateTime) => (long)dateTime.ToOADate();
        public static readonly TimeSpan Seconds1 = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan Seconds2 = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan Seconds3 = TimeSpan.FromSeconds(3);
        public static readonly TimeSpan Seconds5 = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan Seconds10 = TimeSpan.FromSeconds(10);
        public const int SecondsInHour = 60 * 60;
        public const int MillisecondsIn10Seconds = 10 * 1000;
        public const int MillisecondsIn5Minutes = 5 * 60 * 1000;

        /// <summary>
        /// Month names, short or full, with no capturing group.
        /// </summary>
        public const string MonthsRegEx =
            "Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|June?|July?|Aug(?:ust)?|Sep(?:t(?:ember)?)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?";

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long UnixTimestampLong(this DateTime dateTime)
        {
            return (long)(ToUtc(dateTime) - Epoch).TotalSeconds;
        }

        public static double UnixTimestampMilliseconds(DateTime dateTime)
        {
            return Math.Floor((ToUtc(dateTime) - Epoch).TotalMilliseconds);
        }

        public static DateTime UnixTimestampToUtcDateTime(this long timestamp)
        {
            return Epoch.AddSeconds(timestamp);
        }

        /// <summary>
        /// A unix time (seconds) as the user's local date and time; empty for null.
        /// </summary>
        public static string ToDisplayDate(this long? timestamp)
        {
            return timestamp.HasValue ? timestamp.Value.UnixTimestampToUtcDateTime().ToLocalTime().ToString("g") : string.Empty;
        }

        private static DateTime ToUtc(DateTime dateTime)
        {
            return dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;
        }

        /// <summary>
        /// A two-digit year is taken as 20yy: "24" gives 2024.
        /// </summary>
        public static int AlignYear(string year)
        {
            var y = int.Parse(year, CultureInfo.InvariantCulture);
            return y < 100 ? 2000 + y : y;
        }

        /// <summary>
        /// 1 to 12 from an English month name or its first three letters; 0 when not a month.
        /// </summary>
        public static int ParseMonth(this string month)
        {
            if (month == null || month.Length < 3)
                return 0;
            var names = CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames;
            return Array.FindIndex(names, n => n.Length > 0 && string.Equals(n, month.Substring(0, 3), StringComparison.OrdinalIgnoreCase)) + 1;
        }

        public static int GetQuarter(this int month)
        {
            return (month - 1) / 3 + 1;
        }

        public static DateTime MonthBeginUtc(int month, int year)
        {
            return new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        public static DateTime MonthEndUtc(int month, int year)
        {
            return MonthBeginUtc(month, year).AddMonths(1).AddSeconds(-1);
        }

        public static DateTime QuarterBeginUtc(int quarter, int year)
        {
            return MonthBeginUtc((quarter - 1) * 3 + 1, year);
        }

        public static DateTime QuarterEndUtc(int quarter, int year)
        {
            return MonthEndUtc(quarter * 3, year);
        }

        public static DateTime HalfBeginUtc(int half, int year)
        {
            return MonthBeginUtc((half - 1) * 6 + 1, year);
        }

        public static DateTime HalfEndUtc(int half, int year)
        {
            return MonthEndUtc(half * 6, year);
        }

        public static DateTime YearBeginUtc(int year)
        {
            return MonthBeginUtc(1, year);
        }

        public static DateTime YearEndUtc(int year)
        {
            return MonthEndUtc(12, year);
        }

        /// <summary>
        /// Time passed since a UTC start.
        /// </summary>
        public static TimeSpan GetTotalTimeUtc(DateTime startUtc)
        {
            return DateTime.UtcNow - startUtc;
        }

        /// <summary>
        /// Sortable text of a date that also fits in a file name, e.g. 2024-03-01_13-05-09.
        /// </summary>
        public static string ToStandardDateTime(this DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The Excel serial day (days since 1899-12-30) of a Unix timestamp in seconds, UTC.
        /// </summary>
        public static long UnixTimestampToUtcExcelDate(this long timestamp)
        {
            return (long)Math.Floor(timestamp.UnixTimestampToUtcDateTime().ToOADate());
        }
    

        public static readonly TimeSpan Milliseconds1 = TimeSpan.FromMilliseconds(1);

        public static int UnixTimestamp(DateTime dateTime)
        {
            return (int)UnixTimestampLong(dateTime);
        }

        /// <summary>
        /// The calendar day of the date, at midnight, marked UTC.
        /// </summary>
        public static DateTime ToDateOnlyUTC(this DateTime dateTime)
        {
            return DateTime.SpecifyKind(dateTime.Date, DateTimeKind.Utc);
        }

        /// <summary>
        /// Noon UTC of the date's calendar day, so a shift of a few hours keeps the day.
        /// </summary>
        public static DateTime ToMidDayUtc(this DateTime dateTime)
        {
            return dateTime.ToDateOnlyUTC().AddHours(12);
        }

        /// <summary>
        /// The first moment of the date's month, marked UTC.
        /// </summary>
        public static DateTime ToBeginOfMonthUTC(this DateTime dateTime) => MonthBeginUtc(dateTime.Month, dateTime.Year);

        /// <summary>
        /// The last second of the date's month, marked UTC.
        /// </summary>
        public static DateTime ToEndOfMonthUTC(this DateTime dateTime) => MonthEndUtc(dateTime.Month, dateTime.Year);

        /// <summary>
        /// Whether the number format shows a date: it has a day, month or year code outside quoted text and brackets.
        /// </summary>
        public static bool IsValidDateFormat(string format)
        {
            if (string.IsNullOrWhiteSpace(format))
                return false;
            var codes = System.Text.RegularExpressions.Regex.Replace(format, "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", "");
            return System.Text.RegularExpressions.Regex.IsMatch(codes, "[dDmMyY]");
        }
}
}
