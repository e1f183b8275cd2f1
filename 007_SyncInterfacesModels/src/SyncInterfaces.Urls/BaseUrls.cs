namespace SyncInterfaces.Urls
{
    /// <summary>
    /// Base of the route builders. Routes are relative to the REST client's base address (the
    /// session's host); the machine key names the add-in installation the routes are built for.
    /// </summary>
    public class BaseUrls
    {
        public BaseUrls(string machine)
        {
            Machine = machine;
        }

        public string Machine { get; }

        /// <summary>
        /// The backend's base address, set by whoever creates the application context.
        /// </summary>
        public string Host { get; set; }

        protected static string Ids(System.Collections.Generic.IEnumerable<int> ids) => "id=" + string.Join("&id=", ids);

        protected static string CacheKeyQuery(string cacheKey) => string.IsNullOrEmpty(cacheKey) ? "" : "?cache_key=" + System.Uri.EscapeDataString(cacheKey);
    }
}
