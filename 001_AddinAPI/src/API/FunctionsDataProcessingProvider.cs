using System.Collections.Generic;
using System.Linq;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;

namespace AddinAPI.API
{
    /// <summary>
    /// The function-data processing of an add-in: closes a function request's performance entry
    /// with what was sent, what came back and the server's cache key.
    /// </summary>
    public class FunctionsDataProcessingProvider
    {
        private static readonly FunctionsDataProcessingProvider Default = new FunctionsDataProcessingProvider();

        public static FunctionsDataProcessingProvider GetFunctionsDataProcessing(IAddinManager addinManager) => Default;

        public void StopFunctionDataPerformance((FunctionPerformanceSummaryAggregate aggregateDict, FunctionPerformanceSummary performance) performanceParams,
            Dictionary<string, long> clientKeyToNumOfValuesSentMap, CacheKey serverCacheKey, (WidgetProcessedData item1, MultiParamResultHttp item2) result)
        {
            var performance = performanceParams.performance;
            if (performance == null)
            {
                return;
            }
            performance.Stop();
            performance.ApiCacheKey = serverCacheKey?.cache_key;
            performance.NumOfClientKeys = clientKeyToNumOfValuesSentMap?.Count ?? 0;
            var received = result.item1?.FlatDataNew;
            foreach (var sent in clientKeyToNumOfValuesSentMap ?? new Dictionary<string, long>())
            {
                performance.ClientKeys.Add(new FunctionClientKeyPerformanceSummary
                {
                    ClientKey = sent.Key,
                    NumOfCalculatedResultsSent = (int)sent.Value,
                    NumOfCalculatedResultsReceived = received != null && received.TryGetValue(sent.Key, out var flat) ? flat.Count : 0,
                    RequestSummary = result.item1?.PerformanceData != null && result.item1.PerformanceData.TryGetValue(sent.Key, out var request) ? request : null
                });
            }
            var totalSent = performance.ClientKeys.Sum(k => (long)k.NumOfCalculatedResultsSent);
            performance.UsedDataPercentage = totalSent == 0 ? 0 : 100.0 * performance.ClientKeys.Sum(k => (long)k.NumOfCalculatedResultsReceived) / totalSent;
            // The refresh's summary keeps the first item of a function's id (the recalculation's):
            // this request's times and keys go into it.
            performanceParams.aggregateDict?.AddOrUpdate(performance);
        }
    }
}
