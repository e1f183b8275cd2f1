using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DotNetUtils;
using ExcelExtensions;
using SyncInterfaces.Interfaces;

namespace AddinInterfaces.Models.DynamicRanges
{
    [DataContract]
    public class DynamicRangesStorage : List<DynamicRangeStorage>
    {
        /// <summary>
        /// Ids of zero or below are skipped, so entries not yet saved by the service are not
        /// listed.
        /// </summary>
        public List<int> AllIds => this.Where(b => b.Id > 0).Select(a => a.Id).ToList();

        public DynamicRangeStorage GetById(int id)
        {
            return this.FirstOrDefault(a => a.Id == id);
        }
    }

    [DataContract]
    public class DynamicRangeStorage
    {
        [DataMember(Name = "Id")]
        public int Id { get; set; }

        [DataMember(Name = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// Rows of the range keep their typed (static) values on refresh.
        /// </summary>
        [DataMember(Name = "PreserveStaticValues")]
        public bool PreserveStaticValues { get; set; }

        /// <summary>
        /// The range is kept by the Office.js add-in; this add-in leaves its planning mode alone.
        /// </summary>
        [DataMember(Name = "IsManagedByOfficeJs")]
        public bool IsManagedByOfficeJs { get; set; }

        /// <summary>
        /// Rows whose values are all zero are hidden after a refresh.
        /// </summary>
        [DataMember(Name = "SuppressZeros")]
        public bool SuppressZeros { get; set; }

        /// <summary>
        /// The range's categories stay as they are on refresh (freeze mode).
        /// </summary>
        [DataMember(Name = "DisableCategoryUpdate")]
        public bool DisableCategoryUpdate { get; set; }

        /// <summary>
        /// The user turned planning mode off for the range; null when never chosen.
        /// </summary>
        [DataMember(Name = "DisablePlanningMode")]
        public bool? DisablePlanningMode { get; set; }
    }

    [DataContract]
    public class DynamicRangesSchemas : List<DynamicRangeSchema>, ISafeJsonValues
    {
        /// <summary>
        /// Schemas whose template id is zero or below are left out of the list.
        /// </summary>
        public List<int> AllTemplateIds => this.Where(f => f.TemplateId > 0).Select(o => o.TemplateId).ToList();

        public static DynamicRangeSchema Create(string name)
        {
            return new DynamicRangeSchema { Name = name };
        }

        public DynamicRangesSchemas()
        {
        }

        public DynamicRangesSchemas(DynamicRangeSchema dynamicRangeSchema)
        {
            Add(dynamicRangeSchema);
        }

        public DynamicRangesSchemas(IEnumerable<DynamicRangeSchema> dynamicRangeSchematas)
            : base(dynamicRangeSchematas)
        {
        }

        /// <summary>
        /// Tries "name 1", "name 2" and so on until one is not taken; with "Range 1" and "Range 2"
        /// in use it returns "Range 3". Names are compared case-sensitively.
        /// </summary>
        public string NewUniqueName(string baseName)
        {
            var num = 1;

            string newName;
            do
            {
                newName = $"{baseName} {num++}";
            }
            while (GetByName(newName) != null);

            return newName;
        }

        public DynamicRangeSchema GetByName(string name)
        {
            return this.FirstOrDefault(a => a.Name == name);
        }

        public DynamicRangeSchema GetById(int id)
        {
            return this.FirstOrDefault(a => a.Id == id);
        }

        /// <summary>
        /// Matches only on Id, so an existing schema is removed and the new one goes to the end of
        /// the list, changing its position. Unsaved schemas sharing the same Id replace each other.
        /// </summary>
        public void AddOrUpdate(DynamicRangeSchema schema)
        {
            var existing = this.FirstOrDefault(a => a.Id == schema.Id);
            if (existing != null)
            {
                Remove(existing);
            }
            Add(schema);
        }

        /// <summary>
        /// Decodes the HTML entities in every schema name in place; calling it twice decodes twice.
        /// </summary>
        public void DoDecode()
        {
            ForEach(dt => dt.DoDecode());
        }
    }

    [DataContract]
    public class CreateDynamicRangeSchema
    {
        [DataMember(Name = "table_id")]
        public int TemplateId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "fields")]
        public List<DynamicRangeFieldRef> Fields { get; set; }

        [DataMember(Name = "filters", EmitDefaultValue = false)]
        public List<DynamicRangeFilterRef> Filters { get; set; }
    }

    /// <summary>A field of a new dynamic range: the template field's id and its column position.</summary>
    [DataContract]
    public class DynamicRangeFieldRef
    {
        [DataMember(Name = "field")]
        public int Field { get; set; }

        [DataMember(Name = "index")]
        public int Index { get; set; }
    }

    /// <summary>A filter of a new dynamic range on one field of its template: the values kept (or excluded).</summary>
    [DataContract]
    public class DynamicRangeFilterRef
    {
        [DataMember(Name = "field")]
        public int Field { get; set; }

        [DataMember(Name = "values")]
        public List<string> Values { get; set; }

        [DataMember(Name = "is_excluded")]
        public bool IsExcluded { get; set; }

        [DataMember(Name = "override_global_filter")]
        public bool OverrideGlobalFilter { get; set; }
    }

    [DataContract]
    public class UpdateDynamicRangeSchema
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
    }


    [DataContract]
    public class DynamicRangeSchema
    {
        /// <summary>
        /// Not a data member, so the loaded data is never serialized with the schema.
        /// </summary>
        public DynamicRangeData Data;

        [DataMember(Name = "id")] public int Id { get; set; }

        [DataMember(Name = "table_id")] public int TemplateId { get; set; }

        [DataMember(Name = "name")] public string Name { get; set; }

        [DataMember(Name = "fields")] public AxisList Fields { get; set; } = new AxisList();

        /// <summary>
        /// Comma-joined decoded field names; a field with a null name adds an empty entry.
        /// </summary>
        public string FieldsList => string.Join(",", Fields.Select(a => a.Name?.HtmlDecode()));

        /// <summary>
        /// Minus one means no recovered id has been set.
        /// </summary>
        public int RecoveredId { get; set; } = -1;

        /// <summary>
        /// Where the schema's list and formula rows stand on the sheet once drawn; not serialized.
        /// </summary>
        public SelectedRange ListRange { get; set; }

        public SelectedRange FormulaRange { get; set; }

        public ForecastModule.ForecastModuleSchema ForecastModuleSchema { get; set; }

        public void DoDecode() => Name = Name.HtmlDecode();
    }

    [DataContract]
    public class DynamicRangesData : List<DynamicRangeData>
    {
    }

    [DataContract]
    public class DynamicRangeDataV2 : IBaseModelData
    {
        [DataMember(Name = "id")] public int Id { get; set; }

        [DataMember(Name = "unique_values")] public DataRowsList Data { get; set; }
    }

    /// <summary>
    /// Id is a field without serialization attributes, so it does not travel with the rows.
    /// </summary>
    public class DynamicRangeData : DataRowsList, IBaseModelData
    {
        public int Id;
    }

    [DataContract]
    public class DynamicRangeDataRequest
    {
        [DataMember(Name = "global_filters")] public object GlobalFiltersList { get; set; }
        [DataMember(Name = "currency_code")] public string CurrencyCode { get; set; }
    }
}
