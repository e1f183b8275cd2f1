using System;

namespace SyncInterfaces.Urls {
    /// <summary>
    /// Server routes, relative to the machine address the client is built with (the REST client's
    /// base address, the session's host); the machine key names the installation they are built for.
    /// </summary>
    public class BaseUrls {
        public BaseUrls(string machine) {
            Machine = machine;
        }

        public string Machine { get; }

        /// <summary>
        /// The backend's base address, set by whoever creates the application context.
        /// </summary>
        public string Host { get; set; }

        public string AddLogs => "api/sync/logs";

        public string PhysicalFilesPermissions => "api/sync/physical-permissions";

        protected static string Ids(System.Collections.Generic.IEnumerable<int> ids) => "id=" + string.Join("&id=", ids);

        protected static string CacheKeyQuery(string cacheKey) => string.IsNullOrEmpty(cacheKey) ? "" : "?cache_key=" + System.Uri.EscapeDataString(cacheKey);

        public string SyncFile(string folderId, string fileName) =>
            $"api/sync/folders/{Uri.EscapeDataString(folderId ?? "")}/files/{Uri.EscapeDataString(fileName)}";
    }
}
