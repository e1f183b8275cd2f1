/*
 * Reads cache_key from a possibly null CacheKey, giving an empty string for a null CacheKey.
 */
namespace DotNetUtils
{
    public class CacheKey
    {
        public string cache_key { get; set; }
    }

    public static class CacheKeyHelpers
    {
        public static string CacheKeyOrEmpty(this CacheKey k)
        {
            return k == null ? "" : k.cache_key;
        }
    }
}
