/*
 * Base for analytics senders: SendTrackAnalytics queues TrackAnalyticsSync on the thread pool and
 * returns without waiting for it. The sync path builds the subclass's request, attaches the JSON
 * from GetJson and executes it. Subclasses supply the endpoint through GetRestRequest and may
 * override GetJson to change the body shape.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Analytics;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.RestSharp;
using RestSharp;

using SyncInterfaces.Interfaces;
using System;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AddinAPI.Analytics
{
    public abstract class AnalyticsHandlerBase : IAnalyticsHandler
    {
        protected readonly IAppContext _appContext;
        protected AnalyticsHandlerBase(IAppContext appContext)
        {
            _appContext = appContext;
        }

        /// <summary>
        /// The returned task is not kept, so the catch sees only errors raised while queuing the
        /// work; failures inside the send end up in a result that nobody reads.
        /// </summary>
        public virtual void SendTrackAnalytics(AnalyticsData analytics, CancellationToken cts)
        {
            try
            {
                // If the token is already cancelled, the task is not started and nothing is sent.
                Task.Run(() => TrackAnalyticsSync(analytics), cts);
            }
            catch (Exception e)
            {
                e.LogExceptionError(GetType().Name + nameof(SendTrackAnalytics));
            }
        }

        /// <summary>
        /// The result starts from Create and is replaced only on timeout or forbidden responses or
        /// on an exception; a successful response leaves the initial value.
        /// </summary>
        public virtual MultiParamResultHttp TrackAnalyticsSync(AnalyticsData analytics)
        {
            var result  = MultiParamResultHttp.Create();
            try
            {
                var request = GetRestRequest();
                request.AddParameter(GeneralUtils.APPLICATION_JSON, GetJson(analytics), ParameterType.RequestBody);
                _appContext.RestClient.Execute(request).AfterResponse(
                                                                successAction: _ => { },
                                                                timeoutOrForbiddenAction: res => { result = res; });				
            }
            catch (Exception e)
            {
                result = e.ToMultiParamResultHttp();
            }

            return result;
        }
        /// <summary>
        /// Default body with just the action as "type" and the source.
        /// </summary>
        protected virtual string GetJson(AnalyticsData analytics)
        {	
            var body = new
                    {
                        type = analytics.Action,
                        source = analytics.Source
                    };
            return new JavaScriptSerializer().Serialize(body);
        }

        /// <summary>
        /// Each subclass returns a new request for its own endpoint.
        /// </summary>
        public abstract RestRequest GetRestRequest();
    }
}
