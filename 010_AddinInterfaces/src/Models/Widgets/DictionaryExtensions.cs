/*
 * Builds a new dictionary of the receiver's type from the receiver and then each of the others,
 * writing only to the new one.
 */
using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models.Widgets
{
    public static class DictionaryExtensions
    {
        public static T MergeLeft<T, K, V>(this T me, params IDictionary<K, V>[] others)
            where T : IDictionary<K, V>, new ()
        {
            var newMap = new T();
            foreach (var src in new List<IDictionary<K, V>> { me }.Concat(others))
            {
                foreach (var p in src)
                {
                    // Indexer assignment lets a later source win on a duplicate key, e.g. me {a:1}
                    // and other {a:2} give {a:2}.
                    newMap[p.Key] = p.Value;
                }
            }
            return newMap;
        }
    }
}
