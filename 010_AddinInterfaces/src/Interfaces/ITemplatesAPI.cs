using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using DotNetUtils;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The server's templates (table schemas), cached once fetched.
    /// </summary>
    public interface ITemplatesAPI
    {
        Task<(TemplateTables dataTable, MultiParamResultHttp data)> GetSchemas(ICallContext context, List<int> ids);
        /// <summary>All the user's templates; the cache answers when it holds any.</summary>
        Task<(TemplateTables dataTable, MultiParamResultHttp data)> GetSchemas(ICallContext context);
        Task<TableScanExecutionGraph> GetScanExecutionGraph(ICallContext context, int templateId);
        Task<(DrillDownModel dataTable, MultiParamResultHttp data)> GetTemplateDrillDownData(ICallContext context, int templateId, Val valuesColumn, List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilter, AnalyticsData analytics);
        TemplateTables GetSchemasFromCache();
        TemplateTable GetSchemaFromCache(int id);
        void DeleteCache();
    }
}
