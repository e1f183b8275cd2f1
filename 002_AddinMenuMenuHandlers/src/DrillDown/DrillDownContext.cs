/*
 * Carries the state of a single drill-down operation: the call context, the worksheet receiving
 * data, the chosen template, column-name mappings and, for metric drills, the metric level,
 * widget, source template and operands. ApplyMetricEntry copies a picker entry's level, id and
 * display name into the template fields. Collections start empty rather than null, and TargetKind
 * starts at Raw, so IsMetricDrill is false until it is changed.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.ServerModels;
using Excel = Microsoft.Office.Interop.Excel;
using System.Collections.Generic;

namespace AddinMenu.MenuHandlers.DrillDown
{
    public class DrillDownContext
    {
        public AddinInterfaces.Interfaces.ICallContext Context { get; set; }
        public Excel._Worksheet DrillDownDataSheet { get; set; }
        public DrillDownModels AllModels { get; set; }
        public string TableNameDataRange { get; set; }
        public string RowName { get; set; }
        public string ValueName { get; set; }
        public string ValueAggregator { get; set; }

        public string SelectedTemplateName { get; set; }
        public int SelectedTemplateId { get; set; }
        public bool IsTemplateDrillDown { get; set; }
        public Dictionary<string, string> NormalizedColumnNames { get; set; } = new Dictionary<string, string>();
        public FavoriteDrillDown Favorite { get; set; }

        public WidgetKind TargetKind { get; set; } = WidgetKind.Raw;
        public string MetricLevel { get; set; }
        public Widget MetricWidget { get; set; }
        /// <summary>
        /// Derived on every read, so setting TargetKind to Metric is enough to switch this on.
        /// </summary>
        public bool IsMetricDrill => TargetKind == WidgetKind.Metric;

        public TemplateTable MetricSourceTemplate { get; set; }

        /// <summary>
        /// Pairs each operand's schema with the template it reads from; defaults to an empty list.
        /// </summary>
        public IReadOnlyList<(WidgetSchema Schema, TemplateTable Source)> MetricOperands { get; set; }
            = new List<(WidgetSchema Schema, TemplateTable Source)>();

        public void ApplyMetricEntry(TemplatePickerEntry entry)
        {
            this.MetricLevel = entry.MetricLevel;
            // Only the exact lowercase level "raw" counts as a template drill-down; any other
            // level, including null, sets this false.
            this.IsTemplateDrillDown = entry.MetricLevel == "raw";
            this.SelectedTemplateId = entry.Id;
            this.SelectedTemplateName = entry.DisplayName;
        }
        public bool HasFunctionWidgets { get; set; } = false;

    }

}
