using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Filters
{
    public class GeneralFilters : List<GeneralFilter>
    {
        public GeneralFilters()
        {
        }

        public GeneralFilters(IEnumerable<GeneralFilter> filters)
        {
            if (filters != null)
                AddRange(filters);
        }
    }

    /// <summary>
    /// One global filter of a server answer, with the values to select; Override says whether it
    /// replaces the values of the same filter already in the workbook.
    /// </summary>
    [DataContract]
    public class GeneralFilter
    {
        [DataMember(Name = "id")] public int Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "type")] public string Type { get; set; }
        [DataMember(Name = "values")] public List<string> Values { get; set; }
        [DataMember(Name = "all_values")] public List<string> AllValues { get; set; }
        [DataMember(Name = "list_only")] public bool ListOnly { get; set; }
        [DataMember(Name = "include_null_values")] public bool IncludeNullValues { get; set; }
        [DataMember(Name = "override")] public bool Override { get; set; }

        /// <summary>
        /// The stored form of this filter's selection.
        /// </summary>
        public FiltersStorageValues CreateFilterValues() => new FiltersStorageValues
        {
            Id = Id,
            Name = Name,
            Type = Type,
            Values = Values?.ToList() ?? new List<string>(),
            AllValues = AllValues?.ToList(),
            ListOnly = ListOnly,
            IncludeNullValues = IncludeNullValues
        };
    }

    public enum FilterInstructions
    {
        ADD,
        OVERRIDE,
        IGNORE
    }

    /// <summary>
    /// What to do with one global filter of an answer: the incoming filter, the stored one it
    /// matched (if any), and the instruction.
    /// </summary>
    public class GlobalFilterInstructionsModel
    {
        public GeneralFilter GlobalFilter { get; set; }
        public FiltersStorageValues ExistingFilter { get; set; }
        public FilterInstructions Instruction { get; set; }
    }
}
