/*
 * Builds API paths for dashboards, dashboard widgets and published-item widgets, keyed by
 * document, widget and dashboard IDs.
 */
using System.Net;
using SyncInterfaces.Urls;

namespace AddinAPI.Urls
{
    public class PublishUrls : BaseUrls 
    {
        /// <summary>
        /// The name is URL-encoded, so spaces or ampersands in it cannot split the query string;
        /// docId is an int and needs no encoding.
        /// </summary>
        public string PublishedItemLink(string name, int docId) => $"api/published_items/widget_id?name={WebUtility.UrlEncode(name)}&doc_id={docId}";

        public string AllDashboards => "api/dashboards/mini";

        public string CreateDashboard => "api/dashboards/";
        public string CreatePublishedItemWidget(int docId) => $"api/documents/{docId}/publish/create_widget";

        public string WidgetsSchema => $"api/dashboards/widgets";

        public string UpdatePublishedWidget(int id) => $"/api/dashboards/widgets/{id}";
        public string GetDeleteWidgetFromDashboard(int widgetId, int dashboardId) => $"/api/dashboards/{dashboardId}/widgets/{widgetId}";
        public PublishUrls(string machine) : base(machine)
        {
        }
    }
}
