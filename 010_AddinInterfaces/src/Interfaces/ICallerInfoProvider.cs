namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The TryGet methods are meant for use while a worksheet function is being evaluated.
    /// </summary>
    public interface ICallerInfoProvider
    {
        string TryGetCallingFileName();
        string TryGetCallingFileName(string queryId);
        string TryGetCallingCell();
        string TryGetCallingSheetName();

        /// <summary>
        /// defaultValue is the fallback when no cached value is available.
        /// </summary>
        object TryGetCachedValue(object defaultValue);

        void ClearCache();

        /// <summary>
        /// Remembers the file a query was made from, for a later call that cannot tell its caller.
        /// </summary>
        void AddFileToCache(string queryId, string filepath);
    }
}
