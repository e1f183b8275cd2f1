using System;
using System.Text.RegularExpressions;
using ExcelExtensions;

namespace AddinInterfaces.Models.Widgets
{
    /// <summary>
    /// The name a DR.METRIC formula references a metric by: a workbook name made from the metric's display name.
    /// </summary>
    public static class MetricNameToken
    {
        private const int MaxLength = 255;

        /// <summary>The display name made fit for a workbook name, or null when nothing usable is left or it reads as a cell reference.</summary>
        public static string FromDisplayName(string displayName)
        {
            var trimmed = Regex.Replace(displayName?.Trim() ?? "", @"\s+", "_").Trim('_');
            if (trimmed.Length == 0)
            {
                return null;
            }

            var token = trimmed.SafeNameForNamedRange();
            if (token.Length > MaxLength)
            {
                token = token.Substring(0, MaxLength);
            }

            // A1- or R1C1-shaped names are cell references to Excel, as are a lone R or C.
            var looksLikeCell = Regex.IsMatch(token, @"^([A-Za-z]{1,3}\d+|[Rr]\d*[Cc]\d*|[RrCc])$");
            return looksLikeCell ? null : token;
        }

        /// <summary>Names compare as Excel compares them: case does not count, blanks match nothing.</summary>
        public static bool SameName(string a, string b)
        {
            return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
                && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
