using System.Collections.Generic;
using System.Linq;

namespace DotNetUtils
{
    /// <summary>
    /// IsNullOrEmpty as an extension of strings and of collections, beside StringUtils.IsNullOrWhiteSpace;
    /// the add-ins call it on tag texts, shape lists and name sets, and it stood nowhere.
    /// </summary>
    public static class EmptyExtensions
    {
        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }
    }
}
