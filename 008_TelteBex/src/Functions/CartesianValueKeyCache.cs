using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace TelteBex
{
    /// <summary>
    /// The value keys of a call's split parameters: every combination of their values (one value
    /// of each list, in order), joined by the separator; one empty key when there are none. Cached by the lists' contents until
    /// NewCustomFunctions.ClearCache.
    /// </summary>
    public static class CartesianValueKeyCache
    {
        private static readonly ConcurrentDictionary<string, string[]> _cache = new ConcurrentDictionary<string, string[]>();

        public static string[] GetOrAddValueKeys(List<List<string>> splitValues, string separator)
        {
            // \u001f/\u001e keep "a_b" + "c" apart from "a" + "b_c" in the cache key.
            var cacheKey = separator + "\u001e" + string.Join("\u001e", splitValues.Select(list => string.Join("\u001f", list)));
            return _cache.GetOrAdd(cacheKey, _ => Combine(splitValues, separator));
        }

        public static void Clear() => _cache.Clear();

        private static string[] Combine(List<List<string>> splitValues, string separator)
        {
            IEnumerable<string> keys = new[] { string.Empty };
            bool first = true;
            foreach (var values in splitValues)
            {
                var current = values;
                bool isFirst = first;
                keys = keys.SelectMany(prefix => current.Select(v => isFirst ? v : prefix + separator + v)).ToList();
                first = false;
            }

            // No split parameters: one combination, the empty key.
            return keys.ToArray();
        }
    }
}
