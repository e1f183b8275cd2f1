/*
 * Shapes a drill-down answer. The serialized part holds the fields, the empty fields, performance
 * data and the value field; the runtime-only part holds the result table, source, values column,
 * template, error sizes and metric operand details. The list type answers questions about the
 * first entry and about all entries, such as whether every drill uses the same value name.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AddinInterfaces.Models.Performance;
using DotNetUtils;
using SyncInterfaces.Interfaces;
using SyncInterfaces;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class DrillDownModel
    {
        /// <summary>
        /// Carries no DataMember, so the data contract serializer neither writes nor reads it.
        /// </summary>
        public bool IsEmpty { get; set; }

        [DataMember(Name = "fields")]
        public AxisList Fields { get; set; }
        [DataMember(Name = "empty_fields")]
        public AxisList EmptyFields { get; set; }
        [DataMember(Name = "performance")]
        public RequestPerformanceSummary Performance { get; set; }
        // Ignored fields for serialization
        [IgnoreDataMember]
        public DataTable DT { get; set; }

        [IgnoreDataMember]
        public string SourceName { get; set; }

        [IgnoreDataMember]
        public Val ValuesColumn { get; set; }

        [IgnoreDataMember]
        public int TemplateId { get; set; }

        [DataMember(Name = "value_field")]
        public AddinInterfaces.Models.Functions.ValueField ValueField { get; set; }

        /// <summary>The error summary a drill answered with in place of rows.</summary>
        [IgnoreDataMember]
        public DrillDownErrorData ErrorData { get; set; }

        // A metric operand's tab: the operand metric, its name, the drilled metric, and why it failed.
        [IgnoreDataMember] public bool OperandFailed { get; set; }
        [IgnoreDataMember] public string OperandFailure { get; set; }
        [IgnoreDataMember] public int? OperandMetricId { get; set; }
        [IgnoreDataMember] public string TabName { get; set; }
        [IgnoreDataMember] public int? DrilledMetricId { get; set; }
        [IgnoreDataMember] public string DrilledMetricName { get; set; }
    }

    /// <summary>A drill that found too much to show answers with the sizes it would have had.</summary>
    [DataContract]
    public class DrillDownErrorData
    {
        /// <summary>
        /// Both sizes are nullable, so a drill error may report only one of them.
        /// </summary>
        [DataMember(Name = "cols_count")]
        public long? ColsCount { get; set; }
        [DataMember(Name = "rows_count")]
        public long? RowsCount { get; set; }
    }
    
    public class DrillDownModels : List<DrillDownModel>
    {
        public string FirstValueNameOrNull
        {
            get
            {
                // Returns null on an empty list; otherwise the first entry's ValuesColumn must be
                // set.
                return Count == 0 ? null : this[0].ValuesColumn.Name;
            }
        }

        public string FirstValueAggOrNull
        {
            get
            {
                return Count == 0 ? null : this[0].ValuesColumn.Aggregator;
            }
        }

        public int FirstTemplateId
        {
            get
            {
                // Returns 0 for an empty list.
                return Count == 0 ? 0 : this[0].TemplateId;
            }
        }

        public bool IsSameValueName
        {
            get
            {
                // An empty list counts as not sharing a name; otherwise every entry is compared
                // with the first entry's name.
                if (Count == 0) return false;
                string name = this.First().ValuesColumn.Name;
                return this.All(x => x.ValuesColumn.Name == name);
            }
        }

        public bool ContainsEmptyField(string fieldName)
        {
            // Entries whose EmptyFields is null or empty are skipped; true as soon as any entry
            // lists the field by name.
            return this.Any(x => !x.EmptyFields.IsNullOrEmpty() && x.EmptyFields.GetByName(fieldName) != null);
        }

    } 
    
}
