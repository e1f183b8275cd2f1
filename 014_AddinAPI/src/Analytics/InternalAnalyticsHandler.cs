/*
 * Posts analytics to the application's own usage URL, reusing the base class's type-and-source
 * body and its background send path.
 */
using AddinInterfaces.Interfaces;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.RestSharp;
using RestSharp;
using SyncInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Analytics;

namespace AddinAPI.Analytics
{
    public class InternalAnalyticsHandler : AnalyticsHandlerBase
    {
        public InternalAnalyticsHandler(IAppContext appContext) : base(appContext) { }
        public override RestRequest GetRestRequest()
        {
            return new RestRequestEx(_appContext.Urls.Usage, Method.POST, _appContext.RequestSettings);
        }
    }
}
