using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Shared wording for the filter-state agent commands.
    /// </summary>
    internal static class AgentFilterRefresh
    {
        /// <summary>
        /// Partial-apply hint surfaced by the filter-mutating commands' results when the refresh
        /// was skipped (refresh:false).
        /// </summary>
        public const string SkippedHint = "refresh was skipped (refresh:false) — the change is stored but values are not recalculated yet; run refresh_ribbon once when you have finished this batch of filter changes";
        // Shared "applied but refresh failed" wording for degraded results.
        public const string RefreshFailedError = "the change was applied but the refresh did not complete — values may be stale, so re-read anything you rely on";
    }
}
