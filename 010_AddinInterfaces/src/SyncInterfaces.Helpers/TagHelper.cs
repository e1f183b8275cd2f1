using System;
using System.Linq;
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
