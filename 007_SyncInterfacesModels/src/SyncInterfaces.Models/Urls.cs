/*
 * Builds the backend's routes as relative paths without a leading slash, to be joined to the host
 * the client talks to. List routes turn ids into repeated id parameters through Ids, e.g.
 * FunctionsByIds([3, 7]) gives "api/functions?id=3&id=7"; an empty list gives "api/functions?id=".
 * Data routes add "?cache_key=..." through CacheKeyQuery only when a key is given, e.g.
 * FunctionDataV2(5) gives "api/v2/functions/5/data". Because CacheKeyQuery always opens with "?",
 * it is only appended to paths that have no query yet.
 */
using System.Collections.Generic;
using System.Net;
using SyncInterfaces.Urls;

namespace SyncInterfaces.Models
{
    /// <summary>
    /// The backend routes the application context hands to the API clients.
    /// </summary>
    public class Urls : BaseUrls
    {
        public Urls(string machine) : base(machine) { }

        /// <summary>
        /// The one-argument constructor leaves Host null; this one sets it once the base class has
        /// stored the machine key.
        /// </summary>
        public Urls(string machine, string host) : base(machine)
        {
            Host = host;
        }

        public string ServerVersion => "api/version";
        public string Usage => "api/usage";
        public string AddinPolling => "api/addin/polling";
        public string AddinHeartbeat => "api/addin/heartbeat";
        public string PersonalConfiguration => "api/personal_configuration";
        public string GetLogo() => "api/organization/logo";

        public string AllFunctions => "api/functions";
        /// <summary>
        /// string.Join with "&amp;id=" puts every id after the first under its own id key, so the
        /// server receives repeated parameters, not a comma list.
        /// </summary>
        public string FunctionsByIds(List<int> ids) => "api/functions?" + Ids(ids);
        public string FunctionSchema(int id) => $"api/functions/{id}";
        /// <summary>
        /// A cache key is escaped with Uri.EscapeDataString, so "a b" becomes "?cache_key=a%20b"; a
        /// null or empty key adds nothing.
        /// </summary>
        public string FunctionDataV2(int id, string cacheKey = null) => $"api/v2/functions/{id}/data" + CacheKeyQuery(cacheKey);
        public string GetFunctionFilterFieldsValuesV2(int id, string cacheKey) => $"api/v2/functions/{id}/filter_values" + CacheKeyQuery(cacheKey);
        public string GetFunctionDrillDownData(int id) => $"api/functions/{id}/drilldown";
        public string GetFunctionDrillDownDataWithPagination(int id, int page) => $"api/functions/{id}/drilldown?page={page}";
        public string GetFunctionDrillDownExportToCsv(int id, string cacheKey) => $"api/functions/{id}/drilldown/export" + CacheKeyQuery(cacheKey);
        public string GetTableDownData(int id) => $"api/extables/{id}/drilldown";

        public string AllMetrics => "api/metrics";
        public string MetricsByIds(List<int> ids) => "api/metrics?" + Ids(ids);
        public string MetricDataV2(int id, string cacheKey) => $"api/v2/metrics/{id}/data" + CacheKeyQuery(cacheKey);
        public string MetricDrillDown(int id, string cacheKey) => $"api/v2/metrics/{id}/drilldown" + CacheKeyQuery(cacheKey);
        public string MetricDrillDownExport(int id, string cacheKey) => $"api/v2/metrics/{id}/drilldown/export" + CacheKeyQuery(cacheKey);

        public string GetWidgetSchema(int id) => $"api/widgets/{id}";
        public string GetWidgetDrillDownData(int id) => $"api/widgets/{id}/drilldown";
        public string GetWidgetFilterField(int filterId) => $"api/filters/{filterId}/values";

        public string AllTemplates => "api/templates";
        public string Templates => "api/templates/catalog";
        public string TemplatesByIds(List<int> ids) => "api/templates?" + Ids(ids);
        public string GetTemplate(int id) => $"api/templates/{id}";
        public string GetTemplateExecutionGraph(int id) => $"api/templates/{id}/execution_graph";
        public string GetTemplateDrillDown(int id) => $"api/templates/{id}/drilldown";

