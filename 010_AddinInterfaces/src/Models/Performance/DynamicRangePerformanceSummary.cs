/*
 * Times dynamic ranges during a refresh. Each DynamicRangePerformanceSummary covers one range's
 * API call plus its redraw. The aggregate keys these entries by Id and also carries the
 * get-schemas call and a combined count and time of the data calls. Repeated entries for one Id
 * are merged through Update, and SetTotal builds the final total.
 */
using System;
using DotNetUtils;
using Newtonsoft.Json;

namespace AddinInterfaces.Models.Performance
{
    public class DynamicRangePerformanceSummaryAggregate : PerformanceSummaryWithIdsAggregateBase<DynamicRangePerformanceSummary>
    {
        public DynamicRangeGetSchemasApiPerformanceSummary GetSchemasApi { get; set; }

        /// <summary>The data calls of the dynamic ranges' refresh, taken together.</summary>
        public DynamicRangesDataApiSummary DynamicApiSummary { get; set; }
    }

    /// <summary>How long the dynamic ranges' data calls of one refresh took, and how many there were.</summary>
    public class DynamicRangesDataApiSummary
    {
        public double TotalApiTime { get; set; }
        public int NumberOfCalls { get; set; }
    }

    public class DynamicRangePerformanceSummary : PerformanceSummaryWithApiBase
    {
        [JsonProperty(Order = 3)]
        public int? NumOfRows { get; set; }
        [JsonProperty(Order = 4)]
        public int? NumOfColumns { get; set; }
        /// <summary>
        /// Overridden only to serialize TotalTime at order 5 instead of the base class's 6.
        /// </summary>
        [JsonProperty(Order = 5)]
        public override double? TotalTime { get; set; }
        [JsonProperty(Order = 6)]
        public double? RedrawTimeAfterApi { get; set; }
        
        private DateTime _redrawStartTime = DateTime.MinValue;
        
        internal override void Update(PerformanceSummaryBase other)
        {
            base.Update(other);
            // Only non-null sizes are copied, so a later entry without rows or columns keeps the
            // earlier values.
            var otherDyn = other as DynamicRangePerformanceSummary;
            if (otherDyn != null)
            {
                if (otherDyn.NumOfRows != null)
                    NumOfRows = otherDyn.NumOfRows;
                if (otherDyn.NumOfColumns != null)
                    NumOfColumns = otherDyn.NumOfColumns;
            }
        }

        public void StartRedrawPerformance()
        {
            _redrawStartTime = DateTime.UtcNow;
        }
        
        public void StopRedrawPerformance()
        {
            RedrawTimeAfterApi = NumberUtils.Round(DateUtils.GetTotalTimeUtc(_redrawStartTime).TotalSeconds, 2);
        }
        
        internal override void SetTotal()
        {
            base.SetTotal();
            // Replaces the measured total with API time plus redraw time, each null counting as
            // zero; for example, ApiTime 1.5 and RedrawTimeAfterApi 0.25 give 1.75.
            TotalTime = NumberUtils.Round(ApiTime.GetValueOrDefault() + RedrawTimeAfterApi.GetValueOrDefault(), 2);
        }
    }
}
