using System.Collections.Generic;
using System.Runtime.Serialization;
using AddinInterfaces.Models.Filters;

namespace Talvezo.DotNet.Models.Filters
{
    /// <summary>
    /// The "filters" field of a report or budget answer: the global filters to put on the ribbon,
    /// and whether the workbook's current global filters are dropped first.
    /// </summary>
    [DataContract]
    public class Filters
    {
        [DataMember(Name = "remove_existing_globals")]
        public bool RemoveExistingGlobals { get; set; }

        [DataMember(Name = "global_filters")]
        public GeneralFilters GlobalFilters { get; set; } = new GeneralFilters();
    }
}
