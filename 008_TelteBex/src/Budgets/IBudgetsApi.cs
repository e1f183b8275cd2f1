using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Budgets;
using AddinInterfaces.Models.Reports;
using DotNetUtils;
using Talvezo.DotNet.Models.ReportBuilder;

namespace TelteBex.Budgets
{
    /// <summary>
    /// The server calls of the budgets: the commands that bring a budget up to date, and cloning.
    /// </summary>
    public interface IBudgetsApi
    {
        Task<(ReportAndCommands reportAndCommands, MultiParamResultHttp)> GetBudgetsCommands(ICallContext context, BudgetCommandsRequest request, AnalyticsData analytics);
        Task<(ReportCloneResponse, MultiParamResultHttp)> CloneBudget(ICallContext context, ReportCloneRequest request, int reportId, AnalyticsData analytics);
    }
}
