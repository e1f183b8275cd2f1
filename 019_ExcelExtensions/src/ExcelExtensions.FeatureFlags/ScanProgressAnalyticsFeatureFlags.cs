using System;

namespace ExcelExtensions.FeatureFlags
{
    /// <summary>
    /// Gate of the scan progress analytics. The value is read through the predicate the add-in
    /// hands to Initialize and kept until Refresh or Invalidate.
    /// </summary>
    public static class ScanProgressAnalyticsFeatureFlags
    {
        private const string FlagName = "scan_progress_analytics";
        private static Func<string, bool> _isEnabled;
        private static bool? _value;

        public static void Initialize(Func<string, bool> isEnabled)
        {
            _isEnabled = isEnabled;
            _value = null;
        }

        public static bool IsEnabled => _value ?? Refresh();

        public static bool Refresh()
        {
            bool value = _isEnabled?.Invoke(FlagName) == true;
            _value = value;
            return value;
        }

        public static void Invalidate() => _value = null;
    }
}
