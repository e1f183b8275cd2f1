using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Reports;
using DotNetUtils;
using Talvezo.DotNet.Models.ReportBuilder;

namespace TelteBex.Reports
{
    /// <summary>
    /// The server calls of the reports: the commands that bring a report up to date, and cloning.
    /// </summary>
    public interface IReportsApi
    {
        Task<(ReportAndCommands, MultiParamResultHttp)> GetReportCommands(ICallContext context, ReportsCommandsRequest request, AnalyticsData analytics);
        Task<(ReportCloneResponse, MultiParamResultHttp)> CloneReport(ICallContext context, ReportCloneRequest request, int reportId, AnalyticsData analytics);
    }
}
