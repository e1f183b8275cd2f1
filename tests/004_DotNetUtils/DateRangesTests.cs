using System;
using System.Globalization;
using DotNetUtils;
using DotNetUtils.DateRanges;
using Xunit;

namespace Tests.DotNetUtils
{
    public class DateRangesTests
    {
        static DateRangesTests() => DateRanges.Init();

        [Theory]
        [InlineData("YTD Mar 2024", "2024-01-01", "2024-03-31")]
        [InlineData("QTD Feb 24", "2024-01-01", "2024-02-29")]
        [InlineData("H2 2023", "2023-07-01", "2023-12-31")]
        [InlineData("Q3 24", "2024-07-01", "2024-09-30")]
        [InlineData("2024-Q4", "2024-10-01", "2024-12-31")]
        [InlineData("M-Jan-24", "2024-01-01", "2024-01-31")]
        [InlineData("FY-24", "2024-01-01", "2024-12-31")]
        public void ParsesRange(string text, string from, string lastDay)
        {
            var range = DateRanges.Parse(text);

            Assert.NotNull(range);
            Assert.Equal(text, range.StringRep);
            Assert.Equal(Utc(from).UnixTimestampLong(), range.From);
            Assert.Equal(Utc(lastDay).AddDays(1).AddSeconds(-1).UnixTimestampLong(), range.To);
        }

        [Theory]
        [InlineData("YTDMar2024")]
        [InlineData("QTD Foo 24")]
        [InlineData("H3 2023")]
        [InlineData("Q5 24")]
        [InlineData("M-Jax-24")]
        [InlineData("FY-245")]
        public void RejectsMalformed(string text)
        {
            Assert.Null(DateRanges.Parse(text));
        }

        private static DateTime Utc(string date) =>
            DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }
}
