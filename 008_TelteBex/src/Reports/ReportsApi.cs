/*
 * Sends report requests to the server through APIBase's PostPutGenericWithResult, building each
 * URL from ReportsUrls and a report id. GetReportCommands logs the request payload, sends it, and,
 * when a typed response comes back, calls DoDecode on it and logs it as well. CloneReport posts a
 * clone request for the given id and returns the result unchanged. Both methods return the typed
 * response together with its MultiParamResultHttp.
 */
using AddinAPI.API;
using AddinAPI.Urls;
using AddinInterfaces.Models;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using RestSharp;
using SyncInterfaces.Interfaces;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Reports;

namespace TelteBex.Reports
{
    public class ReportsApi : APIBase, IReportsApi
    {
        private readonly ReportsUrls _reportUrls;
        
        public ReportsApi(IAppContext appContext, ControlObjects controlObjects, ReportsUrls reportUrls) : base(
            appContext, controlObjects)
        {
            _reportUrls = reportUrls;
        }
        
        public async Task<(ReportAndCommands, MultiParamResultHttp)> GetReportCommands(ICallContext context, ReportsCommandsRequest request, AnalyticsData analytics)
        {
            var reportCommandsUrl = _reportUrls.GetReportCommands(request.ReportMetadata.Id);
            
            // Payload log files are named by report id, so report 12 gives "report_req_12.json"
            // here and "report_res_12.json" for the response.
            LogPayload(context, request, $"report_req_{request.ReportMetadata.Id}.json");
            
            var result = await PostPutGenericWithResult<ReportAndCommands, ReportsCommandsRequest>(context, request, reportCommandsUrl, analytics, Method.POST);
            
            // When there is no typed response, nothing is decoded or logged and the tuple is
            // returned as it is.
            if (result.Item1 != null)
            {
                result.Item1.DoDecode();

                LogPayload(context, result.Item1, $"report_res_{request.ReportMetadata.Id}.json");
            }
            
            return result;
        }

        public async Task<(ReportCloneResponse, MultiParamResultHttp)> CloneReport(ICallContext context, ReportCloneRequest request, int reportId, AnalyticsData analytics)
        {
            var reportCommandsUrl = _reportUrls.CloneReport(reportId);

            var result = await PostPutGenericWithResult<ReportCloneResponse, ReportCloneRequest>(context, request, reportCommandsUrl, analytics, Method.POST);

            return result;
        }
    }
}
