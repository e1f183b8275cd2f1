/*
 * Sends budget requests to the server as POST calls through the APIBase generic helper, building
 * each URL from BudgetsUrls and a budget id. GetBudgetsCommands logs the request, posts it, and
 * for a non-null reply decodes and logs that too; CloneBudget posts a clone request and returns
 * the helper's result unchanged.
 */
using System.Threading.Tasks;
using AddinAPI.API;
using AddinAPI.Urls;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using RestSharp;
using SyncInterfaces.Interfaces;
using AddinInterfaces.Models.Reports;
using AddinInterfaces.Models.Budgets;

namespace TelteBex.Budgets
{
    public class BudgetsApi : APIBase, IBudgetsApi
    {
        private readonly BudgetsUrls _budgetsUrls;

        public BudgetsApi(IAppContext appContext, ControlObjects controlObjects, BudgetsUrls budgetsUrls
        ) : base(appContext, controlObjects)
        {
            _budgetsUrls = budgetsUrls;
        }

        public async Task<(ReportAndCommands reportAndCommands, MultiParamResultHttp)> GetBudgetsCommands(
            ICallContext context,
            BudgetCommandsRequest request,
            AnalyticsData analytics)
        {
            // The request must carry ReportMetadata, since its Id picks the URL and names the
            // logged payload files, e.g. id 7 gives budget_req_7.json.
            var urlApi = _budgetsUrls.GetBudgetCommands(request.ReportMetadata.Id);

            LogPayload(context, request, $"budget_req_{request.ReportMetadata.Id}.json");
            var (result, statusCodeResult) =
                await PostPutGenericWithResult<ReportAndCommands, BudgetCommandsRequest>(
                    context,
                    request,
                    urlApi,
                    analytics,
                    Method.POST);

            // A null result skips decoding and logging, but the status part is still returned to
            // the caller.
            if (result != null)
            {
                // Decoding runs before the response is logged, so budget_res_{id}.json holds the
                // result as it stands after DoDecode.
                result.DoDecode();
                LogPayload(context, result, $"budget_res_{request.ReportMetadata.Id}.json");
            }

            return (result, statusCodeResult);
        }
        
        public async Task<(ReportCloneResponse, MultiParamResultHttp)> CloneBudget(
            ICallContext context,
            ReportCloneRequest request,
            int reportId,
            AnalyticsData analytics)
        {
            // The URL depends only on the source budget id; the new name travels in the request
            // body.
            var urlApi = _budgetsUrls.CloneReport(reportId);

            return await PostPutGenericWithResult<ReportCloneResponse, ReportCloneRequest>(
                context,
                request,
                urlApi,
                analytics,
                Method.POST);
        }
    }
}
