using System;

namespace ExcelExtensions.FeatureFlags
{
    /// <summary>
    /// Gate of the scan-in-progress indication (ribbon button, submit confirmation). The value is
    /// read through the predicate the add-in hands to Initialize and kept until Refresh or Invalidate.
    /// </summary>
    public static class ScanIndicationFeatureFlags
    {
        private const string FlagName = "scan_in_progress_indication";
        private static Func<string, bool> _isEnabled;
        private static bool? _value;

        public static void Initialize(Func<string, bool> isEnabled)
        {
            _isEnabled = isEnabled;
            _value = null;
        }

        public static bool IsScanInProgressIndicationEnabled => _value ?? Refresh();

        public static bool IsEnable() => IsScanInProgressIndicationEnabled;

        public static bool Refresh()
        {
            bool value = _isEnabled?.Invoke(FlagName) == true;
            _value = value;
            return value;
        }

        public static void Invalidate() => _value = null;
    }
}
