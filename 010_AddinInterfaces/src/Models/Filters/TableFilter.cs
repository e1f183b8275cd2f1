/*
 * Models a table filter whose workbook range names are fixed prefixes plus Id, and recognises its
 * control range names so filter info can be read back from them.
 */
using DotNetUtils;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Filters
{
    [DataContract]
    public class TableFilter : FilterNewBase
    {
        public static string FILTER_TABLE_FILTER_NAME_RANGE_TEMPLATE = "dr_table_filter_";
        public static string FILTER_TABLE_FILTER_NAME_NAME_RANGE_TEMPLATE = "dr_table_name_filter_";
        public static string FILTER_TABLE_FILTER_CONTROL_NAMED_RANGE_TEMPLATE = "dr_table_filter_control_";

        /// <summary>
        /// For Id 7 this gives dr_table_filter_control_7, beside dr_table_filter_7 and
        /// dr_table_name_filter_7.
        /// </summary>
        public static string GenerateTableFilterControlNamedRange(int tableFilterId) =>
            $"{FILTER_TABLE_FILTER_CONTROL_NAMED_RANGE_TEMPLATE}{tableFilterId}";

        public TableFilter()
        {
        }

        /// <summary>
        /// The base constructor runs first with the stored values; id, name, type and sorting are
        /// then taken from the template field, so the field wins where both set them.
        /// </summary>
        public TableFilter(TemplateField field, FiltersStorageValues storageValues) : base(storageValues)
        {
            this.__Field = this.id = field.Id;
            Name = field.Name;
            Type = field.Type;
            Sorting = field.Sorting;
        }

        public TableFilter(TemplateField templateField, bool listOnly) : base(templateField, listOnly)
        {
        }

        public TableFilter(FiltersStorageValues storageValues) : base(storageValues)
        {
        }

        public static string GenerateValueNamedRange(int id)
        {
            return $"{FILTER_TABLE_FILTER_NAME_RANGE_TEMPLATE}{id}";
        }

        public static string GenerateNameNamedRange(int id)
        {
            return $"{FILTER_TABLE_FILTER_NAME_NAME_RANGE_TEMPLATE}{id}";
        }

        public override string TypeName => "Table " + FilterOrList;

        public override string ValueNamedRange => GenerateValueNamedRange(Id);

        public override string NameNamedRange => GenerateNameNamedRange(Id);

        public override string ControlledNamedRange => GenerateTableFilterControlNamedRange(Id);

        public static bool IsTableFilterControlRange(string name)
        {
            // Uses the longer control prefix, so a value name such as dr_table_filter_7 is not
            // matched, while dr_table_filter_control_7 is.
            return name.StartsWith(FILTER_TABLE_FILTER_CONTROL_NAMED_RANGE_TEMPLATE);
        }

        public static FilterBaseInfo GetFilterBaseInfoFromNameRange(string name)
        {
            return GetFilterBaseInfoFromNameRange(name, FILTER_TABLE_FILTER_CONTROL_NAMED_RANGE_TEMPLATE);
        }

        /// <summary>
        /// Joins TableId and Id, so table 3 with id 7 gives 3_7.
        /// </summary>
        public override string KeyForRibbon => $"{TableId}_{Id}";
    }
}
