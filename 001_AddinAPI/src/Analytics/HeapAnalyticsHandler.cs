/*
 * Builds tracking requests for Heap. GetRestRequest supplies a POST request carrying the context's
 * request settings. GetJson combines one AnalyticsData with the current config settings into a
 * HeapAnalyticsData object and serializes it to JSON. Both methods override hooks of
 * AnalyticsHandlerBase.
 */
using System;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using RestSharp;
using Talvezo.DotNet.Utils.Json;
using System.Globalization;

namespace AddinAPI.Analytics
{
    [DataContract]
    public class HeapAnalyticsData
    {
        [DataMember(Name = "app_id")]
        public uint AppId { get; set; }

        [DataMember(Name = "identity")]
        public string Identity { get; set; }

        [DataMember(Name = "event")]
        public string Event { get; set; }

        /// <summary>
        /// Holds text rather than a DateTime. GetJson fills it with UTC now in the round-trip "O"
        /// format, so the value ends in Z and records the moment GetJson runs.
        /// </summary>
        [DataMember(Name = "timestamp")]
        public string TimeStamp { get; set; }

        [DataMember(Name = "properties")]
        public Dictionary<string, object> Properties { get; set; }
    }

    public class HeapAnalyticsHandler : AnalyticsHandlerBase
    {
        private const string Url = "https://heapanalytics.com/api/track";
        private const uint CurrentAppId = 0;

        public HeapAnalyticsHandler(IAppContext appContext) : base(appContext)
        {
        }

        public override RestRequest GetRestRequest()
        {
            return new RestRequestEx(Url, Method.POST, _appContext.RequestSettings);
        }

        protected override string GetJson(AnalyticsData analytics)
        {
            // Event is the raw action name, and the user name fills both Identity and the email
            // property. Config values are copied as they are, so null entries stay in the
            // dictionary instead of being left out.
            var data = new HeapAnalyticsData
            {
                AppId = CurrentAppId,
                Event = analytics.Action,
                Identity = _appContext.ConfigSettings.UserName,
                TimeStamp = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                Properties = new Dictionary<string, object>
                {
                    { "source", analytics.Source },
                    { "environment", _appContext.ConfigSettings.GetEnvironment() },
                    { "email", _appContext.ConfigSettings.UserName },
                    { "first_name", _appContext.ConfigSettings.UserFirstName },
                    { "last_name", _appContext.ConfigSettings.UserLastName },
                    { "name", _appContext.ConfigSettings.Name },
                    { "origination_name", _appContext.ConfigSettings.OrganizationName },
                    { "organization_id", _appContext.ConfigSettings.OrganizationId },
                    { "organization_account_id", _appContext.ConfigSettings.OrganizationAccountId },
                    { "role", _appContext.ConfigSettings.Role },
                    { "doc", analytics.FileBoxId },
                    { "doc_version", analytics.FileVersionId },
                    { "client_version", _appContext.Version },
                }
            };

            // The serialized contract is the request body text handed back to the base class.
            return JsonUtils.Serialize(data);
        }
    }
}
