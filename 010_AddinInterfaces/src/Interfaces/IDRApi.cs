/*
 * Declares the server API client. Most asynchronous calls return a tuple of the payload and a
 * MultiParamResultHttp, so callers read both the data and the HTTP outcome; the rest return their
 * model alone. Downloads take a target file path and a CancellationToken. Many calls take an
 * ICallContext, while the heartbeat, polling, download, analytics and file-box creation calls take
 * none. A group of void members drops cached widget schemas, filters or everything.
 */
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
        /// <summary>
        /// Has only a getter, so callers cannot swap the configuration provider.
        /// </summary>
        ISyncConfigurationProvider ConfigurationProvider { get; }
        /// <summary>
        /// Takes the version ids and returns the raw response body as a string next to the HTTP
        /// result.
        /// </summary>
        Task<(string Body, MultiParamResultHttp Result)> AddinHeartbeat(List<int> versionIds, CancellationToken cts);
        Task<(WidgetSchema widgetSchema, MultiParamResultHttp result)> CloneTableWidget(ICallContext context, int widgetId, string widgetKey, string suffix);

        /// <summary>The analytics session a desktop-app flow is tied to; null while analytics is off.</summary>
        string AnalyticsSessionId { get; }

        /// <summary>Downloads a generated report's workbook to targetFile.</summary>
        Task<(DownloadedFileData Path, MultiParamResultHttp Result)> GetReportExcel(string targetFile, int fileId, CancellationToken cts);
        /// <summary>Downloads a generated budget's workbook to targetFile.</summary>
        Task<(DownloadedFileData Path, MultiParamResultHttp Result)> GetBudgetExcel(string targetFile, int fileId, CancellationToken cts);

        /// <summary>The organisation's documents (without versions) with their lookup misses; a null result on a failure.</summary>
        Task<(AddinInterfaces.Models.Lookups.LookupFilesModel File, MultiParamResultHttp Result)> GetDocumentV2Task(ICallContext context);

        /// <summary>
        /// A drill-down report's CSV is downloaded to targetFile.
        /// </summary>
        Task<(DownloadedFileData Path, MultiParamResultHttp Result)> GetDrillDownCsv(string targetFile, int fileId, CancellationToken cts);

        /// <summary>
        /// valuesOnly defaults to false. The tuple names its file part File, where the report,
        /// budget and drill-down downloads name it Path.
        /// </summary>
        Task<(DownloadedFileData File, MultiParamResultHttp Result)> GetVersion(int versionId, string targetFile, CancellationToken cts, bool valuesOnly = false);
        /// <summary>
        /// documentId chooses the target document. currentVersionId is nullable, and password and
        /// scenario travel as plain strings.
        /// </summary>
        Task<(CreateDocumentResponse, MultiParamResultHttp)> UploadFile(ICallContext context,
            string localPath, int documentId, string documentVersionGuid, TagsValues tags, bool showInDashboard, int? currentVersionId, string password, string scenario, AnalyticsData analytics, CancellationToken cts);

        /// <summary>
        /// Unlike UploadFile, this takes no ICallContext and no document id; it carries a document
        /// name, tag config, a nullable parent and the kinds list instead.
        /// </summary>
        Task<(CreateDocumentResponse, MultiParamResultHttp)> CreateFileBox(
            string localPath, string documentVersionGuid, string documentName, List<TagConf> tagsConfig, TagsValues tags, bool showInDashboard, int? parent, string password, string scenario, string useType, IReadOnlyList<string> kinds, AnalyticsData analytics, CancellationToken cts);

        /// <summary>
        /// Returns CycleValues without an HTTP result, so a failure's status cannot be read from
        /// the return value.
        /// </summary>
        Task<CycleValues> GetScenarioCycleTags(ICallContext context, CycleTagRequest request);

        /// <summary>
        /// Looks up by file name, file GUID and version GUID with the sync file config. The answer
        /// shares the CreateDocumentResponse type with the upload calls.
        /// </summary>
        Task<(CreateDocumentResponse, MultiParamResultHttp)> GetDocumentData(ICallContext context, string fileNameOnly, string fileGuid, string versionGuid,
            SyncFileConfig syncFileConfig, AnalyticsData analyticsData);

       
        /// <summary>
        /// The same DocumentPassword type is sent and comes back in the tuple.
        /// </summary>
        Task<(DocumentPassword Data, MultiParamResultHttp Result)> SetDocumentPassword(ICallContext context, DocumentPassword response, AnalyticsData analytics);

        Task<TagConfs> GetDocumentVersionTags(ICallContext context);
        /// <summary>
        /// Like the dashboard, global filter, filebox tree and template calls next to it, this
        /// returns its model without an HTTP result.
        /// </summary>
        Task<Models.Filters.HiddenDashboard> GetHiddenDashboard(ICallContext context);
        Task<Models.Filters.GlobalFilterCreateResult> CreateGlobalFilter(ICallContext context, int dashboardId, Models.Filters.GlobalFilterCreateRequest request);
        Task<Models.Filebox.DocumentMiniList> GetFileboxTree(ICallContext context);
        Task<Models.Tables.TemplateCatalog> GetTemplates(ICallContext context);

        /// <summary>
        /// Takes both an input path and an output path plus the password, and returns the exported
        /// file beside the HTTP result.
        /// </summary>
        Task<(DownloadedFileData file, MultiParamResultHttp result)> ExportAsValues(ICallContext context, string localPath, string outPath, string password, AnalyticsData analytics, CancellationToken cts);

        /// <summary>
        /// kind is passed with the id and key, so the same call serves several widget kinds.
        /// </summary>
        Task<(WidgetSchema widgetSchema, MultiParamResultHttp result)> GetWidgetSchema(ICallContext context, int id, string widgetKey, WidgetKind kind);

        /// <summary>
        /// useCache has no default, unlike the optional flags elsewhere. The widget, one filter and
        /// the global filter list are all sent together.
        /// </summary>
        Task<(FilterValues, MultiParamResultHttp)> GetWidgetFilterValues(ICallContext context, Widget widget, FilterBase filter,
            FilterValuesList globalFilters,
            bool useCache);

        /// <summary>
        /// Sends the values column, the per-filter values, the global filters and the drill-down
        /// dimensions together with the widget and template ids.
        /// </summary>
        Task<(DrillDownModel, MultiParamResultHttp)> GetWidgetDrillDownData(ICallContext context, int id, int templateId,
            Val valuesColumn,
            List<FilterValues> filter,
            FilterValuesList globalFilters,
            DrillDownDimensions drilldownFilter,
            AnalyticsData analytics
        );

        /// <summary>
        /// Takes three id lists, for reports, functions and versions, and no ICallContext, so it
        /// can be called outside any workbook call.
        /// </summary>
        Task<(PollingResponseAddin, MultiParamResultHttp)> AddinPolling(List<int> reportIds, List<int> functionIds, List<int> versionIds, CancellationToken cts);

       /// <summary>
       /// timeTagValue is nullable, so a call can leave it out; cycle is a plain string.
       /// </summary>
       Task<(DocumentLite, MultiParamResultHttp)> GetLatestVersionForDocument(ICallContext context, int documentId, long? timeTagValue, string cycle, AnalyticsData analytics);
        /// <summary>
        /// Returns void, so callers have nothing to await and get no result back.
        /// </summary>
        void SendTrackAnalytics(AnalyticsData analytics, CancellationToken cts);

        Task<ServerVersionModel> GetServerVersion(ICallContext context);
        void DeleteAllCache();

        /// <summary>
        /// Cache removal comes in three grains: one widget schema by id, one filter, or all
        /// filters. DeleteAllCache above is the form without any key.
        /// </summary>
        void ClearWidgetSchemaCache(int id);
        void DeleteFilterMemoryCache(FilterBase filter);
        void DeleteAllFilterMemoryCache();
        /// <summary>
        /// The table catalog and table creation calls return their models without an HTTP result.
        /// </summary>
        Task<AddinInterfaces.Models.Tables.ExTableCatalog> GetAvailableTables(ICallContext context);
        Task<AddinInterfaces.Models.Tables.ExTableCatalogItem> CreateExTable(ICallContext context, AddinInterfaces.Models.Tables.ExTableCreateRequest request);
        Task<List<AvailableFilter>> GetAvailableFilters(ICallContext context);
    }
}
