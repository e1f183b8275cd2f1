/*
 * Decides whether to open the agent announcement in the external app, and sends the open command
 * when the seen mark is empty. The flag is checked once. Each attempt then reads the seen mark
 * again, stops if the mark is set or cannot be read, re-checks the session, and sends a command
 * with a new client id under a reply timeout. Only an "agentAnnouncementUnavailable" reply leads
 * to another attempt, after a wait through the delay delegate. The result reports whether any
 * command went out, including when a later step throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using DotNetUtils;

namespace AddinManagers.Managers
{
    // Every step defends itself: any failure is logged and swallowed.
    public static class AgentAnnouncementCheck
    {
        /// <summary>
        /// With the loop's "&lt;=" test this gives four attempts: attempt 0 runs at once and
        /// attempts 1 to 3 each wait RetryInterval first. The worst case is 30 seconds of waiting
        /// plus the reply times.
        /// </summary>
        public const int MaxRetries = 3;
        public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(10);

        // True when the announcement command was sent in this session.
        public static async Task<bool> RunAsync(
            Func<bool> isFlagEnabled,
            IPersonalConfigManager personalConfig,
            IExternalAppAPI externalApp,
            TimeSpan replyTimeout,
            Func<bool> isSessionActive = null,
            Func<TimeSpan, Task> delay = null)
        {
            // Declared outside the try so the catch can still return true when a command was sent
            // before a later step threw.
            var written = false;
            try
            {
                // A delegate that throws, or a null delegate, counts as disabled here. No command
                // is sent and the session delegates are never used.
                if (!IsFlagEnabled(isFlagEnabled))
                {
                    return false;
                }

                // Production defaults: an active session and a real clock wait.
                isSessionActive = isSessionActive ?? (() => true);
                delay = delay ?? (interval => Task.Delay(interval));

                for (int attempt = 0; attempt <= MaxRetries; attempt++)
                {
                    if (attempt > 0)
                    {
                        await delay(RetryInterval);

                        // A logout while the wait is in progress ends the duties.
                        if (!isSessionActive())
                        {
                            LogHelper.Info($"[{nameof(AgentAnnouncementCheck)}] session ended; no retry");
                            return written;
                        }
                    }

                    // Read again on every attempt, so a mark written between attempts stops the
                    // retries before another command is sent.
                    if (!personalConfig.TryGetFresh("dr_addin_agent_announcement_seen", out var mark))
                    {
                        LogHelper.Info($"[{nameof(AgentAnnouncementCheck)}] could not read the seen mark; no announcement");
                        return written;
                    }
                    // Any non-empty mark counts as seen, whatever its value. An empty or null mark
                    // lets the attempt go on.
                    if (!string.IsNullOrEmpty(mark))
                    {
                        // Already seen.
                        return written;
                    }

                    // A logout during the mark read ends the duties before the
                    // command is issued.
                    if (!isSessionActive())
                    {
                        LogHelper.Info($"[{nameof(AgentAnnouncementCheck)}] session ended during the mark read; no command");
                        return written;
                    }

                    // The source cancels its token once replyTimeout has passed. The using block
                    // disposes the source at the end of each attempt, so every retry gets a fresh
                    // timeout.
                    using (var cancellation = new CancellationTokenSource(replyTimeout))
                    {
                        // A new GUID for each attempt, so retries never reuse a client id. It is
                        // logged next to the reply for matching.
                        var clientId = Guid.NewGuid().ToString();
                        var reply = await externalApp.OpenAgentAnnouncement(
                            new AgentAnnouncementModel(clientId),
                            cancellation.Token);
                        // Set only after the await returns, so a call that throws leaves written
                        // at its earlier value.
                        written = true;
                        LogHelper.Info($"[{nameof(AgentAnnouncementCheck)}] attempt={attempt + 1} guid={clientId} reply={reply?.Command ?? "none"}");

                        // A null reply, or any command other than "agentAnnouncementUnavailable",
                        // ends the check. Only that one reply loops back for another wait.
                        if (reply?.Command != "agentAnnouncementUnavailable")
                        {
                            return written;
                        }
                        // Announcement unavailable -> attempt again.
                    }
                }
                // Reached only after all four attempts got "agentAnnouncementUnavailable", so
                // written is true here.
                return written;
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                LogHelper.Warn($"[{nameof(AgentAnnouncementCheck)}] failed: {ex.GetType().Name}");
                return written;
            }
        }

        private static bool IsFlagEnabled(Func<bool> isFlagEnabled)
        {
            try
            {
                return isFlagEnabled();
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"[{nameof(AgentAnnouncementCheck)}] flag read failed: {ex.GetType().Name}");
                return false;
            }
        }
    }
}
