using System;

namespace ExcelExtensions.FeatureFlags
{
    /// <summary>
    /// Feature-flag gate: a values-only split file keeps its formulas inert. Off until the host hands in its flag predicate.
    /// </summary>
    public static class SplitFeatureFlags
    {
        private static Func<string, bool> _isEnabled;

        public static void Initialize(Func<string, bool> isEnabled) => _isEnabled = isEnabled;

        public static bool IsValuesOnlyInertEnabled => _isEnabled?.Invoke("split_values_only_inert") ?? false;
    }
}
