/*
 * Fetches telemetry credentials over the host's existing REST client and turns them into
 * TelemetrySettings, or into a result with no settings and a status code that says why. HTTP and
 * body failures come back as a CredentialsResult instead of being thrown. An exception from the
 * request call itself reaches the caller; in TelemetryControlLoop, the init and re-arm handlers
 * catch it.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DotNetUtils;
using Newtonsoft.Json;
using RestSharp;
using SyncInterfaces.Interfaces;

namespace AddinManagers.Telemetry
{
    // Reads GET /api/badge/telemetry/credentials through the badge's already-authenticated
    // RestClientEx, with a copy of its request settings.
    public sealed class TelemetryCredentialsClient : ITelemetryCredentialsClient
    {
        private const string CredentialsPath = "/api/badge/telemetry/credentials";

        private readonly IAppContext _appContext;

        public TelemetryCredentialsClient(IAppContext appContext)
        {
            _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
        }

        public async Task<CredentialsResult> GetCredentialsAsync(CancellationToken ct)
        {
            // Without a RestClientEx there is no client to send through, so the result carries
            // status 0 and no settings.
            var client = _appContext.RestClient as RestClientEx;
            if (client == null)
            {
                return new CredentialsResult(null, 0);
            }

            // Cloning leaves the shared request settings untouched while compression is turned off
            // for this one request.
            RestRequestSettings settings = _appContext.RequestSettings.Clone();
            settings.AllowRestRequestCompression = false;
            var request = new RestRequestEx(CredentialsPath, Method.GET, settings);

            IRestResponse response = await client.ExecuteTaskAsyncEx(request, ct).ConfigureAwait(false);
            int statusCode = (int)response.StatusCode;

            // A rejected request (401 or 403) returns at once with its exact status code.
            if (response.StatusCode == HttpStatusCode.Unauthorized
                || response.StatusCode == HttpStatusCode.Forbidden)
            {
                return new CredentialsResult(null, statusCode);
            }
            if (!response.IsSuccessful())
            {
                // Preserve actual status; 599 only for transport (status==0).
                return new CredentialsResult(null, statusCode == 0 ? 599 : statusCode);
            }

            // A body that fails to parse, parses to null or has a blank API key is reported with
            // status 599, the same as a transport failure.
            CredentialsDto dto;
            try
            {
                dto = JsonConvert.DeserializeObject<CredentialsDto>(response.Content);
            }
            catch
            {
                return new CredentialsResult(null, 599);
            }
            if (dto == null || string.IsNullOrWhiteSpace(dto.ApiKey))
            {
                return new CredentialsResult(null, 599);
            }

            // Only the API key and environment name come from the server. The endpoint is the
            // configured default, the service name is fixed, and a missing env_name becomes an
            // empty string.
            var settingsOut = new TelemetrySettings(
                endpoint: TelemetrySettings.DefaultEndpoint,
                apiKey: dto.ApiKey,
                serviceName: "com-addin",
                envName: dto.EnvName ?? string.Empty);
            return new CredentialsResult(settingsOut, statusCode);
        }

        /// <summary>
        /// Maps the lowercase JSON field names. Any other fields in the body are ignored.
        /// </summary>
        private sealed class CredentialsDto
        {
            [JsonProperty("apikey")]
            public string ApiKey { get; set; }

            [JsonProperty("env_name")]
            public string EnvName { get; set; }
        }
    }
}
