/*
 * Data-contract containers for stored filter values grouped by widget: each WidgetFiltersStorage
 * pairs a widget key with its FiltersStorageValues list, and WidgetFiltersStorages looks up one
 * filter across those widgets. FiltersStorageValues keeps a filter's id, name, type, selected and
 * full value lists, and its flags.
 */
using DotNetUtils;
using DotNetUtils.Annotations;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class WidgetFiltersStorage
    {
        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public List<FiltersStorageValues> FilterStorageValues { get; set; }

        /// <summary>
        /// Builds a new list of the ids on each read.
        /// </summary>
        public List<int> AllIds => FilterStorageValues.Select(a => a.Id).ToList();

        public FiltersStorageValues GetByFilterId(int id)
        {
            return FilterStorageValues.FirstOrDefault(a => a.Id == id);
        }
    }

    [DataContract]
    public class WidgetFiltersStorages : List<WidgetFiltersStorage>
    {
        public FiltersStorageValues GetForWidget([NotNull] string widgetKey, int filterId)
        {
            // Widget keys are matched through WidgetHelpers.IsSameWidget instead of plain string
            // equality, and the first matching storage is used.
            var widgetStorage = this.FirstOrDefault(a => WidgetHelpers.IsSameWidget(a.Key, widgetKey));
            if (widgetStorage == null)
            {
                return null;
            }

            // Null when the widget has no filter with this id.
            return widgetStorage.FilterStorageValues.FirstOrDefault(a => a.Id == filterId);
        }
    }

    [DataContract]
    public class FiltersStorageValues
    {
        [DataMember] public int Id { get; set; }

        [DataMember] public string Name { get; set; }

        [DataMember] public int? TableId { get; set; }

        [DataMember] public bool ListOnly { get; set; }

        [DataMember] public string Type { get; set; }

        [DataMember] public List<string> Values { get; set; }

        [DataMember] public List<string> AllValues { get; set; }

        [DataMember] public bool FunctionFilter { get; set; }

        [DataMember] public string DisplayName { get; set; }

        [DataMember] public bool IncludeNullValues { get; set; }

        /// <summary>
        /// The three nullable flags read null when the stored data holds no value for them.
        /// </summary>
        [DataMember] public bool? CreatedFromSplit { get; set; }

        [DataMember] public bool? IsExcluded { get; set; }

        [DataMember] public bool? IsRestrictValues { get; set; }

        [DataMember] public FilterFields Fields { get; set; }

        /// <summary>
        /// A global filter's field is its id: the stored filter and the incoming one are the same
        /// filter when their ids match.
        /// </summary>
        public bool IsEquivalentToFilterByField(AddinInterfaces.Models.Filters.GeneralFilter filter) => filter != null && filter.Id == Id;
    }
}
