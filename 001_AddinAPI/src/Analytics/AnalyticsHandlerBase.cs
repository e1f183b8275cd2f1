/*
 * Base for analytics handlers that send a JSON event with a request supplied by the subclass.
 * SendTrackAnalytics queues TrackAnalyticsSync on the thread pool and returns without waiting.
 * TrackAnalyticsSync builds the request, adds the JSON body, executes it synchronously and returns
 * the outcome as a MultiParamResultHttp.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Analytics;

using DotNetUtils;

using RestSharp;

using SyncInterfaces.Interfaces;

namespace AddinAPI.Analytics
{
    public abstract class AnalyticsHandlerBase : IAnalyticsHandler
    {
        protected readonly IAppContext _appContext;
        protected AnalyticsHandlerBase(IAppContext appContext)
        {
            this._appContext = appContext;
        }

        public virtual void SendTrackAnalytics(AnalyticsData analytics, CancellationToken cts)
        {
            try
            {
                // Not awaited. The token stops the task only if it is cancelled before the task
                // starts, and this catch sees only scheduling failures, since TrackAnalyticsSync
                // catches its own.
                Task.Run(() => TrackAnalyticsSync(analytics), cts);
            }
            catch (Exception exc)
            {
                exc.LogExceptionError(GetType().Name + "SendTrackAnalytics");
            }
        }
        public virtual MultiParamResultHttp TrackAnalyticsSync(AnalyticsData analytics)
        {
            // Starts as unsuccessful with a default status code; only the failure callback or the
            // catch replaces it.
            MultiParamResultHttp result = MultiParamResultHttp.Create(false, null, default(System.Net.HttpStatusCode));
            try
            {
                var request = GetRestRequest();
                request.AddParameter(Utils.APPLICATION_JSON, GetJson(analytics), ParameterType.RequestBody);

                var content = _appContext.RestClient.Execute(request);

                content.AfterResponse(cont => { }, res => {
                    result = res;
                });
            }
            catch (Exception exc)
            {
                result = exc.ToMultiParamResultHttp();
            }

            return result;
        }

        protected virtual string GetJson(AnalyticsData analytics)
        {
            var actionSreializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Only Action and Source are sent; subclasses can override GetJson to change the body.
            var action_Source = new { action = analytics.Action, source = analytics.Source };
            return actionSreializer.Serialize(action_Source);
        }
        public abstract RestRequest GetRestRequest();
    }
}
