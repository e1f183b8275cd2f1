namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// An object that can be kept in a cache under its key.
    /// </summary>
    public interface ICacheable
    {
        string CacheKey { get; }
    }
}
