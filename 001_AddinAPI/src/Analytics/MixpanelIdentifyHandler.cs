using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.Utils.Json;
using RestSharp;
using SyncInterfaces.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AddinAPI.Analytics
{
    /// <summary>
    /// Fires a single Mixpanel profile update at COM addin load so subsequent
    /// events for this user can be associated with the Mixpanel people profile.
    /// Fire-and-forget: posts a JSON array of one envelope
    /// (<c>[{ $token, $distinct_id, $set: { ... } }]</c>) to
    /// <c>&lt;MixPanelIngestUrl&gt;/engage</c>.
    /// </summary>
    public class MixpanelIdentifyHandler
    {
        private const string EngagePath = "/engage";
        private const string TrackPath = "/track";

        private readonly IAppContext _appContext;

        public MixpanelIdentifyHandler(IAppContext appContext)
        {
            _appContext = appContext;
        }

        /// <summary>
        /// Kicks off the identify call on a background task and returns
        /// immediately. Failures are logged and swallowed — a failed identify
        /// must never affect addin load.
        /// </summary>
        public void Identify()
        {
            try
            {
                // Not awaited: IdentifySync catches its own exceptions, so the task faults only on
                // errors outside that try.
                Task.Run(() => IdentifySync());
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "MixpanelIdentifyHandler.Identify");
            }
        }

        private MultiParamResultHttp IdentifySync()
        {
            var result = MultiParamResultHttp.Create(false);

            try
            {
                var config = _appContext?.ConfigSettings;

                // Silent no-op without a signed-in user, a token or an ingest URL.
                if (config == null || config.UserId <= 0 || string.IsNullOrEmpty(config.MixPanelToken)
                    || string.IsNullOrEmpty(config.MixPanelIngestUrl))
                {
                    return result;
                }

                var profile = new Dictionary<string, object>();

                // Profile fields, each omitted when empty.
                if (!string.IsNullOrEmpty(config.UserName)) profile["$email"] = config.UserName;
                if (!string.IsNullOrEmpty(config.UserFirstName)) profile["$first_name"] = config.UserFirstName;
                if (!string.IsNullOrEmpty(config.UserLastName)) profile["$last_name"] = config.UserLastName;
                if (!string.IsNullOrEmpty(config.Role)) profile["role"] = config.Role;

                // organization_id is always set, "0" when none is configured, matching what track
                // events carry.
                profile["organization_id"] = config.OrganizationId.ToString();

                // Org-identity properties; only added when non-empty.
                if (!string.IsNullOrEmpty(config.OrganizationName)) profile["organization_name"] = config.OrganizationName;
                if (!string.IsNullOrEmpty(config.OrganizationAccountId)) profile["organization_account_id"] = config.OrganizationAccountId;

                // $distinct_id must match the distinct_id on track events, both the user id as a
                // string, for events to join this profile.
                var envelope = new Dictionary<string, object>
                {
                    ["$token"] = config.MixPanelToken,
                    ["$distinct_id"] = config.UserId.ToString(),
                    ["$set"] = profile,
                };

                var payload = JsonUtils.Serialize(new List<Dictionary<string, object>> { envelope });

                // Same normalization as the track handler, but it targets /engage, e.g.
                // ".../track" becomes ".../engage".
                var baseUrl = config.MixPanelIngestUrl.TrimEnd('/');
                if (baseUrl.EndsWith(TrackPath, StringComparison.OrdinalIgnoreCase))
                {
                    baseUrl = baseUrl.Substring(0, baseUrl.Length - TrackPath.Length);
                }
                else if (baseUrl.EndsWith(EngagePath, StringComparison.OrdinalIgnoreCase))
                {
                    baseUrl = baseUrl.Substring(0, baseUrl.Length - EngagePath.Length);
                }

                var request = new RestRequestEx($"{baseUrl}{EngagePath}", Method.POST, _appContext.RequestSettings);
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("accept", "application/json");

                // Raw JSON request body.
                request.AddParameter(Utils.APPLICATION_JSON, payload, RestSharp.ParameterType.RequestBody);

                var response = _appContext.RestClient.Execute(request);

                // Only the failure callback records a result; on success result stays as the
                // initial failed value.
                response.AfterResponse(
                    (content) => { },
                    (res) => { result = res; });
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "MixpanelIdentifyHandler.IdentifySync");
                result = ex.ToMultiParamResultHttp();
            }

            return result;
        }
    }
}
