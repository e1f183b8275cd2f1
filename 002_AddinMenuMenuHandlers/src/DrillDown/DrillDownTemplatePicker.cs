/*
 * Turns template and metric data into ordered picker entries for a drill-down choice, and checks
 * whether two entry lists match. Build handles plain templates: it drops nulls and repeated ids,
 * sorts by name, labels clashing names with their id and works out a selected index.
 * BuildForMetric instead yields exactly two entries: a synthetic metrics table and a source table.
 * Kind, Id and MetricLevel together form the key that SameKey and SameEntries compare. The helpers
 * share one ordinal, case-insensitive comparer for name and field matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AddinMenu.MenuHandlers.DrillDown
{
    public sealed class TemplatePickerEntry
    {
        /// <summary>
        /// Plain template entry: its kind is TemplateTable, its id comes from the template (0 when
        /// the template is null), and it has no metric level.
        /// </summary>
        public TemplatePickerEntry(AddinInterfaces.Models.TemplateTable template, string displayName)
            : this(template, displayName, Talvezo.DotNet.ServerModels.WidgetKind.TemplateTable,
                  template?.Id ?? 0, null)
        {
        }

        public TemplatePickerEntry(AddinInterfaces.Models.TemplateTable template, string displayName,
            Talvezo.DotNet.ServerModels.WidgetKind kind, int id, string metricLevel)
        {
            Template = template;
            DisplayName = displayName;
            Kind = kind;
            Id = id;
            MetricLevel = metricLevel;
        }

        public AddinInterfaces.Models.TemplateTable Template { get; }
        public string DisplayName { get; }
        public Talvezo.DotNet.ServerModels.WidgetKind Kind { get; }
        public int Id { get; }
        public string MetricLevel { get; }

        public bool IsMetric => Kind == Talvezo.DotNet.ServerModels.WidgetKind.Metric;

        /// <summary>
        /// Identity ignores DisplayName and Template, so the two entries BuildForMetric makes for
        /// one metric differ only by MetricLevel, "metric" versus "raw".
        /// </summary>
        public bool SameKey(TemplatePickerEntry other)
            => other != null && Kind == other.Kind && Id == other.Id &&
               string.Equals(MetricLevel, other.MetricLevel, StringComparison.Ordinal);
    }

    public static class DrillDownTemplatePicker
    {
        /// <summary>
        /// Ordinal and case-insensitive; it is used for ambiguous-name detection, dimension
        /// de-duplication and common-field matching.
        /// </summary>
        private static readonly StringComparer _nameComparer = StringComparer.OrdinalIgnoreCase;
        private const string AmbiguousNameFormat = "{0} (#{1})";

        public const string MetricsTableLabel = "Metrics table";
        public const string SourceTableLabelFormat = "Source table: {0}";
        public const string SourceTablesLabelFormat = "Source tables: {0}";
        public const string SourceTableLabel = "Source table";
        public const string FieldsUnavailableSuffix = " (fields unavailable)";
        public const string MetricDateField = "Date";
        public const string MetricScenarioField = "Scenario";

        /// <summary>
        /// Builds the template list: every template, de-duplicated by id and deterministically
        /// ordered by name. The current selection (or else the source template) is expressed as a selected index.
        /// </summary>
        public static (IReadOnlyList<TemplatePickerEntry> Entries, int SelectedIndex) Build(
            IReadOnlyList<AddinInterfaces.Models.TemplateTable> allTemplates,
            int sourceTemplateId,
            int currentSelectionId)
        {
            var entries = new List<TemplatePickerEntry>();
            if (allTemplates == null)
            {
                return (entries, -1);
            }

            var seenIds = new HashSet<int>();
            var unique = new List<AddinInterfaces.Models.TemplateTable>(allTemplates.Count);
            foreach (var template in allTemplates)
            {
                // HashSet.Add returns false for an id already seen, so the first template with a
                // given id is kept and later ones are dropped.
                if (template != null && seenIds.Add(template.Id))
                {
                    unique.Add(template);
                }
            }
            // Sorting before labelling means that the same input always yields the same entry
            // order, and so the same SelectedIndex.
            unique.Sort(CompareForDisplay);

            var ambiguousNames = FindAmbiguousNames(unique);
            foreach (var template in unique)
            {
                var name = NameKey(template);
                // Example: "Sales" (id 12) and "sales" (id 5) compare equal by name, so the id
                // tie-break puts id 5 first. Both names count as ambiguous, giving "sales (#5)"
                // then "Sales (#12)". A unique name is shown unchanged.
                var display = FormatDisplayName(name, template.Id, ambiguousNames.Contains(name));
                entries.Add(new TemplatePickerEntry(template, display));
            }

            // The current selection wins. The source template id is used only when the current id
            // is missing or not positive, and -1 means nothing is selected.
            var selection = IndexOfId(entries, currentSelectionId);
            if (selection < 0)
            {
                selection = IndexOfId(entries, sourceTemplateId);
            }

            return (entries, selection);
        }

        /// <summary>
        /// Builds the two fixed-purpose picker entries (metrics table and source table) for a metric.
        /// </summary>
        public static (IReadOnlyList<TemplatePickerEntry> Entries, int SelectedIndex) BuildForMetric(
            AddinInterfaces.Models.WidgetSchema metric,
            AddinInterfaces.Models.TemplateTable sourceTemplate,
            IReadOnlyList<(AddinInterfaces.Models.WidgetSchema Metric, AddinInterfaces.Models.TemplateTable Table)> operands,
            string currentLevel)
        {
            var entries = new List<TemplatePickerEntry>();
            if (metric == null)
            {
                return (entries, -1);
            }

            // Index 0 is always the metrics table, keyed by the metric id with level "metric";
            // index 1 is the source entry with level "raw".
            entries.Add(new TemplatePickerEntry(
                MetricsTable(metric),
                MetricsTableLabel,
                Talvezo.DotNet.ServerModels.WidgetKind.Metric,
                metric.Id,
                "metric"));
            entries.Add(SourceEntry(metric, sourceTemplate, operands));

            // Any level that does not normalize to "raw" selects the metrics table at index 0.
            var selectedIndex = AddinInterfaces.Models.Functions.MetricDrillLevel.Normalize(currentLevel)
                == "raw" ? 1 : 0;
            return (entries, selectedIndex);
        }

        private static TemplatePickerEntry SourceEntry(
            AddinInterfaces.Models.WidgetSchema metric,
            AddinInterfaces.Models.TemplateTable sourceTemplate,
            IReadOnlyList<(AddinInterfaces.Models.WidgetSchema Metric, AddinInterfaces.Models.TemplateTable Table)> operands)
        {
            if (metric.IsCalculatedMetric)
            {
                var resolved = operands ?? new List<(AddinInterfaces.Models.WidgetSchema, AddinInterfaces.Models.TemplateTable)>();
                // Blank or null operand names are removed after ordering, so they never show in
                // the label. A null operand list is treated as empty.
                var ordered = MetricOperandOrder.ByFormula(
                        resolved.Select(o => o.Metric?.Name),
                        n => n,
                        metric.MetricFormula)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .ToList();
                // Fields count as known only when there is at least one operand and every operand
                // table has non-null Fields; a null table makes them unknown.
                var fieldsKnown = resolved.Count > 0 && resolved.All(o => o.Table?.Fields != null);
                var fields = fieldsKnown ? CommonFields(resolved.Select(o => o.Table).ToList()) : new AddinInterfaces.Models.TemplateFields();
                var detailName = ordered.Count > 0
                    ? string.Format(SourceTablesLabelFormat, string.Join(", ", ordered))
                    : SourceTableLabel;
                // With no operands, the label stays "Source table" and the fields stay empty, with
                // no suffix added. With operands Revenue and Cost and one table lacking fields,
                // the label becomes "Source tables: Revenue, Cost (fields unavailable)".
                if (!fieldsKnown && resolved.Count > 0) detailName += FieldsUnavailableSuffix;
                // The synthetic table carries the metric's id, not an operand table's id.
                var detail = new AddinInterfaces.Models.TemplateTable { Id = metric.Id, Name = detailName, Fields = fields };
                return new TemplatePickerEntry(
                    detail,
                    detailName,
                    Talvezo.DotNet.ServerModels.WidgetKind.Metric,
                    metric.Id,
                    "raw");
            }

            if (sourceTemplate != null)
            {
                return new TemplatePickerEntry(
                    sourceTemplate,
                    string.Format(SourceTableLabelFormat, sourceTemplate.Name),
                    Talvezo.DotNet.ServerModels.WidgetKind.Metric,
                    metric.Id,
                    "raw");
            }

            // No source template was supplied. A placeholder is keyed by MetricSourceTemplateId,
            // or by 0 when that is null, and has no fields.
            var sourceId = metric.MetricSourceTemplateId ?? 0;
            var fallback = new AddinInterfaces.Models.TemplateTable
            {
                Id = sourceId,
                Name = SourceTableLabel,
                Fields = new AddinInterfaces.Models.TemplateFields()
            };
            return new TemplatePickerEntry(
                fallback,
                SourceTableLabel,
                Talvezo.DotNet.ServerModels.WidgetKind.Metric,
                metric.Id,
                "raw");
        }

        /// <summary>
        /// Keeps each field of the first table whose name appears in every other table, compared
        /// case-insensitively. It keeps the first table's order and field instances and adds a
        /// repeated name only once. Every table's Fields must be non-null; SourceEntry checks this
        /// before calling.
        /// </summary>
        private static AddinInterfaces.Models.TemplateFields CommonFields(System.Collections.Generic.IReadOnlyList<AddinInterfaces.Models.TemplateTable> tables)
        {
            var common = new AddinInterfaces.Models.TemplateFields();
            if (tables.Count == 0) return common;
            var seen = new System.Collections.Generic.HashSet<string>(_nameComparer);
            foreach (var field in tables[0].Fields)
            {
                if (field == null) continue;
                if (!seen.Add(field.Name ?? string.Empty)) continue;
                var inEveryTable = tables.Skip(1).All(t => t.Fields.Any(f => f != null && _nameComparer.Equals(f.Name, field.Name)));
                if (inEveryTable) common.Add(field);
            }
            return common;
        }

        internal static AddinInterfaces.Models.TemplateTable MetricsTable(AddinInterfaces.Models.WidgetSchema metric)
        {
            // Date and Scenario always come first, with ids -1 and -2. Dimensions then take -3, -4
            // and so on, skipping blanks and names already present. Example: dimensions Region,
            // date, Product become Region -3 and Product -4, and "date" is skipped as a duplicate
            // of Date.
            var fields = new AddinInterfaces.Models.TemplateFields
            {
                new AddinInterfaces.Models.TemplateField { Id = -1, Name = MetricDateField, Type = AddinInterfaces.Models.Types.DATE_TYPE },
                new AddinInterfaces.Models.TemplateField { Id = -2, Name = MetricScenarioField, Type = AddinInterfaces.Models.Types.TEXT_TYPE }
            };
            var id = -3;
            foreach (var dimension in metric.MetricDimensions ?? new System.Collections.Generic.List<string>())
            {
                if (string.IsNullOrWhiteSpace(dimension) || fields.Any(f => _nameComparer.Equals(f.Name, dimension))) continue;
                fields.Add(new AddinInterfaces.Models.TemplateField { Id = id--, Name = dimension, Type = AddinInterfaces.Models.Types.TEXT_TYPE });
            }
            return new AddinInterfaces.Models.TemplateTable
            {
                Id = metric.Id,
                Name = MetricsTableLabel,
                Fields = fields
            };
        }

        /// <summary>
        /// Order-sensitive: the same entries in a different order do not match. Template contents
        /// are not compared, only each entry's key and display name.
        /// </summary>
        public static bool SameEntries(IReadOnlyList<TemplatePickerEntry> left, IReadOnlyList<TemplatePickerEntry> right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null || left.Count != right.Count) return false;
            for (var i = 0; i < left.Count; i++)
            {
                if (!left[i].SameKey(right[i]) || !string.Equals(left[i].DisplayName, right[i].DisplayName, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        internal static string FormatDisplayName(string name, int templateId, bool isAmbiguous)
            => isAmbiguous ? string.Format(AmbiguousNameFormat, name, templateId) : name;

        private static HashSet<string> FindAmbiguousNames(List<AddinInterfaces.Models.TemplateTable> templates)
        {
            var seen = new HashSet<string>(_nameComparer);
            var ambiguous = new HashSet<string>(_nameComparer);
            foreach (var template in templates)
            {
                var name = NameKey(template);
                if (!seen.Add(name))
                {
                    ambiguous.Add(name);
                }
            }
            return ambiguous;
        }

        private static string NameKey(AddinInterfaces.Models.TemplateTable template)
            => template.Name ?? string.Empty;

        private static int CompareForDisplay(AddinInterfaces.Models.TemplateTable a, AddinInterfaces.Models.TemplateTable b)
        {
            // Sorting uses the current culture while ambiguity uses the ordinal comparer; both
            // ignore case.
            var byName = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            // Tie-break on id keeps the order deterministic.
            return byName == 0 ? a.Id.CompareTo(b.Id) : byName;
        }

        private static int IndexOfId(List<TemplatePickerEntry> entries, int id)
        {
            // Ids of zero or below never match, so an absent id passed as 0 selects nothing.
            // Otherwise the first entry whose template id matches is returned.
            if (id <= 0)
            {
                return -1;
            }
            for (var i = 0; i < entries.Count; i++)
            {
                if (entries[i].Template.Id == id)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
