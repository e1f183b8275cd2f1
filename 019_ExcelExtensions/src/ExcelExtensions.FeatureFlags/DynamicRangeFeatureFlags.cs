using System;

namespace ExcelExtensions.FeatureFlags
{
    /// <summary>
    /// Feature-flag gate: A dynamic range keeps its rows when a fetch fails. Off until the host hands in its flag predicate.
    /// </summary>
    public static class DynamicRangeFeatureFlags
    {
        private static Func<string, bool> _isEnabled;

        public static void Initialize(Func<string, bool> isEnabled) => _isEnabled = isEnabled;

        public static bool IsKeepRowsOnFetchFailureEnabled => _isEnabled?.Invoke("dynamic_range_keep_rows_on_fetch_failure") ?? false;

        public static bool IsUnhideBandRowsBeforeSuppressEnabled => _isEnabled?.Invoke("dynamic_range_unhide_band_rows_before_suppress") ?? false;
    }
}
