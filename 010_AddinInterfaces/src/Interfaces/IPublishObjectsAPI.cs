using System.Threading.Tasks;
using AddinInterfaces.Models;
using DotNetUtils;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The server's dashboards and the widgets published to them.
    /// </summary>
    public interface IPublishObjectsAPI
    {
        Task<(DownloadedFileData fileData, MultiParamResultHttp result)> GetLogo(ICallContext context, string targetFile);
        Task<(Dashboards, MultiParamResultHttp)> GetDashboards(ICallContext context, AnalyticsData analytics);
        Task<(WidgetSchemas, MultiParamResultHttp)> GetDashBoardsWidgets(ICallContext context, AnalyticsData analytics);
        Task<(Dashboard, MultiParamResultHttp)> CreateDashboard(ICallContext context, DashboardInput dashboard, AnalyticsData analytics);
        Task<(WidgetSchema, MultiParamResultHttp)> UpdatePublishedWidget(ICallContext context, int widgetId, WidgetSchema widgetSchema, AnalyticsData analytics);
        Task<(PublishItemWidget, MultiParamResultHttp)> CreatePublishedItemWidget(ICallContext context, int docId, PublishItemWidget input, AnalyticsData analytics);
        Task<(bool success, MultiParamResultHttp error)> DeleteWidgetFromDashboard(ICallContext context, int widgetId, int dashboardId, AnalyticsData analytics);
    }
}
