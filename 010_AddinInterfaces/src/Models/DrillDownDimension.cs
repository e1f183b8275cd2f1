/*
 * Describes the dimension values a user drills by, and groups them into sets. Each
 * DrillDownDimension names a field and the value picked. SourceValue turns a date value held as
 * text into a Unix timestamp, or into the Null or Blank markers. DrillDownDimensions groups
 * dimensions by drill id, or by drill id and widget, and reports the aggregator of its first
 * entry. DrillDownDataWidget gathers a widget together with its dimension sets and metric cells.
 */
using DotNetUtils;
using Newtonsoft.Json;
using SyncInterfaces.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using AddinInterfaces.Models.Widgets;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class DrillDownDimension
    {
        [DataMember(Name = "field")]
        public int Field { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "value")]
        public object Value { get; set; }

        /// <summary>
        /// WidgetId, TemplateId, AggType and DrillId carry no DataMember, so under the data
        /// contract they are not read from JSON and must be set by code.
        /// </summary>
        public int WidgetId { get; set; }
        public int TemplateId { get; set; }
        public string AggType { get; set; }

        public long DrillId { get; set; }

        /// <summary>The filter the dimension is drilled by: its field id as text and its name.</summary>
        public string FilterId => Field.ToString();
        public string FilterName => Name;

        /// <summary>
        /// The value as handed to server filters: null becomes the Null marker, date text becomes a
        /// timestamp, and anything else passes through unchanged.
        /// </summary>
        public object SourceValue
        {
            get
            {
                if (this.Value == null)
                {
                    return DataProcessingExtensions.Null;
                }

                if (Types.IsDate(this.Type) && this.Value is string)
                {
                    var val = this.Value.ToString();

                    if (DataProcessingExtensions.IsNullString(val))
                        return DataProcessingExtensions.Null;

                    try
                    {
                        // The text is parsed as a double in the current culture and read as an OLE
                        // Automation date. Its ticks are then relabelled as UTC, so no local
                        // offset shifts the timestamp.
                        var d = DateTime.FromOADate(double.Parse(val));

                        return DateUtils.UnixTimestampLong(new DateTime(d.Ticks, DateTimeKind.Utc));
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"IsDate {this.Type}, Value {this.Value}");
                    }
                    // Date text that fails to parse logs a warning and yields the Blank marker
                    // instead of throwing.
                    return DataProcessingExtensions.Blank;

                }

                return this.Value;
            }
        }
    }

    public class DrillDownDataWidget
    {
        public Widget Widget { get; set; }
        public List<DrillDownDimensions> Dims { get; set; } = new List<DrillDownDimensions>();

        /// <summary>A metric's query and the cells ("Sheet!A1") that share it.</summary>
        public AddinInterfaces.Models.Functions.FunctionDataQuery MetricQuery { get; set; }
        public List<string> MetricCells { get; set; } = new List<string>();
    }

    [DataContract]
    public class DrillDownDimensions : List<DrillDownDimension>
    {
        public DrillDownDimensions()
        {
        }

        public DrillDownDimensions(IEnumerable<DrillDownDimension> list) : base(list)
        {
        }

        /// <summary>
        /// Splits the list into one DrillDownDimensions per distinct DrillId, keyed by that id,
        /// keeping the order within each group.
        /// </summary>
        public Dictionary<long, DrillDownDimensions> GroupByDrillId()
        { 
            return this.GroupBy(x => x.DrillId).ToDictionary(y => y.Key, value => new DrillDownDimensions(value.Select(i => i)));
        }

        public Dictionary<string, DrillDownDimensions> GroupByDrillIdAndWidget()
        {
            // Key example: DrillId 7 with WidgetId 12 gives "7_12".
            return this.GroupBy(x => new { x.DrillId, x.WidgetId }). ToDictionary(y => $"{y.Key.DrillId}_{y.Key.WidgetId}", value => new DrillDownDimensions(value.Select(i => i)));
        }

        /// <summary>
        /// Used by ToServerFilterObjectsV4 as the aggregator of each drill level; an empty level
        /// gives an empty string.
        /// </summary>
        public string FirstAggregator()
        {
            if (this.Count > 0)
                return this[0].AggType;

            return "";
        }
    }
}
