using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AddinInterfaces.Models.Functions
{
    /// <summary>The metric worksheet functions: DR.METRIC and its window forms (DR.METRIC.YTD ...).</summary>
    public static partial class MetricFunctions
    {
        public const string Metric = "DR.METRIC";

        /// <summary>True for a metric function's name, with or without its opening parenthesis.</summary>
        public static bool IsMetricFunction(string name)
        {
            var n = name?.Trim().TrimEnd('(');
            return !string.IsNullOrEmpty(n) && (n.Equals(Metric, StringComparison.OrdinalIgnoreCase)
                || n.StartsWith(Metric + ".", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The matches of a function recognizer pattern in a formula; none for a null formula.</summary>
        public static IEnumerable<Match> FunctionLookupMatches(this string formula, string recognizerRegEx)
        {
            return Regex.Matches(formula ?? string.Empty, recognizerRegEx).Cast<Match>();
        }

        /// <summary>The formula that reads a metric through the workbook name it is registered under.</summary>
        public static string InsertFormula(string token) => "=" + Metric + "(" + token + ")";
        /// <summary>True for a formula that calls a DR. worksheet function anywhere outside its quoted texts.</summary>
        public static bool IsDrFormula(string formula)
        {
            if (string.IsNullOrWhiteSpace(formula) || !formula.TrimStart().StartsWith("="))
                return false;
            var unquoted = Regex.Replace(formula, "\"[^\"]*\"", "\"\"");
            return Regex.IsMatch(unquoted, @"(?<![A-Za-z0-9_.])DR\.[A-Za-z][A-Za-z0-9_.]*\s*\(", RegexOptions.IgnoreCase);
        }

        /// <summary>True when the formula is exactly one metric call: "=DR.METRIC...(...)" with nothing before or after it.</summary>
        public static bool IsSingleMetricCall(string formula)
        {
            return CallArguments(formula) != null;
        }

        /// <summary>
        /// The formula with the metric call's first argument (the metric) replaced by the workbook name
        /// it is registered under. False when there is no token or the formula is not a single metric call.
        /// </summary>
        public static bool TryWithToken(string formula, string token, out string result)
        {
            result = null;
            var args = CallArguments(formula, out string name);
            if (string.IsNullOrWhiteSpace(token) || args == null)
                return false;
            if (args.Count == 0)
                args.Add(token);
            else
                args[0] = token;
            result = "=" + name + "(" + string.Join(",", args) + ")";
            return true;
        }

        /// <summary>The top-level arguments of a single metric call, trimmed; null when the formula is not one.</summary>
        public static List<string> CallArguments(string formula) => CallArguments(formula, out _);

        private static List<string> CallArguments(string formula, out string name)
        {
            name = null;
            var text = formula?.Trim();
            if (string.IsNullOrEmpty(text) || text[0] != '=')
                return null;
            int open = text.IndexOf('(');
            if (open < 0 || !IsMetricFunction(text.Substring(1, open - 1)))
                return null;
            name = text.Substring(1, open - 1).Trim();

            var args = new List<string>();
            int depth = 0, start = open + 1;
            bool quoted = false;
            for (int i = open; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"') { quoted = !quoted; continue; }
                if (quoted) continue;
                if (c == '(') depth++;
                else if (c == ')' && --depth == 0)
                {
                    // The call must end the formula.
                    if (i != text.Length - 1)
                        return null;
                    var last = text.Substring(start, i - start).Trim();
                    if (last.Length > 0 || args.Count > 0)
                        args.Add(last);
                    return args;
                }
                else if (c == ',' && depth == 1)
                {
                    args.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            return null;
        }
    }
}
