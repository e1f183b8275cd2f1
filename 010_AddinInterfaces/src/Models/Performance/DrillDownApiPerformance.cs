/*
 * Times a drill-down in parts and adds the parts up. DrillDownCollectingDataPerformance splits
 * data collection into the time before reading cells, the wait for the user and a per-cell
 * aggregate. DrillDownPerformanceSummary adds that collection time, the API call aggregate and the
 * drawing after the API into its totals. Both Stop methods sum parts that are already recorded
 * instead of reading a clock, so each part has to be stopped before its parent's Stop runs.
 */
using DotNetUtils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace AddinInterfaces.Models.Performance
{
    public class DrillDownApiPerformance : PerformanceSummaryWithApiBase
    {
        [JsonProperty(Order = 3)]
        public string ApiAction { get; set; } = string.Empty;

        // Should be in the end of json object
        [JsonProperty(Order = 11)]
        public RequestPerformanceSummary RequestSummary { get; set; }

        /// <summary>
        /// Kept out of JSON, since the base Stop copies TotalTime into ApiTime and the value would
        /// only repeat it.
        /// </summary>
        [JsonIgnore]
        public override double? ApiTime { get; set; }
    }

    public class DrillDownApiPerformanceAggregate : PerformanceSummaryWithIdsAggregateBase<DrillDownApiPerformance> {}

    public class DrillDownCollectingDataPerCellPerformance : PerformanceSummaryBase
    {
        public string CellAddress { get; set; }
        public string WidgetKey { get; set; }
        public bool AvailableForDrillDown { get; set; }
    }

    public class DrillDownPerformanceSummary : PerformanceSummaryBase
    {
        [JsonProperty(Order = 11)]
        public DrillDownCollectingDataPerformance CollectingDataPerformance { get; set; } = new DrillDownCollectingDataPerformance();
        [JsonProperty(Order = 12)]
        public DrillDownApiPerformanceAggregate ApiPerformance { get; set; } = new DrillDownApiPerformanceAggregate();

        [JsonProperty(Order = 5)]
        public virtual double? TotalTimeWithoutUserAction { get; set; }
        [JsonProperty(Order = 13)]
        public double DrawTimeAfterApi { get; set; }
        public string ReportStartDate { get; set; }
        public string ActionName { get; set; }

        /// <summary>
        /// Draw time is measured from here, so StartDrawPerformance must run before
        /// StopDrawPerformance.
        /// </summary>
        private DateTime _drawStartTime = DateTime.MinValue;

        public void StartDrawPerformance()
        {
            _drawStartTime = DateTime.UtcNow;
        }

        public void StopDrawPerformance()
        {
            DrawTimeAfterApi = NumberUtils.Round(DateUtils.GetTotalTimeUtc(_drawStartTime).TotalSeconds, 2);
        }

        /// <summary>
        /// Does not call the base Stop: both totals are sums of parts, and absent parts count as
        /// zero. Example: collecting 1.2 s, API 0.5 s and draw 0.3 s give TotalTime 2.0; if 0.7 s
        /// of the collecting was spent waiting for the user, TotalTimeWithoutUserAction is 0.5 +
        /// 0.5 + 0.3 = 1.3.
        /// </summary>
        public override void Stop()
        {
            TotalTime  = NumberUtils.Round(CollectingDataPerformance.TotalTime.GetValueOrDefault() +
                             ApiPerformance.TotalTime.GetValueOrDefault() + DrawTimeAfterApi, 2);

            TotalTimeWithoutUserAction = NumberUtils.Round(CollectingDataPerformance.TotalTimeWithoutUserAction.GetValueOrDefault() +
                                             ApiPerformance.TotalTime.GetValueOrDefault() + DrawTimeAfterApi, 2);
        }

        /// <summary>
        /// base.Start sets _startTime first, so the report date is formatted from the new start
        /// time.
        /// </summary>
        public override void Start()
        {
            base.Start();
            ReportStartDate = DateUtils.ToStandardDateTime(_startTime);
        }
    }

    public class DrillDownCollectingDataPerformance : PerformanceSummaryBase
    {
        [JsonProperty(Order = 5)]
        public virtual double? TotalTimeWithoutUserAction { get; set; }
        [JsonProperty(Order = 11)]
        public double TimeBeforeCollectingDataFromCells { get; set; }
        [JsonProperty(Order = 12)]
        public double TimeWaitingForUserAction { get; set; }
        [JsonProperty(Order = 13)]
        public DrillDownCollectingDataPerCellPerformanceAggregate CellsDrillDownPerformance { get; set; } = new DrillDownCollectingDataPerCellPerformanceAggregate();

        private DateTime _userActionStartTime = DateTime.MinValue;

        /// <summary>
        /// Closes the stretch since Start as the time before collecting from cells and opens the
        /// wait clock; call it after Start and before StopWaitingForUserAction.
        /// </summary>
        public void StartWaitingForUserAction()
        {
            TimeBeforeCollectingDataFromCells = NumberUtils.Round(DateUtils.GetTotalTimeUtc(_startTime).TotalSeconds, 2);
            _userActionStartTime = DateTime.UtcNow;
        }

        public void StopWaitingForUserAction()
        {
            TimeWaitingForUserAction = NumberUtils.Round(DateUtils.GetTotalTimeUtc(_userActionStartTime).TotalSeconds, 2);
        }

        public override void Stop()
        {
            // The per-cell aggregate must be stopped first: a null aggregate total makes the whole
            // nullable sum null, and TotalTime then becomes 0.
            TotalTime = NumberUtils.Round((TimeBeforeCollectingDataFromCells + TimeWaitingForUserAction + CellsDrillDownPerformance.TotalTime).GetValueOrDefault(), 2);
            TotalTimeWithoutUserAction = NumberUtils.Round(TimeBeforeCollectingDataFromCells + CellsDrillDownPerformance.TotalTime.GetValueOrDefault(), 2);
        }
    }

    public class DrillDownCollectingDataPerCellPerformanceAggregate : PerformanceSummaryAggregateBase<DrillDownCollectingDataPerCellPerformance> {}
}
