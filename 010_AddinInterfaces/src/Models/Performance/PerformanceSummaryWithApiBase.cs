/*
 * Base for entries timed around an API call, adding the API time and the number of tries.
 */
using Newtonsoft.Json;

namespace AddinInterfaces.Models.Performance
{
    public abstract class PerformanceSummaryWithApiBase : PerformanceSummaryBase
    {
        [JsonProperty(Order = 8)]
        public virtual double? ApiTime { get; set; }

        [JsonProperty(Order = 9)]
        public int? NumOfApiTries { get; set; }

        /// <summary>
        /// Copies only values that are set, so merging an entry without tries or API time keeps the
        /// current ones.
        /// </summary>
        internal override void Update(PerformanceSummaryBase other)
        {
            base.Update(other);
            var otherWithApi = other as PerformanceSummaryWithApiBase;
            if (otherWithApi != null)
            {
                if (otherWithApi.NumOfApiTries != null)
                    NumOfApiTries = otherWithApi.NumOfApiTries;
                if (otherWithApi.ApiTime != null)
                    ApiTime = otherWithApi.ApiTime;
            }
        }
        
        public override void Stop()
        {
            base.Stop();
            // The measured span is taken as the API time, so an entry started and stopped around
            // its API call ends up with both fields equal.
            ApiTime = TotalTime;
        }
    }
}
