using System;

namespace ExcelExtensions.FeatureFlags
{
    /// <summary>
    /// Feature-flag gate: the add-in listens to the desktop app's notification events; the value is read again by Refresh and kept until Invalidate (sign-in changed). Off until the host hands in its flag predicate.
    /// </summary>
    public static class NotificationEventsFeatureFlags
    {
        private static Func<string, bool> _isEnabled;

        public static void Initialize(Func<string, bool> isEnabled) => _isEnabled = isEnabled;

        private static bool? _enabled;

        /// <summary>Reads the flag again and keeps it.</summary>
        public static bool Refresh()
        {
            var enabled = _isEnabled?.Invoke("notification_events") ?? false;
            _enabled = enabled;
            return enabled;
        }

        public static void Invalidate() => _enabled = null;
    }
}
