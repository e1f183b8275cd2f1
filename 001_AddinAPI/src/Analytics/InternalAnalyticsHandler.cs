/*
 * Sends analytics to the usage URL from the app context. It overrides only GetRestRequest, so the
 * body comes from AnalyticsHandlerBase.
 */
using AddinInterfaces.Interfaces;
using DotNetUtils;
using RestSharp;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using System.Diagnostics.CodeAnalysis;
using Talvezo.DotNet.Utils.Json;

namespace AddinAPI.Analytics
{
    /// <summary>
    /// Handler for our internal analytics utilizing the usage endpoint
    /// </summary>
    public class InternalAnalyticsHandler : AnalyticsHandlerBase
    {
        public InternalAnalyticsHandler(IAppContext appContext) : base(appContext)
        {
        }

        /// <summary>
        /// A new POST request is built on every call.
        /// </summary>
        public override RestRequest GetRestRequest()
        {
            return new RestRequestEx(_appContext.Urls.Usage, Method.POST, _appContext.RequestSettings);
        }
    }
}
