// Second copies from IDRApi.cs, kept out of the build (Compile Remove in the project file): the first commit's
// forms of members that another form, or nothing, replaced. Each block says where the built form stands.
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using SyncInterfaces.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Talvezo.DotNet.ServerModels;

namespace AddinInterfaces.Interfaces
{
    public interface IDRApi
    {
        // IDRApi.GetOldWidgetSchemas as the first commit declared it: nothing calls it through IDRApi and nothing implements it
        Task<(WidgetSchemas, MultiParamResultHttp)> GetOldWidgetSchemas(ICallContext context, WidgetConfigs configs);
        // IDRApi.GetWidgetData as the first commit declared it: nothing calls it through IDRApi and nothing implements it
        /// <summary>
        /// Global filters and widget filters are passed separately, together with the active
        /// selector value.
        /// </summary>
        Task<(WidgetProcessedData, MultiParamResultHttp)> GetWidgetData(ICallContext context,
                                                                            Widget widget,
                                                                            FilterValuesList globalFilters,
                                                                            FilterValuesList widgetFilters,
                                                                            Val selector,
                                                                            AnalyticsData analytics);
        // IDRApi.GetLogicalId as the first commit declared it: nothing calls it through IDRApi and nothing implements it
        Task<(LogicalId, MultiParamResultHttp)> GetLogicalId(ICallContext context, int documentVersionId, string sheetName, string coordinate);
        // IDRApi.GetDataSelectors as the first commit declared it: nothing calls it through IDRApi and nothing implements it
        Task<(DataSelectors, MultiParamResultHttp)> GetDataSelectors(ICallContext context);
    }
}
