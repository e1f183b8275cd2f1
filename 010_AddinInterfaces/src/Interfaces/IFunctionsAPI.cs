/*
 * Declares the server calls that fetch function and metric schemas, their data and their
 * drill-downs, along with two cache clears. Each data call returns its result paired with the
 * MultiParamResultHttp of the request, so callers can check the HTTP outcome as well as the data.
 * Drill-down calls take the widget filters, the global filters and the drill-down dimensions as
 * separate arguments.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The server's function and metric widgets, their data and drill-downs.
    /// </summary>
    public interface IFunctionsAPI
    {
        /// <summary>
        /// This overload takes the request as a FunctionDataRequest object, while the next one
        /// takes it as a string.
        /// </summary>
        Task<(WidgetProcessedData item1, MultiParamResultHttp item2)> GetFunctionData(ICallContext context, Widget widget, FunctionDataRequest requestParams, bool returnRawString, AnalyticsData analytics);
        /// <summary>
        /// The string-request overload also takes keyToAddress and clientKeyToNumOfValuesSentMap,
        /// which map client keys to cell addresses and to counts of values sent.
        /// </summary>
        Task<(WidgetProcessedData item1, MultiParamResultHttp item2)> GetFunctionData(ICallContext context, Widget function, string requestParams, bool returnRawString, Dictionary<string, string> keyToAddress, AnalyticsData analytics, Dictionary<string, long> clientKeyToNumOfValuesSentMap);
        /// <summary>
        /// Returns nothing; httpResult is optional and null by default when no request result is at
        /// hand.
        /// </summary>
        void EmitDeletedFunctionError(ICallContext context, string idName, string errorCode, string schemaName, string cellAddress, MultiParamResultHttp httpResult = null);
        /// <summary>
        /// Returns a single DrillDownModel; the paginated variant below takes exactly the same
        /// parameters.
        /// </summary>
        Task<(DrillDownModel item1, MultiParamResultHttp item2)> GetFunctionDrillDownData(ICallContext context, Widget schema, Val valuesColumn, List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters, AnalyticsData analytics);
        Task<(DrillDownModel item1, MultiParamResultHttp item2)> GetFunctionDrillDownDataWithPagination(ICallContext context, Widget schema, Val valuesColumn, List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters, AnalyticsData analytics);
        /// <summary>
        /// Takes no values column, unlike the two drill-down data calls above it.
        /// </summary>
        Task<(DrillDownReportData item1, MultiParamResultHttp item2)> GetFunctionDrillDownReportData(ICallContext context, Widget schema, List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters, AnalyticsData analytics);
        /// <summary>
        /// GetFunctions and GetMetrics each have an overload without ids and an overload taking a
        /// list of ids.
        /// </summary>
        Task<(WidgetSchemas item1, MultiParamResultHttp item2)> GetFunctions(ICallContext context);
        Task<(WidgetSchemas item1, MultiParamResultHttp item2)> GetFunctions(ICallContext context, System.Collections.Generic.List<int> ids);
        Task<(WidgetSchemas item1, MultiParamResultHttp item2)> GetMetrics(ICallContext context);
        Task<(WidgetSchemas item1, MultiParamResultHttp item2)> GetMetrics(ICallContext context, List<int> ids);
        /// <summary>
        /// ids is optional and null by default here, unlike the id-taking GetMetrics overload.
        /// </summary>
        Task<(WidgetSchemas item1, MultiParamResultHttp item2)> GetMetricsQuietly(ICallContext context, List<int> ids = null);
        /// <summary>
        /// Clears the functions cache only; DeleteAllCache below clears the whole cache.
        /// </summary>
        void DeleteFunctionsCache();
        void DeleteAllCache();
        /// <summary>
        /// Returns a list of DrillDownModel for the given level, unlike the single model returned
        /// by the function drill-down calls; operandSchemas is optional.
        /// </summary>
        Task<(List<DrillDownModel> item1, MultiParamResultHttp item2)> GetMetricDrillDownData(ICallContext context, Widget metric, string level, FunctionDataQuery query, FilterValuesList globalFilters, AnalyticsData analytics, IReadOnlyCollection<WidgetSchema> operandSchemas = null);
        Task<(DrillDownReportData item1, MultiParamResultHttp item2)> GetMetricDrillDownReportData(ICallContext context, Widget metric, string level, FunctionDataQuery query, FilterValuesList globalFilters, AnalyticsData analytics);
    }
}
