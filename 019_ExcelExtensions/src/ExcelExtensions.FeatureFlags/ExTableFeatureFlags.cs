using System;

namespace ExcelExtensions.FeatureFlags
{
    /// <summary>
    /// Feature-flag gate: a legacy table stamp falls back to the new table implementation. Off until the host hands in its flag predicate.
    /// </summary>
    public static class ExTableFeatureFlags
    {
        private static Func<string, bool> _isEnabled;

        public static void Initialize(Func<string, bool> isEnabled) => _isEnabled = isEnabled;

        public static bool IsLegacyStampNewImplFallbackEnabled => _isEnabled?.Invoke("ex_table_legacy_stamp_new_impl_fallback") ?? false;
    }
}
