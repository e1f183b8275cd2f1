/*
 * Extends the RestSharp client so that each execution can be logged and reported to an
 * IOperationsNotify observer. Sync calls, including those made through the overridden Execute, and
 * async calls follow the same steps. Each logs the outbound request, reports Begin with the
 * resource and runs the base request. It then reports Success or Fail according to IsSuccessful,
 * which needs a 200–399 status and a completed response.
 */
using System.Threading;
using System.Threading.Tasks;
using DotNetUtils.Interfaces;
using RestSharp;

namespace DotNetUtils
{
    public class RestClientEx : RestSharp.RestClient
    {
        public RestClientEx()
        {
        }

        public RestClientEx(System.Uri baseUrl) : base(baseUrl)
        {
        }

        public RestClientEx(string baseUrl) : base(baseUrl)
        {
        }

        public IOperationsNotify OperationsNotify { get; set; }
        public bool LogCalls { get; set; }

        public IRestResponse ExecuteEx(IRestRequest request, IRestClientContextInfo context = null)
        {
            return ExecuteInternal(request, context);
        }

        /// <summary>
        /// Calls base.Execute rather than Execute, because the override below routes back here and
        /// would recurse without end.
        /// </summary>
        private IRestResponse ExecuteInternal(IRestRequest request, IRestClientContextInfo context)
        {
            LogOutBound(request, context);

            if (OperationsNotify != null)
            {
                OperationsNotify.Begin(request.Resource);
            }

            var url = request.Resource;
            var res = base.Execute(request);

            if (res.IsSuccessful())
            {
                OperationsNotify?.Success(url);
            }
            else
            {
                OperationsNotify?.Fail(url);
            }

            return res;
        }

        private void LogOutBound(IRestRequest request, IRestClientContextInfo context)
        {
            // The payload is logged only when LogCalls is on and the context is null or sets
            // OverrideLogCalls, the same rule as IsOverrideLogs.
            if (LogCalls)
            {
                if (context == null || context.OverrideLogCalls)
                {
                    DotNetUtils.LogHelper.Info("OutBound -> " + request.Resource + " -> payload -> " +
                              request.Payload());
                }
            }
        }

        public async Task<IRestResponse> ExecuteTaskAsyncEx(IRestRequest request, CancellationToken token, IRestClientContextInfo context = null)
        {
            LogOutBound(request, context);

            if (OperationsNotify != null)
            {
                OperationsNotify.Begin(request.Resource);
            }

            var url = request.Resource;
            var res = await base.ExecuteTaskAsync(request, token);
            if (res.IsSuccessful())
            {
                OperationsNotify?.Success(url);
            }
            else
            {
                OperationsNotify?.Fail(url);
            }

            return res;
        }

        /// <summary>
        /// Sends plain Execute calls through the same logging and notification path, with no
        /// context.
        /// </summary>
        public override IRestResponse Execute(IRestRequest request)
        {
            return ExecuteInternal(request, null);
        }
    }
}
