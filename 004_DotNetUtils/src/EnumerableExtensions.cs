using System;
using System.Collections.Generic;
using System.Linq;

namespace DotNetUtils
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Keeps the first item of each key, in order.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (var item in source)
            {
                if (seen.Add(keySelector(item)))
                {
                    yield return item;
                }
            }
        }
    }
}
