/*
 * Encodes and decodes a header-cell token of the form Kind:metric:<level> and uses it to retag a
 * favorite drill-down. MetricToken builds the token, and Parse recognises only the metric kind.
 * Apply writes the parsed kind and target onto the favorite and, for metrics, moves the template
 * id into MetricId.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.Functions;
using System;

namespace AddinMenu.MenuHandlers.DrillDown
{
    public static class DrillDownFavoriteHeader
    {
        private const string Prefix = "Kind:";

        public static string MetricToken(string level)
        {
            return Prefix + "metric:" + MetricDrillLevel.Normalize(level);
        }

        // Kind, Target — null Kind for a plain header cell.
        public static (string Kind, string Target) Parse(string headerCell)
        {
            if (string.IsNullOrWhiteSpace(headerCell) ||
                !headerCell.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                return (null, null);
            }

            // With "Kind:metric:Q" the split gives ["metric", "Q"], so the target is the
            // normalized "Q"; any further segments are ignored.
            var parts = headerCell.Substring(Prefix.Length).Split(':');
            if (parts.Length < 2 || !string.Equals(parts[0], "metric", StringComparison.OrdinalIgnoreCase))
            {
                return (null, null);
            }

            // The kind comes back as lowercase "metric" even if the header used another casing.
            return ("metric", MetricDrillLevel.Normalize(parts[1]));
        }

        // Stamps Kind / Target onto the favorite and, for metrics, carries
        // the numeric id as MetricId.
        public static void Apply(FavoriteDrillDown favorite, string headerCell)
        {
            var (kind, target) = Parse(headerCell);

            favorite.Kind = kind;
            favorite.Target = target;
            // Non-metric headers still overwrite Kind and Target with null.
            if (kind != "metric")
            {
                return;
            }

            // The id held in TemplateId is treated as the metric id, so the template fields are
            // reset.
            favorite.MetricId = favorite.TemplateId;
            favorite.TemplateId = 0;
            favorite.IsTemplateDrillDown = false;
        }
    }
}
