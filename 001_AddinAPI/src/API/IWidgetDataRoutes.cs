using DotNetUtils;

namespace AddinAPI.API
{
    /// <summary>
    /// The data, drill-down and export routes of one widget kind, and the error resolver a failed
    /// response of that kind maps to.
    /// </summary>
    public interface IWidgetDataRoutes
    {
        string DataUrl(int widgetId, string cacheKey);
        string DrillDownUrl(int widgetId, string cacheKey);
        string DrillDownExportUrl(int widgetId, string cacheKey);
        string ResolverNameFor(MultiParamResultHttp response);
    }
}
