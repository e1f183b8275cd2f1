/*
 * Extension helpers over collections: splitting and de-duplicating strings, adding only missing
 * items, lazy paging, removing dictionary entries by key prefix, draining concurrent bags, sorting
 * key arrays with a custom comparer, and enumerating every combination across lists. Each method
 * works on the collection passed in, and none keeps state between calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DotNetUtils
{
    public static class CollectionUtils
    {
        /// <summary>
        /// True for null or for a collection with no items (called plainly, not as an extension, so it
        /// does not clash with EnumerableExtensions.IsNullOrEmpty).
        /// </summary>
        public static bool IsNullOrEmpty<T>(IEnumerable<T> collection)
        {
            return collection == null || !collection.Any();
        }

        public static IEnumerable<string> SplitAndMergeUnique(this IEnumerable<string> collection, char separator)
        {
            // Flattens every split piece into one sequence and keeps the first of each duplicate,
            // e.g. {"a,b","b,c"} gives a, b, c; adjacent separators yield empty strings, which are
            // kept.
            return collection.SelectMany(b => b.Split(separator)).Distinct();
        }

        public static IEnumerable<string> SplitAndMergeUnique(this IEnumerable<object> collection, char separator)
        {
            return collection.Select(b => b.ToString()).SplitAndMergeUnique(separator);
        }

        public static IEnumerable<string> SplitAndMergeUnique(this IEnumerable<object> collection, string separator)
        {
            // Only the first character of separator is used.
            return collection.Select(b => b.ToString()).SplitAndMergeUnique(separator[0]);
        }

        public static void AddIfNotExists<T>(this ICollection<T> collection, T item)
        {
            if (!collection.Contains(item))
                collection.Add(item);
        }

        /// <summary>
        /// An existing key keeps its value and the new item is ignored.
        /// </summary>
        public static void AddIfNotExists<T>(this Dictionary<string, T> dic, string key, T item)
        {
            if (!dic.ContainsKey(key))
                dic.Add(key, item);
        }

        public static void AddIfNotExists<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.AddIfNotExists(item);
        }

        public static IEnumerable<IEnumerable<T>> Page<T>(this IEnumerable<T> source, int pageSize)
        {
            // The source is enumerated once, and each page is filled eagerly before it is handed
            // out read-only, e.g. 5 items with pageSize 2 give [1,2], [3,4], [5]. The current item
            // is added before the size check, so a pageSize of 0 or 1 yields one item per page.
            using (var enumerator = source.GetEnumerator())
                while (enumerator.MoveNext())
                {
                    var list = new List<T>(pageSize) {enumerator.Current};
                    while (list.Count < pageSize && enumerator.MoveNext())
                        list.Add(enumerator.Current);
                    yield return new ReadOnlyCollection<T>(list);
                }
        }

        public static void RemoveStartsWith<T>(this ConcurrentDictionary<string, T> dictionary,
            string startsWith, Action<T> afterRemove = null)
        {
            // Matching keys are copied to a list first, so entries can be removed without changing
            // the collection being enumerated; afterRemove then receives each removed value.
            dictionary.Keys.Where(k => k.StartsWith(startsWith))
                .ToList().ForEach(k =>
                {
                    var val = dictionary[k];
                    dictionary.TryRemove(k, out _);
                    afterRemove?.Invoke(val);
                });
        }

        public static void RemoveStartsWith<T>(this Dictionary<string, T> dictionary,
            string startsWith, Action<T> afterRemove = null)
        {
            dictionary.Keys.Where(k => k.StartsWith(startsWith))
                .ToList().ForEach(k =>
                {
                    var val = dictionary[k];
                    dictionary.Remove(k);
                    afterRemove?.Invoke(val);
                });
        }

        public static void AddRange<T>(this ConcurrentBag<T> @this, IEnumerable<T> toAdd)
        {
            foreach (var element in toAdd)
            {
                @this.Add(element);
            }
        }

        public static void ClearConcurrentBag<T>(this ConcurrentBag<T> @this)
        {
            while (@this.TryTake(out _))
            {
            }
        }

        public static void Sort2ArraysIgnoreEmpty(string[] keys, object[] values)
        {
            // Reorders values in step with keys, so values[i] stays paired with keys[i].
            Array.Sort(keys, values, Comparer<string>.Create((x, y) =>
                x.StringComparerIgnoreEmptyWhitespace(y, StringComparison.InvariantCultureIgnoreCase)));
        }

        public static void SortArraysIgnoreEmpty(string[] keys)
        {
            Array.Sort(keys, Comparer<string>.Create((x, y) =>
                x.StringComparerIgnoreEmptyWhitespace(y, StringComparison.InvariantCultureIgnoreCase)));
        }

        public static IEnumerable<List<T>> CartesianProduct<T>(
            IEnumerable<List<T>> lists)
        {
            // Treats each combination index as a mixed-radix number, with the first list as the
            // most significant digit. For lists [a,b] and [x,y,z], MAX_I is 6. For i = 4, d
            // becomes 3 and 4/3%2 = 1 picks b; then d becomes 1 and 4%3 = 1 picks y, giving (b,y).
            // Any empty list makes MAX_I 0, so nothing is yielded, and no lists at all yield one
            // empty list.
            var MAX_I = lists.Select(l => (ulong) l.Count)
                .Aggregate(1UL, (a, b) => a * b);
            for (ulong i = 0; i < MAX_I; i++)
            {
                var result = new List<T>();

                var d = MAX_I;
                foreach (var list in lists)
                {
                    var l = (ulong) list.Count;
                    d /= l;
                    var r = i / d % l;
                    result.Add(list[(int) r]);
                }

                yield return result;
            }
        }
    }
}
