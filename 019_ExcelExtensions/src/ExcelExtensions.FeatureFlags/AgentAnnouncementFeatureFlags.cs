using System;

namespace ExcelExtensions.FeatureFlags
{
    /// <summary>
    /// Gate of the agent announcement shown after login, read through the predicate the add-in
    /// hands to Initialize on every call (off until then).
    /// </summary>
    public static class AgentAnnouncementFeatureFlags
    {
        private const string FlagName = "agent_announcement";
        private static Func<string, bool> _isEnabled;

        public static void Initialize(Func<string, bool> isEnabled) => _isEnabled = isEnabled;

        public static bool IsEnabled => _isEnabled?.Invoke(FlagName) == true;
    }
}
