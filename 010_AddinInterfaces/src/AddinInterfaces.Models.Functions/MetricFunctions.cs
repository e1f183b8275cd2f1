using System;

namespace AddinInterfaces.Models.Functions
{
    /// <summary>The metric worksheet functions: DR.METRIC and its window forms (DR.METRIC.YTD ...).</summary>
    public static class MetricFunctions
    {
        public const string Metric = "DR.METRIC";

        /// <summary>True for a metric function's name, with or without its opening parenthesis.</summary>
        public static bool IsMetricFunction(string name)
        {
            var n = name?.Trim().TrimEnd('(');
            return !string.IsNullOrEmpty(n) && (n.Equals(Metric, StringComparison.OrdinalIgnoreCase)
                || n.StartsWith(Metric + ".", StringComparison.OrdinalIgnoreCase));
        }
    }
}
