/*
 * Calls for the server's dashboard side: the logo, dashboards and their widgets, creating and
 * updating published widgets, removing a widget from a dashboard, and fetching a widget's value,
 * image or insight text. Every call takes an ICallContext and returns a tuple whose second item is
 * a MultiParamResultHttp. The logo, value and image calls take a target file name and return
 * DownloadedFileData; the three Prepare methods return only a success flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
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
        Task<(WidgetSchemas, MultiParamResultHttp)> GetDashBoardsWidgets(ICallContext context, AnalyticsData analytics = null);
        /// <summary>
        /// The create, update and delete calls all take AnalyticsData, while in
        /// GetDashBoardsWidgets it is optional and defaults to null.
        /// </summary>
        Task<(Dashboard, MultiParamResultHttp)> CreateDashboard(ICallContext context, DashboardInput dashboard, AnalyticsData analytics);
        Task<(WidgetSchema, MultiParamResultHttp)> UpdatePublishedWidget(ICallContext context, int widgetId, WidgetSchema widgetSchema, AnalyticsData analytics);
        Task<(PublishItemWidget, MultiParamResultHttp)> CreatePublishedItemWidget(ICallContext context, int docId, PublishItemWidget input, AnalyticsData analytics);
        Task<(bool success, MultiParamResultHttp error)> DeleteWidgetFromDashboard(ICallContext context, int widgetId, int dashboardId, AnalyticsData analytics);
        Task<(DownloadedFileData fileData, MultiParamResultHttp result)> GetWidgetValue(ICallContext context, int id, string targetFile, FilterValuesList globalFilters, long? tagDateValue, DatePicker datePicker);
        /// <summary>
        /// Takes the same filter inputs as GetWidgetValue (global filter values, an optional tag
        /// date and a date picker) and adds width, dpi and a compression flag.
        /// </summary>
        Task<(DownloadedFileData fileData, MultiParamResultHttp result)> GetWidgetImage(ICallContext context, int id, string targetFile, int width, int dpi, FilterValuesList globalFilters, long? tagDateValue, DatePicker datePicker, bool compressImage);

        /// <summary>
        /// Without the flags only the insight text is asked for (what the insight-text refreshes need).
        /// </summary>
        Task<(ImageAndInsightTextModel result, MultiParamResultHttp error)> GetWidgetImageAndInsightText(ICallContext context, int id, FilterValuesList globalFilters, DatePicker datePicker, bool generateImage = false, bool generateText = true);
        Task<(bool success, MultiParamResultHttp error)> PrepareImages(ICallContext context, PrepareModel prepareModel);
        Task<(bool success, MultiParamResultHttp error)> PrepareValues(ICallContext context, PrepareModel prepareModel);
        Task<(bool success, MultiParamResultHttp error)> PrepareImagesAndInsightText(ICallContext context, List<PrepareWidgetModel> widgets, FilterValuesList globalFilters, DatePicker datePicker);
    }
}
