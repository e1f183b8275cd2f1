using System;
using System.Threading.Tasks;
using DotNetUtils;
using Newtonsoft.Json;
using RestSharp;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;

namespace AddinManagers.LLM.Services
{
    /// <summary>
    /// Service responsible for authenticating with AI Service 2026 and retrieving JWT token
    /// </summary>
    public class AIAuthenticationService
    {
        private readonly IAppContext _appContext;

        /// <summary>
        /// Initializes a new instance of AIAuthenticationService
        /// </summary>
        /// <param name="appContext">Application context containing configuration settings</param>
        public AIAuthenticationService(IAppContext appContext)
        {
            _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
        }

        /// <summary>
        /// Authenticates with AI Service 2026 and retrieves JWT token
        /// Stores the token in ConfigSettings.JwtToken
        /// </summary>
        /// <returns>True if authentication succeeded, false otherwise</returns>
        public async Task<bool> AuthenticateAndGetJwtTokenAsync()
        {
            try
            {
                ConfigSettings configSettings = _appContext.ConfigSettings;
                
                // Each missing prerequisite logs and returns false before any network call is
                // made.
                if (configSettings == null)
                {
                    LogHelper.Error("ConfigSettings is null in AppContext");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(configSettings.Host))
                {
                    LogHelper.Error("ServerUrl is not configured in ConfigSettings");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(configSettings.SessionId) || 
                    string.IsNullOrWhiteSpace(configSettings.CsrfToken))
                {
                    LogHelper.Error("SessionId or CsrfToken is missing in ConfigSettings");
                    return false;
                }

                // Build authentication endpoint URL
                string authEndpoint = $"{configSettings.Host}api/ai-service/v1/Authentication/authenticate";
                
                LogHelper.Info($"Authenticating with AI Service at: {authEndpoint}");

                // Create RestSharp request with headers from ConfigSettings
                RestRequestSettings requestSettings = _appContext.RequestSettings.Clone();
                
                var request = new RestRequestEx(authEndpoint, Method.POST, requestSettings);

                // Execute request asynchronously
                var response = await Task.Run(() => _appContext.RestClient.Execute(request));

                if (!response.IsSuccessful)
                {
                    LogHelper.Error($"Failed to authenticate with AI Service. {response.GetFullError()}");
                    return false;
                }

                // Parse response and extract token
                dynamic result = JsonConvert.DeserializeObject(response.Content);
                
                // The response format is: { "token": "..." }
                if (result?.token != null)
                {
                    // Property names are tried in order token, jwt, access_token; the first
                    // non-null one wins and is stored on the shared ConfigSettings.
                    configSettings.JwtToken = result.token;
                    LogHelper.Info("Successfully retrieved JWT token from AI Service");
                    return true;
                }
                else if (result?.jwt != null)
                {
                    // Fallback to "jwt" if "token" is not present
                    configSettings.JwtToken = result.jwt;
                    LogHelper.Info("Successfully retrieved JWT token from AI Service");
                    return true;
                }
                else if (result?.access_token != null)
                {
                    // Final fallback to "access_token"
                    configSettings.JwtToken = result.access_token;
                    LogHelper.Info("Successfully retrieved JWT token from AI Service");
                    return true;
                }
                else
                {
                    // Also reached when the body is empty or JSON null, since result is then null
                    // and every branch check fails.
                    LogHelper.Error($"JWT token not found in AI Service response (status {response.StatusCode}).");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including malformed JSON, is turned into false so callers only
                // need to check the return value.
                LogHelper.Error($"Unexpected error while authenticating with AI Service: {ex.Message}", ex);
                return false;
            }
        }
    }
}
