/*
 * Reports analytics to Mixpanel's track endpoint, but only for payloads that already carry a
 * Mixpanel event name, such as those rewritten by ComActionMap.TryApply. GetRestRequest derives
 * the endpoint from the ingest URL. GetJson merges fixed keys, organization, impersonation and
 * session data and the event's own properties into one event. ResolveEnvAndServer maps the
 * configured host to an environment and region. A static flag shared by all instances limits its
 * warning to once per process.
 */
using AddinInterfaces.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using DotNetUtils;
using SyncInterfaces.Interfaces;
using RestSharp;
using Talvezo.DotNet.Utils.Json;
using System.Text.RegularExpressions;

namespace AddinAPI.Analytics
{
    [DataContract]
    public class MixpanelAnalyticsData
    {
        [DataMember(Name = "event")]
        public string Event { get; set; }

        [DataMember(Name = "properties")]
        public Dictionary<string, object> Properties { get; set; }
    }

    public class MixpanelAnalyticsHandler : AnalyticsHandlerBase
    {
        private const string TrackPath = "/track";
        private const string EngagePath = "/engage";
        private const string EnvProd = "prod";
        private const string EnvTest = "test";
        private const string EnvDev = "dev";

        // Warn once per process when the configured serverUrl is unrecognized;
        // such sessions are reported as environment=dev.
        private static int _warnedUnrecognizedServerUrl;

        private readonly IAnalyticsSession _session;

        public MixpanelAnalyticsHandler(IAppContext appContext, IAnalyticsSession session) : base(appContext)
        {
            _session = session;
        }

        /// <summary>
        /// A null payload, or one without MixpanelEvent, returns a failed result and builds no
        /// request, so raw actions that no mapping rewrote never reach Mixpanel this way.
        /// </summary>
        public override DotNetUtils.MultiParamResultHttp TrackAnalyticsSync(AnalyticsData analytics)
        {
            if (string.IsNullOrEmpty(analytics?.MixpanelEvent))
            {
                return DotNetUtils.MultiParamResultHttp.Create(false);
            }

            return base.TrackAnalyticsSync(analytics);
        }
        
