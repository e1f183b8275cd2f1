using System;

namespace ExcelExtensions.FeatureFlags
{
    /// <summary>
    /// Feature-flag gate: Metrics read through the Excel functions. Off until the host hands in its flag predicate.
    /// </summary>
    public static class MetricFeatureFlags
    {
        private static Func<string, bool> _isEnabled;

        public static void Initialize(Func<string, bool> isEnabled) => _isEnabled = isEnabled;

        public static bool IsExcelFunctionsEnabled => _isEnabled?.Invoke("excel_metric_functions") ?? false;
    }
}
