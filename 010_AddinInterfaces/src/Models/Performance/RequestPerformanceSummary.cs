/*
 * Timing of one request, serialized under snake_case JSON names.
 */
using DotNetUtils;
using Newtonsoft.Json;

namespace AddinInterfaces.Models.Performance
{
    public class RequestPerformanceSummary
    {
        [JsonProperty(PropertyName = "total_time")]
        public double TotalTime { get; set; }
        [JsonProperty(PropertyName = "wait_time")]
        public double WaitTime { get; set; }
        [JsonProperty(PropertyName = "task_id")]
        public int TaskId { get; set; }

        /// <summary>
        /// Returns a new instance with both times rounded to the given number of places (2 by
        /// default) and the same task id; this instance is left unchanged.
        /// </summary>
        public RequestPerformanceSummary Build(int round = 2)
        {
            return new RequestPerformanceSummary
            {
                TotalTime = NumberUtils.Round(TotalTime, round),
                WaitTime = NumberUtils.Round(WaitTime, round),
                TaskId = TaskId
            };
        }
    }
}
