/*
 * Models a filter bound to a widget: WidgetKey is what KeyForFilterFunction returns and what
 * FilterValuesList.AllForFunction matches, while the range names join fixed prefixes with Id.
 */
using DotNetUtils;

using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Filters
{
    [DataContract]
    public class FunctionFilter : FilterNewBase
    {
        public static string FILTER_FUNCTION_VALUE_NAME_RANGE_TEMPLATE = "dr_function_filter_";
        public static string FILTER_FUNCTION_FILTER_NAME_NAME_RANGE_TEMPLATE = "dr_function_name_filter_";
        /// <summary>
        /// The value prefix dr_function_filter_ is also the start of this control prefix, so a
        /// StartsWith test on the value prefix matches control names too.
        /// </summary>
        public static string FILTER_FUNCTION_FILTER_CONTROL_NAMED_RANGE_TEMPLATE = "dr_function_filter_control_";

        /// <summary>
        /// For Id 12 this gives dr_function_filter_control_12; ControlledNamedRange uses it.
        /// </summary>
        public static string GenerateTableFilterControlNamedRange(int functionFilterId) =>
            $"{FILTER_FUNCTION_FILTER_CONTROL_NAMED_RANGE_TEMPLATE}{functionFilterId}";

        public string WidgetKey { get; set; }

        public FunctionFilter()
        {
        }

        /// <summary>
        /// The display name is kept in the base's _displayName; the field's other data goes through
        /// the base constructor.
        /// </summary>
        public FunctionFilter(TemplateField templateField, string displayName, string widgetKey, bool listOnly) : base(templateField, listOnly)
        {
            WidgetKey = widgetKey;
            _displayName = displayName;
        }

        /// <summary>
        /// Display name and other data both come from the stored values.
        /// </summary>
        public FunctionFilter(FiltersStorageValues storageValues, string widgetKey) : base(storageValues)
        {
            WidgetKey = widgetKey;
            _displayName = storageValues.DisplayName;
        }

        public static string GenerateValueNamedRange(int globalFilterId)
        {
            return $"{FILTER_FUNCTION_VALUE_NAME_RANGE_TEMPLATE}{globalFilterId}";
        }

        public static string GenerateNameNamedRange(int globalFilterId)
        {
            return $"{FILTER_FUNCTION_FILTER_NAME_NAME_RANGE_TEMPLATE}{globalFilterId}";
        }

        public override string ValueNamedRange => GenerateValueNamedRange(Id);

        public override string NameNamedRange => GenerateNameNamedRange(Id);

        public override string TypeName => "Function " + FilterOrList;

        public override string ControlledNamedRange => GenerateTableFilterControlNamedRange(Id);

        public override string KeyForFilterFunction => WidgetKey;

        /// <summary>
        /// Joins TableId and Id, so table 3 with id 12 gives 3_12.
        /// </summary>
        public override string KeyForRibbon => $"{TableId}_{Id}";
    }
}
