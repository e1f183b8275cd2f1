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
    }
}
