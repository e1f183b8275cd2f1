/*
 * Timing entry for the dynamic ranges' get-schemas API call, with the ids sent and their count,
 * and with ApiTime kept out of JSON.
 */
using Newtonsoft.Json;

namespace AddinInterfaces.Models.Performance
{
    public class DynamicRangeGetSchemasApiPerformanceSummary : PerformanceSummaryWithApiBase
    {
        [JsonProperty(Order = 7)]
        public string IdsSent { get; set; }
        [JsonProperty(Order = 8)]
        public int NumOfIdsSent { get; set; }

        [JsonIgnore]
        public override double? ApiTime { get; set; }
    }
}
