/*
 * Times one ex-table's refresh: its API call, the redraw afterwards, the table size and the
 * request timing. The aggregate keys entries by Id, merges later entries into the first through
 * Update, and calls SetTotal when it stops.
 */
using System;
using DotNetUtils;
using Newtonsoft.Json;

namespace AddinInterfaces.Models.Performance
{
    public class ExTablePerformanceSummary : PerformanceSummaryWithApiBase
    {
        [JsonProperty(Order = 3)]
        public int? NumOfRows { get; set; }
        [JsonProperty(Order = 4)]
        public int? NumOfColumns { get; set; }
        // Should be in the end of json object
        [JsonProperty(Order = 11)]
        public double? RedrawTimeAfterApi { get; set; }
        [JsonProperty(Order = 12)]
        public RequestPerformanceSummary RequestSummary { get; set; }
       
        private DateTime _redrawStartTime = DateTime.MinValue;
        
        internal override void Update(PerformanceSummaryBase other)
        {
            base.Update(other);
            // Copies only values that are set, so a partial entry, for instance one holding just
            // the redraw time, fills in fields without clearing earlier ones.
            var otherExTable = other as ExTablePerformanceSummary;
            if (otherExTable != null)
            {
                if (otherExTable.RequestSummary != null)
                    RequestSummary = otherExTable.RequestSummary;
                if (otherExTable.RedrawTimeAfterApi != null)
                    RedrawTimeAfterApi = otherExTable.RedrawTimeAfterApi;
                if (otherExTable.NumOfColumns != null)
                    NumOfColumns = otherExTable.NumOfColumns;
                if (otherExTable.NumOfRows != null)
                    NumOfRows = otherExTable.NumOfRows;
            }
        }

        public void StartRedrawPerformance()
        {
            _redrawStartTime = DateTime.UtcNow;
        }

         public void StopRedrawPerformance()
        {
            RedrawTimeAfterApi =  NumberUtils.Round(DateUtils.GetTotalTimeUtc(_redrawStartTime).TotalSeconds, 2);
            // Reset so that each redraw measurement needs its own StartRedrawPerformance call.
            _redrawStartTime = DateTime.MinValue;
        }
        
        internal override void SetTotal()
        {
            // Nullable addition: if either the API time or the redraw time is null, TotalTime
            // stays null; 0.8 and 0.2 give 1.0.
            var total = ApiTime + RedrawTimeAfterApi;
            TotalTime = total.HasValue ? NumberUtils.Round(total.Value, 2) : (double?)null;
        }
    }

    public class ExTableRefreshSummaryAggregate : PerformanceSummaryWithIdsAggregateBase<ExTablePerformanceSummary> { }
}
