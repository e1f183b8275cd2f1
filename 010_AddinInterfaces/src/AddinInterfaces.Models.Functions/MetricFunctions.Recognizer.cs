using System.Text.RegularExpressions;

namespace AddinInterfaces.Models.Functions
{
    public static partial class MetricFunctions
    {
        /// <summary>
        /// The metric family's names after "DR." as a regex alternation (METRIC and its window
        /// forms), for the recognizers that list the data functions.
        /// </summary>
        public const string RecognizerAlternation = @"METRIC(?:\.(?:MTD|QTD|YTD|ROLLINGMONTHS|MTG|QTG|YTG))?";

        private static readonly Regex StringLiteral = new Regex("\"(?:[^\"]|\"\")*\"", RegexOptions.Compiled);
        private static readonly Regex MetricCall = new Regex(@"(?<![A-Za-z0-9_.])DR\.(?:" + RecognizerAlternation + @")\s*\(", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// True when a formula calls a metric function outside its quoted texts
        /// (=DR.METRIC(...) yes, ="DR.METRIC(" no).
        /// </summary>
        public static bool HasMetricCallOutsideText(string formula)
        {
            if (string.IsNullOrEmpty(formula))
                return false;
            return MetricCall.IsMatch(StringLiteral.Replace(formula, string.Empty));
        }
    }
}