        public string ExTablesCatalog => "api/extables/catalog";
        public string ExTablesCreate => "api/extables";

        public string GetGlobalFilter(int id) => $"api/global_filters/{id}";
        public string GetGlobalFilterValues(int id) => $"api/global_filters/{id}/values";
        public string GlobalFiltersByIds(List<int> ids) => "api/global_filters?" + Ids(ids);
        public string CreateGlobalFilter(int dashboardId) => $"api/global_filters?dashboard_id={dashboardId}";

        public string HiddenDashboard => "api/dashboards/hidden";
        public string GetWidgetData(int id) => $"api/dashboards/widgets/{id}/data";
        /// <summary>
        /// bool.ToString gives "True" or "False", so it is lowercased; GetWidgetImage(4, 96, true)
        /// gives "api/dashboards/widgets/4/image?dpi=96&amp;compress=true".
        /// </summary>
        public string GetWidgetImage(int id, int dpi, bool compressImage) => $"api/dashboards/widgets/{id}/image?dpi={dpi}&compress={compressImage.ToString().ToLowerInvariant()}";
        public string GetWidgetImageAndAiText(int id) => $"api/dashboards/widgets/{id}/image_ai_text";
        public string PrepareImages => "api/dashboards/widgets/images/prepare";
        public string PrepareImagesAndAiText => "api/dashboards/widgets/images/prepare_ai_text";

        /// <summary>
        /// WebUtility.UrlEncode turns spaces into "+", so "Q1 plan.xlsx" is sent as
        /// "name=Q1+plan.xlsx".
        /// </summary>
        public string CheckDocument(string fileName) => $"api/documents/check?name={WebUtility.UrlEncode(fileName)}";
        public string CheckDocumentByLocationUuid => "api/documents/check_by_location";
        /// <summary>
        /// The local path stays on this machine; only the names are sent.
        /// </summary>
        public string CreateFileBox(string fileName, string localPath, string fileNameNoExtension, string documentName) =>
            $"api/documents?file_name={WebUtility.UrlEncode(fileName)}&name={WebUtility.UrlEncode(string.IsNullOrEmpty(documentName) ? fileNameNoExtension : documentName)}";
        /// <summary>
        /// The document name falls back to fileNameNoExtension when documentName is null or empty;
        /// both names are URL-encoded.
        /// </summary>
        public string SubVersionToDocumentNoToken(int documentId) => $"api/documents/{documentId}/versions";
        /// <summary>
        /// ExportAsValuesV2 and DocumentVersionFile take the document id as a string and insert it
        /// unescaped.
        /// </summary>
        public string ExportAsValuesV2(string documentId) => $"api/v2/documents/{documentId}/export_values";
        /// <summary>
        /// A null timeTagValue leaves "time_tag=" empty, and a null cycle is sent as "cycle=".
        /// </summary>
        public string GetLatestForDocument(int documentId, long? timeTagValue, string cycle) => $"api/documents/{documentId}/latest?time_tag={timeTagValue}&cycle={WebUtility.UrlEncode(cycle ?? "")}";
        public string GetVersion(int versionId) => $"api/versions/{versionId}/file";
        public string GetVersionValuesOnly(int versionId) => $"api/versions/{versionId}/file?values_only=true";
        public string DocumentVersionFile(string documentId) => $"api/documents/{documentId}/file";
        public string GetDocumentPassword(int documentId) => $"api/documents/{documentId}/password";
        public string GetDocumentsV2WithoutVersions => "api/v2/documents?versions=false";
        public string GetDocumentsMini => "api/documents/mini";
        public string GetFileboxTags => "api/documents/tags";
        public string GetDocumentVersionTags => "api/documents/version_tags";
        public string GetDrillDownCsv(int fileId) => $"api/files/{fileId}/csv";
        public string GetReportExcel(int fileId) => $"api/files/{fileId}/excel";
    }
}
