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
    }
}
