using Newtonsoft.Json;

namespace AddinInterfaces.Models.Functions
{
    /// <summary>A metric's state as its data response reports it (processing, ready, error) and when it was last computed.</summary>
    public class MetricInfo
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("updated_at")]
        public string UpdatedAt { get; set; }
    }
}
