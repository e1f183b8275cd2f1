/*
 * Builds relative API paths to fetch a report's commands and to clone a report by its ID.
 */
using SyncInterfaces.Urls;

namespace AddinAPI.Urls
{
    public class ReportsUrls : BaseUrls
    {
        public ReportsUrls(string machine) : base(machine) { }

        public string GetReportCommands(int reportId) => $"api/exreports/reports/{reportId}/commands";
        public string CloneReport(int reportId) => $"api/exreports/reports/{reportId}/clone";
    }
}
