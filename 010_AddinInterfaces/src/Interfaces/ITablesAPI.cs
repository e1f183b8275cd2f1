/*
 * Lists table widgets, either all of them or by ids, and fetches one table's processed data under
 * global and widget filters, with a MultiParamResultHttp beside each result. DeleteTablesCache and
 * DeleteAllCache are the two ways of clearing cached data.
 */
using System.Threading.Tasks;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The server's table widgets and their data.
    /// </summary>
    public interface ITablesAPI
    {
        Task<(WidgetSchemas, MultiParamResultHttp)> GetTables(ICallContext context);
        Task<(WidgetSchemas, MultiParamResultHttp)> GetTables(ICallContext context, System.Collections.Generic.List<int> ids);
        Task<(WidgetProcessedData, MultiParamResultHttp)> GetTableData(ICallContext context, Widget table, FilterValuesList globalFilters, FilterValuesList widgetFilters, AnalyticsData analytics);
        void DeleteTablesCache();
        void DeleteAllCache();
    }
}
