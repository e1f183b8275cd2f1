using System.Collections.Generic;

namespace AddinInterfaces.Models.Filters
{
    /// <summary>The body that creates a global filter on a dashboard.</summary>
    public class GlobalFilterCreateRequest
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public List<GlobalFilterFieldRef> Fields { get; set; }
        public List<string> Values { get; set; }
        public bool InjectOnly { get; set; }
        public bool IsExcluded { get; set; }
    }
}
