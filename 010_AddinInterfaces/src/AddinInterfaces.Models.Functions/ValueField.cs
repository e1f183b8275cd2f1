using Newtonsoft.Json;

namespace AddinInterfaces.Models.Functions
{
    /// <summary>The value field a drill-down response names for its values column.</summary>
    public class ValueField
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("aggregator")]
        public string Aggregator { get; set; }
    }
}
