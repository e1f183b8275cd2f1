using System.Collections;

namespace DotNetUtils
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// The value under key, or defaultValue when the key is missing.
        /// </summary>
        public static object GetValueOrDefault(this IDictionary dictionary, object key, object defaultValue)
        {
            return dictionary.Contains(key) ? dictionary[key] : defaultValue;
        }
    }
}