        /// <summary>
        /// Returns null when no ingest URL is configured. Trailing slashes and one /engage or
        /// /track suffix are removed before /track is appended, so "&lt;base&gt;/engage/" and
        /// "&lt;base&gt;/track" both become "&lt;base&gt;/track".
        /// </summary>
        public override RestRequest GetRestRequest()
        {
            // Normalize the configured ingest URL to its /track endpoint.
            var ingestUrl = _appContext.ConfigSettings?.MixPanelIngestUrl;
            if (string.IsNullOrEmpty(ingestUrl)) return null;

            var baseUrl = ingestUrl.TrimEnd('/');
            if (baseUrl.EndsWith(EngagePath, StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = baseUrl.Substring(0, baseUrl.Length - EngagePath.Length);
            }
            else if (baseUrl.EndsWith(TrackPath, StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = baseUrl.Substring(0, baseUrl.Length - TrackPath.Length);
            }

            var request = new RestRequestEx($"{baseUrl}{TrackPath}", Method.POST, _appContext.RequestSettings);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("accept", "application/json");
            return request;
        }

        protected override string GetJson(AnalyticsData analytics)
        {
            var config = _appContext.ConfigSettings;
            // A missing config or user id gives 0, so distinct_id becomes "0" and $user_id is left
            // out below.
            var userId = config?.UserId ?? 0;
            // Host is used whenever it is not blank; ServerUrl is only the fallback.
            var (environment, server) = ResolveEnvAndServer(!string.IsNullOrWhiteSpace(config?.Host) ? config.Host : config?.ServerUrl);

            // Every key set before the merge further down wins, not just the reserved ones,
            // because the merge skips keys that already exist. $insert_id is a fresh GUID on each
            // GetJson call.
            var properties = new Dictionary<string, object>
            {
                // Reserved keys (not overridable by the event's own properties).
                ["token"] = config?.MixPanelToken,
                ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["distinct_id"] = userId.ToString(),
                ["$insert_id"] = Guid.NewGuid().ToString(),

                // Site-config keys.
                ["surface"] = AnalyticsConstants.COM_SURFACE,
                ["environment"] = environment,
                ["source"] = AnalyticsConstants.COM_ADDIN_SOURCE,
                ["client_version"] = _appContext.Version,
            };

            if (userId > 0) properties["$user_id"] = userId.ToString();

            if (config != null)
            {
                properties["organization_id"] = config.OrganizationId.ToString();

                // Org-identity cluster; only set when non-empty.
                if (!string.IsNullOrEmpty(config.OrganizationName)) properties["organization_name"] = config.OrganizationName;
                if (!string.IsNullOrEmpty(config.OrganizationAccountId)) properties["organization_account_id"] = config.OrganizationAccountId;
                if (!string.IsNullOrEmpty(config.OrganizationCategory)) properties["organization_category"] = config.OrganizationCategory;
                if (!string.IsNullOrEmpty(config.IntegrationCore)) properties["integration_core"] = config.IntegrationCore;
                if (!string.IsNullOrEmpty(config.CoreInterface)) properties["core_interface"] = config.CoreInterface;
                if (config.IsCustomer.HasValue) properties["is_customer"] = config.IsCustomer.Value;

                // Admin-impersonation cluster, only when actually logged-as.
                if (config.IsLoggedAs)
                {
                    if (!string.IsNullOrEmpty(config.OriginalUserEmail)) properties["original_user_email"] = config.OriginalUserEmail;
                    if (!string.IsNullOrEmpty(config.OriginalUserRole)) properties["original_user_role"] = config.OriginalUserRole;
                }
            }

            properties["is_logged_in_as"] = config?.IsLoggedAs ?? false;

            // Only prod deployments resolve to a server other than "local", so test and dev events
            // carry no server key.
            if (!string.IsNullOrEmpty(server) && server != "local")
            {
                properties["server"] = server;
            }

            // Session correlation, only when a session id is present.
            var sessionId = _session?.CurrentSessionId;
            if (!string.IsNullOrEmpty(sessionId))
            {
                properties["flow_session_id"] = sessionId;
            }

            if (analytics.MixpanelProperties != null)
            {
                foreach (var kvp in analytics.MixpanelProperties)
                {
                    // The first writer wins: an event property named environment or token is
                    // ignored, while keys such as action_name and submit_status from ComActionMap
                    // pass through.
                    if (properties.ContainsKey(kvp.Key)) continue;
                    properties[kvp.Key] = kvp.Value;
                }
            }

            var payload = new MixpanelAnalyticsData
            {
                Event = string.IsNullOrEmpty(analytics.MixpanelEvent) ? analytics.Action : analytics.MixpanelEvent,
                Properties = properties,
            };

            return JsonUtils.Serialize(new List<MixpanelAnalyticsData> { payload });
        }

        /// <summary>
        /// Deployment resolution, recognized deployments only, in order:
        /// uk, ca, demo, eu, us2, us -> prod/&lt;region&gt;, testapp / test-[number] -> test/local,
        /// else fall through to dev/local.
        /// </summary>
        private static (string environment, string server) ResolveEnvAndServer(string serverUrl)
        {
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                WarnUnrecognizedServerUrl("(empty)");
                return (EnvDev, "local");
            }

            // Trimming, stripping trailing slashes and lowercasing make the checks below
            // case-insensitive. Matching compares the exact host, so a port or path makes no
            // difference but an extra subdomain does.
            var host = ExtractHost(serverUrl.Trim().TrimEnd('/').ToLowerInvariant());

            if (host == "ukapp.talvezo.com") return (EnvProd, "uk");
            if (host == "caapp.talvezo.com") return (EnvProd, "ca");
            if (host == "demoapp.talvezo.com") return (EnvProd, "demo");
            if (host == "euapp.talvezo.com") return (EnvProd, "eu");
            if (host == "us-2.talvezo.com") return (EnvProd, "us2");
            if (host == "app.talvezo.com") return (EnvProd, "us");
            // The pattern needs "test-", at least one digit and then a dot at the start of the
            // host. So "test-12.anything" resolves to test, while "test-a.anything" falls through
            // to dev.
            if (host == "testapp.talvezo.com" || Regex.IsMatch(host, @"^test-\d+\."))
            {
                return (EnvTest, "local");
            }

            WarnUnrecognizedServerUrl(serverUrl);
            return (EnvDev, "local");
        }

        private static string ExtractHost(string normalizedUrl)
        {
            // Only an absolute http or https parse is used directly. Input parsed with any other
            // scheme goes to the reparse below.
            if (Uri.TryCreate(normalizedUrl, UriKind.Absolute, out var absolute)
                && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            {
                return absolute.Host;
            }

            // No scheme, or a scheme-relative URL ("//host/path"): reparse as https
            // and take the host. Unparseable input leaves the host as-is.
            var schemeless = normalizedUrl.StartsWith("//") ? normalizedUrl.Substring(2) : normalizedUrl;
            return Uri.TryCreate("https://" + schemeless, UriKind.Absolute, out var reparsed)
                ? reparsed.Host
                : normalizedUrl;
        }

        private static void WarnUnrecognizedServerUrl(string serverUrl)
        {
            // Returns before claiming the flag when warnings are off, so a later call made with
            // warnings enabled can still log once.
            if (!DotNetUtils.LogHelper.IsWarnEnabled) return;
            // Atomically changes the flag from 0 to 1. Only the caller that sees the old 0
            // continues, so concurrent requests log at most one warning.
            if (System.Threading.Interlocked.CompareExchange(ref _warnedUnrecognizedServerUrl, 1, 0) != 0) return;

            // Logging failures are swallowed so the warning never breaks payload building. The
            // flag stays set, so the warning is not retried.
            try
            {
                DotNetUtils.LogHelper.Warn(
                    $"Mixpanel: serverUrl {serverUrl} matches no known deployment; events from this session are reported as environment=dev.");
            }
            catch
            {
            }
        }
    }
}
