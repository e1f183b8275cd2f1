/*
 * Times a function's refresh, which can recalculate both before and after its API call.
 * StartRecalculatePerformance opens a phase and sets the mode, TryAddCalculationCount counts calls
 * into that phase's counter, and StopRecalculatePerformance stores the elapsed time and the count
 * and closes the mode. Entries sharing an Id are merged through Update. SetTotal adds up the
 * phases and the API time and works out how much of the sent data came back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetUtils;
using Newtonsoft.Json;

namespace AddinInterfaces.Models.Performance
{
    /// <summary>
    /// Carries the function aggregate and the phase flag for one calculation pass.
    /// </summary>
    public class FunctionPerformanceCalculateInfo : WidgetsPerformanceInfo
    {
        public FunctionPerformanceSummaryAggregate Entities { get; set; }
        public bool IsPriorApi { get; set; }
        /// <summary>Each function's timing is closed (Stop) once its forced recalculation is done.</summary>
        public bool StopPerformanceAfterForceFunctionCall { get; set; }
    }

    public class FunctionPerformanceSummaryAggregate : PerformanceSummaryWithIdsAggregateBase<FunctionPerformanceSummary> {}

    public class FunctionPerformanceSummary : PerformanceSummaryWithApiBase
    {
        /// <summary>
        /// One counter per phase; each is set back to zero when its phase is stopped.
        /// </summary>
        private int _calculationCountPriorApi;
        private int _calculationCountAfterApi;
        private DateTime _recalculateStartTime = DateTime.MinValue;
        /// <summary>
        /// None outside a start/stop pair, so calls counted outside a recalculation are refused.
        /// </summary>
        private PerformanceMode _performanceMode;

        [JsonProperty(Order = 1)]
        public string AggType { get; set; }

        public Talvezo.DotNet.ServerModels.WidgetKind? Kind { get; set; }
        [JsonProperty(Order = 11)]
        public FunctionCalculatePerformanceSummary CalculateBeforeApi { get; set; }
        [JsonProperty(Order = 12)]
        public FunctionCalculatePerformanceSummary CalculateAfterApi { get; set; }
        [JsonProperty(Order = 13)]
        public string ApiCacheKey { get; set; }
        [JsonProperty(Order = 14)]
        public int NumOfClientKeys { get; set; }
        [JsonProperty(Order = 17)]
        public List<FunctionClientKeyPerformanceSummary> ClientKeys { get; set; } = new List<FunctionClientKeyPerformanceSummary>();
        [JsonProperty(Order = 16)]
        public double UsedDataPercentage { get; set; }

        public void StartRecalculatePerformance(bool isPriorApi)
        { 
            _performanceMode = isPriorApi ? PerformanceMode.PriorApi : PerformanceMode.PostApi;

            // Creates each phase summary only once, so a second recalculation in the same phase
            // reuses it and the later Stop overwrites its values.
            if (isPriorApi && CalculateBeforeApi == null)
                CalculateBeforeApi = new FunctionCalculatePerformanceSummary();
            else if(!isPriorApi && CalculateAfterApi == null)
                CalculateAfterApi = new FunctionCalculatePerformanceSummary();

            _recalculateStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns false when no recalculation is open, letting callers tell a counted call from an
        /// ignored one.
        /// </summary>
        public bool TryAddCalculationCount()
        {
            switch (_performanceMode)
            {
                case PerformanceMode.PriorApi:
                    _calculationCountPriorApi++;
                    return true;
                case PerformanceMode.PostApi:
                    _calculationCountAfterApi++;
                    return true;
                case PerformanceMode.None:
                default:
                    return false;
            }
        }

        public void StopRecalculatePerformance(bool isPriorApi)
        {
            // Measured from the last StartRecalculatePerformance; the isPriorApi argument, not the
            // stored mode, picks which phase receives the values.
            var refreshDuration = DateTime.UtcNow - _recalculateStartTime;
            if (isPriorApi && CalculateBeforeApi != null)
            {
                CalculateBeforeApi.TotalRefreshTime = NumberUtils.Round(refreshDuration.TotalSeconds, 2);
                CalculateBeforeApi.NumOfFunctionCalls = _calculationCountPriorApi;
                _calculationCountPriorApi = 0;
            }
            else if (!isPriorApi && CalculateAfterApi != null)
            {
                CalculateAfterApi.TotalRefreshTime = NumberUtils.Round(refreshDuration.TotalSeconds, 2);
                CalculateAfterApi.NumOfFunctionCalls = _calculationCountAfterApi;
                _calculationCountAfterApi = 0;
            }

            _recalculateStartTime = DateTime.MinValue;
            _performanceMode = PerformanceMode.None;
        }

        internal override void Update(PerformanceSummaryBase other)
        {
            base.Update(other);
            var otherFunction = other as FunctionPerformanceSummary;
            if (otherFunction != null)
            {
                if(otherFunction.AggType != null)
                    AggType = otherFunction.AggType;
                if(otherFunction.ApiCacheKey != null)
                    ApiCacheKey = otherFunction.ApiCacheKey;
                // A null or empty client-key list does not replace an existing one, and a zero key
                // count does not clear a count that is already set.
                if(otherFunction.ClientKeys != null && otherFunction.ClientKeys.Any())
                    ClientKeys = otherFunction.ClientKeys;
                if (otherFunction.NumOfClientKeys > 0)
                    NumOfClientKeys = otherFunction.NumOfClientKeys;
                if(otherFunction.CalculateBeforeApi != null)
                    CalculateBeforeApi = otherFunction.CalculateBeforeApi;
                if(otherFunction.CalculateAfterApi != null)
                    CalculateAfterApi = otherFunction.CalculateAfterApi;
            }
        }
        
        internal override void SetTotal()
        {
            // An absent phase counts as zero, but a null ApiTime makes the sum null and leaves
            // TotalTime null; for example, 0.4 + 1.1 + 0.3 gives 1.8.
            var totalTime = (CalculateBeforeApi?.TotalRefreshTime).GetValueOrDefault() + ApiTime + (CalculateAfterApi?.TotalRefreshTime).GetValueOrDefault();
            TotalTime = totalTime.HasValue ? NumberUtils.Round(totalTime.Value, 2) : (double?)null;
            var totalUsed = ClientKeys?.Sum(ck => ck.NumOfCalculatedResultsReceived) ?? 0;
            var total = ClientKeys?.Sum(ck => ck.NumOfCalculatedResultsSent) ?? 0;
            // Received over sent across all client keys, and 0 when nothing was received; 30
            // received of 40 sent gives 75.
            UsedDataPercentage = totalUsed == 0 ? 0 : NumberUtils.Round(totalUsed * 100d / total, 2);
        }
    }

    /// <summary>
    /// Time and call count of one recalculation phase, filled in by StopRecalculatePerformance.
    /// </summary>
    public class FunctionCalculatePerformanceSummary
    {
        public double? TotalRefreshTime { get; set; }
        public int? NumOfFunctionCalls { get; set; }
    }

    /// <summary>
    /// Per-client-key counts of calculated results sent and received; its percentage is 0 when
    /// nothing was sent, and 3 received of 4 sent gives 75.
    /// </summary>
    public class FunctionClientKeyPerformanceSummary
    {
        public string ClientKey { get; set; }
        public int NumOfCalculatedResultsSent { get; set; }
        public int NumOfCalculatedResultsReceived { get; set; }
        /// <summary>
        /// Computes received over sent, matching the summary-level ratio.
        /// </summary>
        public double UsedDataPercentage => NumOfCalculatedResultsSent == 0
            ? 0
            : NumberUtils.Round(NumOfCalculatedResultsReceived * 100.0 / NumOfCalculatedResultsSent, 2);
        // Should be in the end of json object
        public RequestPerformanceSummary RequestSummary { get; set; }
    }
}
