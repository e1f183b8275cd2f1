using System.Collections.Generic;

namespace AddinInterfaces.Models.Filters
{
    /// <summary>The user's hidden dashboard whose global filters seed the filter panel.</summary>
    public class HiddenDashboard
    {
        public int Id { get; set; }
        public int? OwnerUserId { get; set; }
        public List<string> Permissions { get; set; }
        public List<AvailableFilter> Filters { get; set; }

        public string ToLogString() => $"dashboard id={Id}, owner={OwnerUserId?.ToString() ?? "unknown"}, filters={Filters?.Count ?? 0}";
    }
}
