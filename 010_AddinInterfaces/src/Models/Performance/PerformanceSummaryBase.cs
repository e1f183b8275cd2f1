/*
 * Base timing entry: Start records the UTC start, Stop stores the elapsed seconds rounded to two
 * places, and Cancel resets the start. Update and SetTotal do nothing here; subclasses override
 * them so that the id-keyed aggregate can merge repeated entries and build totals on Stop.
 */
using System;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Newtonsoft.Json;

namespace AddinInterfaces.Models.Performance
{
    public abstract class PerformanceSummaryBase : IPerformanceSummary
    {
        // Always in the beginning of json object
        [JsonProperty(Order = 1)]
        public virtual string Name { get; set; }
        [JsonProperty(Order = 2)]
        public virtual int? Id { get; set; }
        [JsonProperty(Order = 6)]
        public virtual double? TotalTime { get; set; }

        protected DateTime _startTime = DateTime.MinValue;

        public virtual void Start()
        {
            _startTime = DateTime.UtcNow;
        }

        public virtual void Stop()
        {
            TotalTime = NumberUtils.Round(DateUtils.GetTotalTimeUtc(_startTime).TotalSeconds, 2);
        }

        public virtual void Cancel()
        {
            _startTime = DateTime.MinValue;
        }

        internal virtual void Update(PerformanceSummaryBase other) { }
        
        internal virtual void SetTotal() { }
    }
}
