/*
 * Stateless timing and status rules for notification polling: picking the poll interval, the delay
 * before the next poll, the health state, and parsing the socket marker text. Callers pass in
 * every value these rules depend on.
 */
using System;

namespace AddinManagers.Notifications
{
    public static class NotificationPollSchedule
    {
        public static readonly TimeSpan FallbackInterval = TimeSpan.FromSeconds(10);

        public static readonly TimeSpan EventsInterval = TimeSpan.FromSeconds(120);

        public static readonly TimeSpan CoalesceWindow = TimeSpan.FromSeconds(2);

        internal static readonly TimeSpan MinimumDelay = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// 120 s applies only when events are enabled and health is Healthy; every other case polls
        /// every 10 s.
        /// </summary>
        public static TimeSpan IntervalFor(bool eventsEnabled, NotificationHealth health)
        {
            return eventsEnabled && health == NotificationHealth.Healthy
                ? EventsInterval
                : FallbackInterval;
        }

        // A pending request starts a new window only if the last poll began at least 2 s ago, else arrives 2 s after it began.
        public static TimeSpan NextDelay(bool pollNowRequested, TimeSpan sinceLastPollStarted, TimeSpan interval)
        {
            if (!pollNowRequested)
            {
                return interval;
            }

            // With a 10 s interval: 0.5 s since the last start gives 1.5 s; 1.95 s gives 0.05 s,
            // which is raised to the 100 ms floor; 5 s gives a negative value, which also becomes
            // 100 ms.
            TimeSpan untilCoalesced = CoalesceWindow - sinceLastPollStarted;
            if (untilCoalesced < MinimumDelay)
            {
                return MinimumDelay;
            }

            return untilCoalesced < interval ? untilCoalesced : interval;
        }

        public static NotificationHealth Evaluate(bool signedIn, bool userFolderExists, SocketMarkerState marker)
        {
            if (!signedIn)
            {
                return NotificationHealth.NotSignedIn;
            }

            // Disconnected outranks a missing folder; Absent and Unknown markers still allow
            // Healthy.
            if (marker == SocketMarkerState.Disconnected)
            {
                return NotificationHealth.SocketDisconnected;
            }

            if (!userFolderExists)
            {
                return NotificationHealth.FolderMissing;
            }

            return NotificationHealth.Healthy;
        }

        public static SocketMarkerState ParseMarker(string content)
        {
            if (content == null)
            {
                return SocketMarkerState.Absent;
            }

            // Case and surrounding whitespace are ignored, so " Connected\n" reads as Connected;
            // any other text is Unknown.
            string trimmed = content.Trim();
            if (string.Equals(trimmed, "disconnected", StringComparison.OrdinalIgnoreCase))
            {
                return SocketMarkerState.Disconnected;
            }

            if (string.Equals(trimmed, "connected", StringComparison.OrdinalIgnoreCase))
            {
                return SocketMarkerState.Connected;
            }

            return SocketMarkerState.Unknown;
        }

        public static string ReasonFor(NotificationHealth health)
        {
            // Stable lowercase codes; any value not listed maps to unknown.
            switch (health)
            {
                case NotificationHealth.Healthy:
                    return "events_healthy";
                case NotificationHealth.NotSignedIn:
                    return "not_signed_in";
                case NotificationHealth.FolderMissing:
                    return "folder_missing";
                case NotificationHealth.SocketDisconnected:
                    return "socket_disconnected";
                default:
                    return "unknown";
            }
        }
    }
}
