using System;

namespace ExcelExtensions.FeatureFlags
{
    /// <summary>
    /// Feature-flag gate: workbooks already open when the add-in starts are taken through the open pipeline. Off until the host hands in its flag predicate.
    /// </summary>
    public static class OpenBootstrapFeatureFlags
    {
        private static Func<string, bool> _isEnabled;

        public static void Initialize(Func<string, bool> isEnabled) => _isEnabled = isEnabled;

        public static bool IsBootstrapOpenWorkbooksEnabled => _isEnabled?.Invoke("open_bootstrap_open_workbooks") ?? false;
    }
}
