using System;

namespace ExcelExtensions.FeatureFlags
{
    /// <summary>
    /// Feature-flag gate: the filter gates of the Excel add-in (the host hands the predicate to every gate at start). Off until the host hands in its flag predicate.
    /// </summary>
    public static class FilterFeatureFlags
    {
        private static Func<string, bool> _isEnabled;

        public static void Initialize(Func<string, bool> isEnabled) => _isEnabled = isEnabled;
    }
}
