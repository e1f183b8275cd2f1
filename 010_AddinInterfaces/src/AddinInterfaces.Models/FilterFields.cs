using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// A stored filter's field: the field id and the template it belongs to (0 when none).
    /// </summary>
    [DataContract]
    public class FilterField
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int TemplateId { get; set; }

        /// <summary>The same field of the same template.</summary>
        public bool EquivalentTo(FilterField other) => other != null && other.Id == Id && other.TemplateId == TemplateId;
    }

    public class FilterFields : List<FilterField>
    {
        public FilterFields()
        {
        }

        public FilterFields(IEnumerable<FilterField> fields)
        {
            if (fields != null)
                AddRange(fields);
        }
    }

    /// <summary>
    /// The keys the filter storages are stored under.
    /// </summary>
    public static class FilterKeys
    {
        public const string Global = "globalfilters";
    }
}
