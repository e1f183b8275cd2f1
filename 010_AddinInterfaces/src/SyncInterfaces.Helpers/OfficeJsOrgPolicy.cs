using SyncInterfaces.Models;

namespace SyncInterfaces.Helpers
{
    /// <summary>
    /// An organisation that works with the Office.js add-in only: its session carries the
    /// feature below, and the COM add-in then submits nothing (submit and download buttons are
    /// off, an upload fails at once with a message).
    /// </summary>
    public static class OfficeJsOrgPolicy
    {
        public const string OfficeJsOnlyFeature = "office_js_org";

        public static bool BlocksComAddin(ConfigSettings settings)
            => settings?.HasFeatureFlag(OfficeJsOnlyFeature) == true;

        /// <summary>An Office.js-only organisation is told, on opening one of its files, that this add-in submits nothing.</summary>
        public static bool ShouldWarnOnOpen(ConfigSettings settings, System.Func<bool> isEligible)
            => BlocksComAddin(settings) && (isEligible?.Invoke() ?? false);

        /// <summary>Any other organisation may be invited to switch to Office.js on opening one of its files.</summary>
        public static bool ShouldInviteOnOpen(ConfigSettings settings, System.Func<bool> isEligible)
            => settings != null && !BlocksComAddin(settings) && (isEligible?.Invoke() ?? false);
    }
}
