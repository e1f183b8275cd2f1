/*
 * Orders a metric's operands by where their names first appear in a formula string. FirstPositions
 * HTML-decodes the formula, finds bracketed or single-quoted references and ranks each distinct
 * trimmed name by first appearance. ByFormula sorts the operands by that rank and breaks ties by
 * original index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace AddinMenu.MenuHandlers.DrillDown
{
    /// <summary>Pure, dependency-free ordering of a metric's operands as they appear in the formula
    /// (including nesting).</summary>
    public static class MetricOperandOrder
    {
        /// <summary>
        /// Both alternatives fill the same named group, so [name] and 'name' are read alike; a name
        /// cannot contain its closing delimiter.
        /// </summary>
        private static readonly Regex _reference = new Regex(@"\[(?<name>[^\]]+)\]|'(?<name>[^']+)'", RegexOptions.CultureInvariant);

        /// <summary>Returns <paramref name="operands"/> stably re-ordered by first occurrence in
        /// <paramref name="formula"/>; unmatched keep their relative order at the end. Empty or
        /// unparseable formula → returns <paramref name="operands"/> unchanged.</summary>
        public static IReadOnlyList<T> ByFormula<T>(IEnumerable<T> operands, Func<T, string> nameOf, string formula)
        {
            List<T> list = operands != null ? operands.ToList() : new List<T>();
            Dictionary<string, int> positions = FirstPositions(formula);
            // With no references or fewer than two operands there is nothing to reorder, so the
            // copied list comes back as is.
            if (positions.Count == 0 || list.Count < 2)
            {
                return list;
            }

            return list.Select((T operand, int index) => new
            {
                Operand = operand,
                Index = index,
                Rank = RankOf(positions, nameOf(operand)),
            })
            .OrderBy(o => o.Rank)
            .ThenBy(o => o.Index)
            .Select(o => o.Operand)
            .ToList();
        }

        private static int RankOf(Dictionary<string, int> positions, string name)
        {
            // Null or unknown names rank int.MaxValue and sort last; e.g. "[B]+[A]" gives B=0,
            // A=1, so A, C, B become B, A, C.
            return name != null && positions.TryGetValue(Decode(name), out int pos) ? pos : int.MaxValue;
        }

        private static Dictionary<string, int> FirstPositions(string formula)
        {
            Dictionary<string, int> positions = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(formula)) return positions;
            foreach (Match match in _reference.Matches(WebUtility.HtmlDecode(formula)))
            {
                string name = Decode(match.Groups["name"].Value);
                // Repeats keep their first rank, and positions.Count as the next rank gives
                // gapless ranks 0, 1, 2.
                if (!positions.ContainsKey(name)) positions[name] = positions.Count;
            }
            return positions;
        }

        private static string Decode(string value) => WebUtility.HtmlDecode(value ?? string.Empty).Trim();
    }
}
