using System.Collections.Generic;

namespace AddinInterfaces.Models.Filters
{
    /// <summary>A global filter of the hidden dashboard with the fields it filters.</summary>
    public class AvailableFilter
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public List<AvailableFilterField> Fields { get; set; }
    }
}
