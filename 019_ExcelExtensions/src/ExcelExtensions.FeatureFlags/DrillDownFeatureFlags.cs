using System;

namespace ExcelExtensions.FeatureFlags
{
    /// <summary>
    /// Gate of the drill-down's text-based precedent walk (the arrow walk stays behind it as the
    /// fallback), read through the predicate the add-in hands to Initialize (off until then).
    /// </summary>
    public static class DrillDownFeatureFlags
    {
        private const string FlagName = "precedent_text_walk";
        private static Func<string, bool> _isEnabled;

        public static void Initialize(Func<string, bool> isEnabled) => _isEnabled = isEnabled;

        public static bool IsPrecedentTextWalkEnabled => _isEnabled?.Invoke(FlagName) == true;
    }
}
