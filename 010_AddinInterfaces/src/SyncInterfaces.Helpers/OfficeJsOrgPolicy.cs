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
    }
}
