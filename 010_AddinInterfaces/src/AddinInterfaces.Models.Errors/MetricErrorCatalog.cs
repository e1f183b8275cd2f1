/*
 * Maps metric error codes, matched case-insensitively, to card texts, a resolver name and whether
 * the server's message is kept. Every code lookup goes through Find, which gives null for a null,
 * empty or unlisted code. Get and RowEntryCode fall back to the INTERNAL_ERROR entry, while
 * IsListed and KeepsServerMessage report the miss. ForResolver maps a resolver name back to its
 * entry, and WindowDisplayName formats window aggregation names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models.Errors
{
    /// <summary>
    /// The error codes a metric response carries, with the card texts and the resolver of each.
    /// An unlisted code reads as INTERNAL_ERROR.
    /// </summary>
    public static class MetricErrorCatalog
    {
        /// <summary>
        /// Several entries share this resolver, so ForResolver returns null for it rather than one
        /// arbitrary entry.
        /// </summary>
        private const string Generic = "GenericAPIError";

        /// <summary>
        /// ForResolver takes the first entry with a matching resolver name, and each non-generic
        /// resolver appears once here. Get's fallback needs INTERNAL_ERROR to stay in this list.
        /// </summary>
        private static readonly List<MetricErrorInfo> Entries = new List<MetricErrorInfo>
        {
            Entry("METRIC_NOT_FOUND", "Metric deleted", "The metric no longer exists.", "MetricDeleted"),
            Entry("ACCESS_DENIED", "No access to metric", "You have no permission to read this metric.", "MetricAccessDenied"),
            Entry("RANGE_NOT_SUPPORTED_IN_WINDOW", "Range not supported", "This date range is not supported for the metric's window.", "MetricUnsupportedWindow"),
            Entry("INVALID_DIMENSION", "Invalid dimension", "A dimension in the formula does not belong to the metric.", "MetricInvalidDimension", true),
            Entry("METRICS_NOT_ENABLED", "Metrics not enabled", "Metrics are not enabled for your organisation.", "MetricsNotEnabled"),
            Entry("OPERAND_UNRESOLVED", "Operand unresolved", "A metric this metric is built from could not be resolved.", "MetricOperandUnresolved", true),
            Entry("NOT_A_METRIC", "Not a metric", "The name does not refer to a metric.", Generic),
            Entry("PLACEHOLDER_NOT_REPLACED", "Placeholder not replaced", "A placeholder in the formula has no value.", Generic),
            Entry("INTERNAL_ERROR", "Metric error", "The metric could not be calculated.", Generic),
        };

        /// <summary>
        /// keepsServerMessage defaults to false; only INVALID_DIMENSION and OPERAND_UNRESOLVED set
        /// it.
        /// </summary>
        private static MetricErrorInfo Entry(string code, string header, string description, string resolver, bool keepsServerMessage = false)
            => new MetricErrorInfo { Code = code, Header = header, Description = description, ResolverName = resolver, KeepsServerMessage = keepsServerMessage };

        /// <summary>
        /// "metric_not_found" finds METRIC_NOT_FOUND; a null or empty code returns null without
        /// scanning.
        /// </summary>
        private static MetricErrorInfo Find(string code)
            => string.IsNullOrEmpty(code) ? null : Entries.FirstOrDefault(e => string.Equals(e.Code, code, StringComparison.OrdinalIgnoreCase));

        public static bool IsListed(string code) => Find(code) != null;

        /// <summary>
        /// An unlisted code such as "TIMEOUT" gets the INTERNAL_ERROR entry, so this is non-null
        /// while that entry exists.
        /// </summary>
        public static MetricErrorInfo Get(string code) => Find(code) ?? Find("INTERNAL_ERROR");

        /// <summary>
        /// Unlisted codes give false, the same answer as their INTERNAL_ERROR fallback.
        /// </summary>
        public static bool KeepsServerMessage(string code) => Find(code)?.KeepsServerMessage ?? false;

        /// <summary>The entry a resolver shows; the generic resolver has none of its own.</summary>
        public static MetricErrorInfo ForResolver(string resolverName)
            => resolverName == Generic ? null : Entries.FirstOrDefault(e => e.ResolverName == resolverName);

        /// <summary>The catalog code of a row's error code: listed codes stay, others read as INTERNAL_ERROR.</summary>
        public static string RowEntryCode(string rowErrorCode) => Get(rowErrorCode).Code;

        /// <summary>The display name of a window aggregation (ytd -> "YTD", rolling_12 -> "Rolling 12").</summary>
        public static string WindowDisplayName(string aggType)
        {
            if (string.IsNullOrEmpty(aggType))
            {
                // A null or empty name comes back unchanged.
                return aggType;
            }
            // Underscores and spaces both split, and repeated separators leave no empty words:
            // "rolling__12" gives two words, while "__" gives none and joins to "".
            var words = aggType.Split(new[] { '_', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A single word of up to three letters reads as an acronym ("ytd" -> "YTD"). Otherwise
            // the first word is capitalised and the rest lowercased: "rolling" -> "Rolling",
            // "ytd_x" -> "Ytd x".
            return words.Length == 1 && words[0].Length <= 3
                ? words[0].ToUpperInvariant()
                : string.Join(" ", words.Select((w, i) => i == 0 ? char.ToUpperInvariant(w[0]) + w.Substring(1).ToLowerInvariant() : w.ToLowerInvariant()));
        }
    }
}
