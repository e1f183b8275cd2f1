using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ExcelExtensions
{
    /// <summary>
    /// Builds the RefersTo text of names that hold several areas ("=Sheet1!$A$1,Sheet1!$C$3").
    /// </summary>
    public static class NameRangeHelper
    {
        /// <summary>
        /// Drops the areas that no longer refer to cells (#REF!), those of the sheet
        /// <paramref name="worksheetName"/> included; the rest keeps its order.
        /// </summary>
        public static string CleanRefersToFromUndefinedRef(string refersTo, string worksheetName)
        {
            if (string.IsNullOrWhiteSpace(refersTo))
            {
                return refersTo;
            }

            var areas = Areas(refersTo).Where(a => !a.Contains("#REF!")).ToList();
            return areas.Count == 0 ? string.Empty : "=" + string.Join(",", areas);
        }

        /// <summary>
        /// The areas of <paramref name="refersTo"/> followed by those of <paramref name="refersToList"/>
        /// not already in it; empty when there is none.
        /// </summary>
        public static string CreateRefersToFromSeveralRefersTos(string refersTo, IEnumerable<string> refersToList)
        {
            var areas = new List<string>();
            foreach (var area in Areas(refersTo).Concat((refersToList ?? Enumerable.Empty<string>()).SelectMany(Areas)))
            {
                if (!areas.Contains(area))
                {
                    areas.Add(area);
                }
            }

            return areas.Count == 0 ? string.Empty : "=" + string.Join(",", areas);
        }

        /// <summary>The text made fit for a name: what is no letter, digit, '_' or '.' becomes '_'; a leading digit gets a '_' before it.</summary>
        public static string SafeNameForNamedRange(this string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            var safe = Regex.Replace(s, @"[^\w.]", "_");
            return char.IsDigit(safe[0]) ? "_" + safe : safe;
        }

        private static IEnumerable<string> Areas(string refersTo)
        {
            if (string.IsNullOrWhiteSpace(refersTo))
            {
                yield break;
            }

            var text = refersTo.Trim().TrimStart('=');
            int start = 0;
            bool quoted = false;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && text[i] == '\'')
                {
                    quoted = !quoted;
                }
                else if (i == text.Length || (text[i] == ',' && !quoted))
                {
                    var area = text.Substring(start, i - start).Trim();
                    if (area.Length > 0)
                    {
                        yield return area;
                    }

                    start = i + 1;
                }
            }
        }
    }
}
