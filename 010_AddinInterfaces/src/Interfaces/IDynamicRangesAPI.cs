/*
 * Declares server calls for dynamic range schemas and data. Cloning, fetching, creating, renaming
 * and deleting are asynchronous and return a tuple with a MultiParamResultHttp. Reading and
 * clearing the schema cache are synchronous.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Filters;
using DotNetUtils;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces
{
    public interface IDynamicRangesAPI
    {
        Task<(DynamicRangesSchemas, MultiParamResultHttp)> CloneSchemas(ICallContext context, List<int> ids, AnalyticsData analytics);
        /// <summary>
        /// GetSchemas takes only the context for all schemas, or chosen ids plus analytics.
        /// </summary>
        Task<(DynamicRangesSchemas, MultiParamResultHttp)> GetSchemas(ICallContext context);

        Task<(DynamicRangesSchemas, MultiParamResultHttp)> GetSchemas(ICallContext context, List<int> ids, AnalyticsData analytics);

        /// <summary>
        /// One schema yields a DynamicRangeData, a list of ids yields a DynamicRangesData; both
        /// forms take global and widget filters.
        /// </summary>
        Task<(DynamicRangeData, MultiParamResultHttp)> GetData(ICallContext context, DynamicRangeSchema dynamicRangeSchema, FilterValuesList globalFilters, FilterValuesList widgetFilters, AnalyticsData analytics);

        Task<(DynamicRangesData, MultiParamResultHttp)> GetData(ICallContext context, List<int> ids, FilterValuesList globalFilters, FilterValuesList widgetFilters, AnalyticsData analytics);

        Task<(bool, MultiParamResultHttp)> Delete(ICallContext context, DynamicRangeSchema schema, AnalyticsData analytics);

        Task<(DynamicRangeSchema, MultiParamResultHttp)> Create(ICallContext context, CreateDynamicRangeSchema dynamicRange, AnalyticsData analytics);

        Task<(DynamicRangeSchema, MultiParamResultHttp)> Rename(ICallContext context, DynamicRangeSchema schema, string newName, AnalyticsData analytics);

        DynamicRangesSchemas GetSchemasFromCache();

        /// <summary>
        /// DeleteCache comes without ids and with a set of ids.
        /// </summary>
        void DeleteCache();

        void DeleteCache(IEnumerable<int> ids);
    }
}
