/*
 * Describes a data selector read from serialized data and presents it through the FilterBase
 * contract, with a list type to hold several. Its table id is the template id and it is never
 * global. Every named-range, filter-function and ribbon key is null, so callers that build names
 * or keys from those members get nothing for a selector.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace AddinInterfaces.Models.Filters
{
    [DataContract]
    public class DataSelector : FilterBase
    {
        [DataMember(Name = "id")]
        public int _id;
        [DataMember(Name = "template")]
        public int TemplateId;

        [DataMember(Name = "default_field")]
        public Val DefaultField { get; set; }

        [DataMember(Name = "other_fields")]
        public ValuesAxis OtherFields { get; set; }

        public override int TableId => TemplateId;
        public override bool IsGlobal => false;
        public override int Id => _id;
        public override string TypeName => "Data Selector";
        public override string KeyForFilterFunction => null;
        public override string NameNamedRange => null;
        public override string ValueNamedRange => null;
        public override string ControlledNamedRange => null;
        public override string KeyForRibbon => null;
    }

    [DataContract]
    public class DataSelectors : List<DataSelector>
    {
        public DataSelectors()
        {
        }

        public DataSelectors(IEnumerable<DataSelector> selectors)
        {
            if (selectors != null)
            {
                // A null sequence leaves the list empty instead of reaching AddRange.
                AddRange(selectors);
            }
        }
    }
}
