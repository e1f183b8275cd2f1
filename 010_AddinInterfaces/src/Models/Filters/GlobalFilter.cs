/*
 * Defines global filters whose Id is the serialized id, a plain list type for them, and a second
 * global filter kind with its own value and name prefixes. Each kind names its workbook ranges as
 * prefix plus Id. GlobalFilter can also recognise these names and read filter info back from a
 * control range name.
 */
using DotNetUtils;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Filters
{
    [DataContract]
    public class GlobalFilter : FilterBase
    {
        public static string FILTER_GLOBAL_NAME_RANGE_TEMPLATE = "dr_global_filter_";
        public static string FILTER_GLOBAL_NAME_NAME_RANGE_TEMPLATE = "dr_global_name_filter_";
        public static string FILTER_GLOBAL_CONTROL_NAMED_RANGE_TEMPLATE = "dr_global_filter_control_";

        public static FilterBaseInfo GetFilterBaseInfoFromNameRange(string name)
        {
            // Reads a control range name, using the control prefix.
            return GetFilterBaseInfoFromNameRange(name, FILTER_GLOBAL_CONTROL_NAMED_RANGE_TEMPLATE);
        }

        public static bool IsGlobalFilterControlRange(string name)
        {
            return name.StartsWith(FILTER_GLOBAL_CONTROL_NAMED_RANGE_TEMPLATE);
        }

        public static bool IsGlobalFilterNameRange(string name)
        {
            // dr_global_filter_ also starts dr_global_filter_control_, so this is true for control
            // range names as well; the v2 prefixes do not match it.
            return name.StartsWith(FILTER_GLOBAL_NAME_RANGE_TEMPLATE) || name.StartsWith(FILTER_GLOBAL_NAME_NAME_RANGE_TEMPLATE);
        }

        public static string GenerateGlobalFilterControlNamedRange(int globalFilterId)
        {
            return $"{FILTER_GLOBAL_CONTROL_NAMED_RANGE_TEMPLATE}{globalFilterId}";
        }

        public static string GenerateValueNamedRange(int globalFilterId)
        {
            return $"{FILTER_GLOBAL_NAME_RANGE_TEMPLATE}{globalFilterId}";
        }

        public static string GenerateNameNamedRange(int globalFilterId)
        {
            return $"{FILTER_GLOBAL_NAME_NAME_RANGE_TEMPLATE}{globalFilterId}";
        }

        /// <summary>
        /// Serialized as id; Id returns it.
        /// </summary>
        [DataMember(Name = "id")]
        public int id { get; set; }

        public GlobalFilter()
        {
        }

        public GlobalFilter(Axis a)
        {
            // The axis id is stored both in __Field and in id.
            this.__Field = id = a.Id;
            Name = a.Name;
            Type = a.Type;
        }

        public GlobalFilter(FiltersStorageValues storageValues)
        {
            this.__Field = id = storageValues.Id;
            Name = storageValues.Name;
            Type = storageValues.Type;
            // Stored values also carry the list-only flag, which FilterValues.ListOnly reads
            // through IsNewListOnly.
            IsNewListOnly = storageValues.ListOnly;
        }

        public override string ControlledNamedRange => GenerateGlobalFilterControlNamedRange(Id);

        public override bool IsGlobal => true;

        public override int Id => id;

        public override string TypeName => "Global " + FilterOrList;

        /// <summary>
        /// Runs the base decoding, then each field's; a null Fields list is skipped.
        /// </summary>
        public override void DoDecode()
        {
            base.DoDecode();
            Fields?.ForEach(f => f.DoDecode());
        }

        public override string NameNamedRange => GenerateNameNamedRange(Id);

        public override string ValueNamedRange => GenerateValueNamedRange(Id);

        /// <summary>
        /// Filter functions key a global filter by its id as text, so 5 gives "5".
        /// </summary>
        public override string KeyForFilterFunction => Id.ToString();

        public override string KeyForRibbon => $"{TableId}_{Id}";
    }
    [DataContract]
    public class GlobalFilterList : List<GlobalFilter>
    {
        public GlobalFilterList()
        {
        }
    }
    [DataContract]
    public class GlobalFilterV2 : FilterBase
    {
        public static string FILTER_GLOBAL_NAME_RANGE_TEMPLATE = "dr_global_v2_filter_";
        /// <summary>
        /// For id 5 these give dr_global_v2_filter_5 and dr_global_v2__name_filter_5.
        /// </summary>
        public static string FILTER_GLOBAL_NAME_NAME_RANGE_TEMPLATE = "dr_global_v2__name_filter_";

        [DataMember(Name = "id")]
        public int id { get; set; }

        public static string GenerateValueNamedRange(int globalFilterId)
        {
            return $"{FILTER_GLOBAL_NAME_RANGE_TEMPLATE}{globalFilterId}";
        }

        public static string GenerateNameNamedRange(int globalFilterId)
        {
            return $"{FILTER_GLOBAL_NAME_NAME_RANGE_TEMPLATE}{globalFilterId}";
        }

        public override bool IsGlobal => true;

        public override int Id => id;

        public override void DoDecode()
        {
            base.DoDecode();
            Fields?.ForEach(f => f.DoDecode());
        }

        /// <summary>
        /// Shares GlobalFilter's control name, so a V2 filter with id 5 and a GlobalFilter with id
        /// 5 both use dr_global_filter_control_5.
        /// </summary>
        public override string ControlledNamedRange => GlobalFilter.GenerateGlobalFilterControlNamedRange(Id);

        public override string NameNamedRange => GenerateNameNamedRange(Id);

        public override string ValueNamedRange => GenerateValueNamedRange(Id);

        public override string KeyForFilterFunction => Id.ToString();

        public override string TypeName => "Global Filter V2";

        /// <summary>
        /// Uses Id on both sides instead of TableId, so id 5 gives 5_5.
        /// </summary>
        public override string KeyForRibbon => $"{Id}_{Id}";
    }
}
