using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SyncInterfaces.Models;

namespace SyncInterfaces.Helpers
{
    /// <summary>
    /// Finds the value a version holds for the tag of a given period type in its document's tag
    /// configuration. Null when the configuration has no such tag or the version no value for it.
    /// </summary>
    public static class TagHelper
    {
        public const string DATE_TAG = "date";
        public const string MONTH_TAG = "month";
        public const string FORECAST_TAG = "forecast";
        public const string FORECAST_NEW_TAG = "forecast_new";
        public const string PLAN_TAG = "plan";
        public const string BUDGET_CYCLE_TAG = "budget_cycle";
        public const string FORECAST_CYCLE_TAG = "forecast_cycle";

        public static TagValue GetTagValueOfType(this TagConfs confs, TagsValues values, string type)
        {
            if (confs == null || values == null)
            {
                return null;
            }

            var conf = confs.FirstOrDefault(c => c != null && string.Equals(c.type, type, StringComparison.OrdinalIgnoreCase));
            return conf == null ? null : values.GetById(conf.id);
        }

        public static TagValue GetDateTagValue(this TagConfs confs, TagsValues values) => GetTagValueOfType(confs, values, DATE_TAG);

        public static TagValue GetMonthTagValue(this TagConfs confs, TagsValues values) => GetTagValueOfType(confs, values, MONTH_TAG);

        public static TagValue GetForecastTagValue(this TagConfs confs, TagsValues values) => GetTagValueOfType(confs, values, FORECAST_TAG);

        public static TagValue GetForecastNewTagValue(this TagConfs confs, TagsValues values) => GetTagValueOfType(confs, values, FORECAST_NEW_TAG);

        public static TagValue GetPlanTagValue(this TagConfs confs, TagsValues values) => GetTagValueOfType(confs, values, PLAN_TAG);

        /// <summary>
        /// The version's value for the tag configured under the given name (names compare without case).
        /// </summary>
        public static TagValue GetTagValue(string tagName, TagConfs confs, TagsValues values)
        {
            if (confs == null || values == null)
            {
                return null;
            }

            var conf = confs.FirstOrDefault(c => c != null && string.Equals(c.name, tagName, StringComparison.OrdinalIgnoreCase));
            return conf == null ? null : values.GetById(conf.id);
        }

        /// <summary>
        /// The forecast cycle before the given one: a cycle reads "past+future" months (e.g. "4+8" or
        /// "4+8 (2026)"), the one before has a month less past and a month more future; before
        /// "0+12" comes the previous year's last cycle ("11+1"). "" when the value holds no cycle.
        /// </summary>
        public static string GetPrevForecastValue(string forecastValue)
        {
            var match = forecastValue == null ? null : ForecastCycle.Match(forecastValue);
            if (match == null || !match.Success)
            {
                return string.Empty;
            }

            var past = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var future = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            var rest = forecastValue.Substring(match.Index + match.Length);
            if (past > 0)
            {
                return forecastValue.Substring(0, match.Index) + (past - 1) + "+" + (future + 1) + rest;
            }

            // The first cycle of a year follows the last cycle of the year before.
            var year = YearInLabel.Match(rest);
            if (year.Success)
            {
                var prevYear = int.Parse(year.Groups[1].Value, CultureInfo.InvariantCulture) - 1;
                rest = rest.Substring(0, year.Groups[1].Index) + prevYear + rest.Substring(year.Groups[1].Index + year.Groups[1].Length);
            }
            return forecastValue.Substring(0, match.Index) + (future - 1) + "+1" + rest;
        }

        /// <summary>
        /// The plan version before the given one: its last number less one ("V3" gives "V2").
        /// "" when the value has no number or is the first version.
        /// </summary>
        public static string GetPrevPlanVersionValue(string planVersionValue)
        {
            var match = planVersionValue == null ? null : LastNumber.Match(planVersionValue);
            if (match == null || !match.Success || !int.TryParse(match.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var version) || version <= 1)
            {
                return string.Empty;
            }
            return planVersionValue.Substring(0, match.Index) + (version - 1) + planVersionValue.Substring(match.Index + match.Length);
        }

        private static readonly Regex ForecastCycle = new Regex(@"(\d+)\+(\d+)", RegexOptions.CultureInvariant);
        private static readonly Regex YearInLabel = new Regex(@"\((\d{4})\)", RegexOptions.CultureInvariant);
        private static readonly Regex LastNumber = new Regex(@"\d+(?!.*\d)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Moves the version's date tag (a Unix timestamp in seconds) by months, forward or back;
        /// a month end stays a month end. False when there is no date tag or its value is no timestamp.
        /// </summary>
        public static bool TrySetNextPrevPeriod(TagConfs confs, TagsValues values, int months)
        {
            var tag = GetDateTagValue(confs, values);
            if (tag?.value == null || !long.TryParse(Convert.ToString(tag.value, System.Globalization.CultureInfo.InvariantCulture), out var seconds))
            {
                return false;
            }
            var date = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
            var wasMonthEnd = date.Day == DateTime.DaysInMonth(date.Year, date.Month);
            var moved = date.AddMonths(months);
            if (wasMonthEnd)
            {
                moved = new DateTime(moved.Year, moved.Month, DateTime.DaysInMonth(moved.Year, moved.Month), date.Hour, date.Minute, date.Second, DateTimeKind.Utc);
            }
            tag.value = new DateTimeOffset(moved).ToUnixTimeSeconds();
            tag.label = null;
            return true;
        }
    }
}
