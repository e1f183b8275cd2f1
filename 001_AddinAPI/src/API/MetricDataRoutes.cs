/*
 * Maps a metric widget id and cache key to its data, drill-down and export URLs, and maps a failed
 * response to a resolver name using the error code found in the response body.
 */
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using SyncInterfaces.Models;

namespace AddinAPI.API
{
    /// <summary>
    /// URL and response-error-code routing for metric widgets.
    /// The endpoints return a structured error code in the response body,
    /// which selects the error resolver.
    /// </summary>
    public class MetricDataRoutes : IWidgetDataRoutes
    {
        private const string Generic = "GenericAPIError";

        private readonly SyncInterfaces.Models.Urls _urls;

        public MetricDataRoutes(SyncInterfaces.Models.Urls urls)
        {
            _urls = urls;
        }

        public string DataUrl(int widgetId, string cacheKey)
        {
            return _urls.MetricDataV2(widgetId, cacheKey);
        }

        public string DrillDownUrl(int widgetId, string cacheKey)
        {
            return _urls.MetricDrillDown(widgetId, cacheKey);
        }

        public string DrillDownExportUrl(int widgetId, string cacheKey)
        {
            return _urls.MetricDrillDownExport(widgetId, cacheKey);
        }

        /// <summary>
        /// A code found in the body is looked up in MetricErrorCatalog; a missing or empty code
        /// falls back to GenericAPIError.
        /// </summary>
        public string ResolverNameFor(MultiParamResultHttp response)
        {
            var code = ErrorCodeOf(response);
            return !string.IsNullOrEmpty(code) ? MetricErrorCatalog.Get(code).ResolverName : Generic;
        }

        /// <summary>
        /// A null response passes null content to the parser, and an empty error code is returned
        /// as null, so callers test one case only.
        /// </summary>
        public static string ErrorCodeOf(MultiParamResultHttp response)
        {
            var error = MetricResponseDetails.Parse(response?.Content).ErrorCode;
            return !string.IsNullOrEmpty(error) ? error : null;
        }
    }
}
