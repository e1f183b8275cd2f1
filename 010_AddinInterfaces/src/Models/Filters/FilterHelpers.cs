using AddinInterfaces.Models.Widgets;

namespace AddinInterfaces.Models.Filters
{
    /// <summary>
    /// Helpers for finding filters
    /// </summary>

    public static class FilterHelpers
    {
        /// <summary>
        /// Handles the three types of filters.
        /// </summary>
        public static FilterBaseInfo FilterFromNamedRange(string name)
        {
            // Global filters are tried first, and table filters only when that finds nothing.
            var res = GlobalFilter.GetFilterBaseInfoFromNameRange(name);
            if (res != null) return res;

            return TableFilter.GetFilterBaseInfoFromNameRange(name);
        }

        // external use

        /// <summary>
        /// Basically, if we're in a "filter" situation
        /// </summary>
        public static bool IsFilterNamedRange(string appNameRange)
        {
            // True when the name matches any widget, axis, filter or global-filter naming scheme.
            return WidgetBaseInfo.IsWidgetNamedRange(appNameRange) ||
                   ColAxis.IsColNamedRange(appNameRange) ||
                   RowAxis.IsRowNamedRange(appNameRange) ||
                   Filter.IsFilterNameRange(appNameRange) ||
                   GlobalFilter.IsGlobalFilterNameRange(appNameRange);
        }
    }
}
