/*
 * Sends analytics events to Heap's fixed track endpoint. It overrides the base body with a Heap
 * event that carries the user, organisation, document and client version details from the app
 * context. The request is built with the shared request settings but no explicit per-call trace
 * format.
 */
using AddinInterfaces.Interfaces;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.Utils.RestSharp;
using RestSharp;
using System;
using System.Globalization;
using SyncInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Analytics;

namespace AddinAPI.Analytics
{
    public class HeapAnalyticsHandler : AnalyticsHandlerBase
    {
        /// <summary>
        /// Absolute endpoint, unlike the internal handler, which takes its URL from the app
        /// context.
        /// </summary>
        private const string Url = "https://heapanalytics.com/api/track";
        private const uint CurrentAppId = 0;
        
        public HeapAnalyticsHandler(IAppContext appContext) : base(appContext) { }

        public override RestRequest GetRestRequest()
        {
            return new RestRequestEx(Url, Method.POST, _appContext.RequestSettings);
        }

        protected override string GetJson(AnalyticsData analytics)
        {
            // The user name is used both as the event identity and as the "email" property; doc
            // and doc_version come from the event, and the other properties come from the current
            // settings.
            var body = new HeapAnalyticsData
            {
                AppId = CurrentAppId,
                Event = analytics.Action,
                Identity = _appContext.ConfigSettings.UserName,
                TimeStamp = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                Properties = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "source", analytics.Source },
                    { "environment", _appContext.ConfigSettings.GetEnvironment() },
                    { "email", _appContext.ConfigSettings.UserName },
                    { "first_name", _appContext.ConfigSettings.UserFirstName },
                    { "last_name", _appContext.ConfigSettings.UserLastName },
                    { "name", _appContext.ConfigSettings.Name },
                    { "origination_name", _appContext.ConfigSettings.OrganizationName },
                    { "organization_id", _appContext.ConfigSettings.OrganizationId },
                    { "role", _appContext.ConfigSettings.Role },
                    { "doc", analytics.FileBoxId },
                    { "doc_version", analytics.FileVersionId },
                    { "client_version", _appContext.Version }
                },
            };
            // Serialised with the shared JSON extension rather than the JavaScriptSerializer used
            // by the base, so the DataMember names become the keys.
            return body.Serialize(encodeUnicodeAnyway: true);
        }
    }
}
