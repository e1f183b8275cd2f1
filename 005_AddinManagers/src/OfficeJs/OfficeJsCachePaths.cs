using System;
using System.IO;

namespace AddinManagers.OfficeJs
{
    /// <summary>
    /// Per-user path of the cache where Office JS custom-function add-ins land on disk.
    /// </summary>
    public static class OfficeJsCachePaths
    {
        private const string CustomFunctionsRelativePath = @"Microsoft\Office\16.0\Wef\CustomFunctions";

        // one per user profile
        public static string CustomFunctionsRoot()
        {
            // Resolved from the current user's local application data, so each profile has its own
            // cache.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                CustomFunctionsRelativePath);
        }
    }
}
