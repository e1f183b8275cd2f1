/*
 * Sends chat prompts and forecast requests to a remote AI service as JSON POSTs and turns the
 * replies into LLMResponse or ForecastResponse objects. Both public request methods take the same
 * path: make sure a JWT exists, serialize the body, reset the shared HttpClient's default headers
 * with a bearer token and a trace id, and POST. On a 401 they re-authenticate and retry once with
 * the same trace id. Header state lives on the one client this object owns, so each call sets it
 * just before posting. Any exception is turned into an error response instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AddinManagers.LLM.Interfaces;
using AddinManagers.LLM.Models;
using AddinManagers.LLM.Services;
using DotNetUtils;
using Newtonsoft.Json;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;

namespace AddinManagers.LLM.Providers
{
    /// <summary>
    /// Microservice implementation of ILLMService
    /// </summary>
    public class AIService : ILLMService
    {
        /// <summary>
        /// Read only in the constructor, where it supplies the client timeout.
        /// </summary>
        private readonly AIServiceConfiguration _configuration;
        /// <summary>
        /// One client per instance, created here and disposed in Dispose; its DefaultRequestHeaders
        /// are rewritten on every request.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IAppContext _appContext;
        /// <summary>
        /// Stays null when no app context is given; token checks then pass without authenticating,
        /// and the 401 refresh reports failure.
        /// </summary>
        private readonly AIAuthenticationService _authService;

        public AIService(AIServiceConfiguration configuration, IAppContext appContext)
        {
            // Configuration is required, but appContext may be null.
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _appContext = appContext;
            // With TimeoutSeconds = 30, a POST running past 30 seconds is cancelled and reaches
            // the TaskCanceledException handler as "Request timeout".
            _httpClient = new HttpClient()
            {
                Timeout = System.TimeSpan.FromSeconds(configuration.TimeoutSeconds)
            };
            
            // Initialize authentication service if appContext is available
            if (appContext != null)
            {
                _authService = new AIAuthenticationService(appContext);
            }
        }

        /// <summary>
        /// Gets its result by ensuring a token, posting the prompt, system prompt and conversation
        /// texts, then parsing the reply in ProcessLLMResponse, with one retry on 401.
        /// </summary>
        public async Task<LLMResponse> SendPromptWithContextAsync(LLMRequest request, LLMContext context, CancellationToken cancellationToken = default)
        {
            try
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                
                // Ensure JWT token is available before making API call
                (bool success, string error) = await EnsureJwtTokenAsync();
                // A failed initial authentication ends the call before any request is sent.
                if (!success)
                {
                    return LLMResponse.Error(error);
                }
                
                // Null prompts become empty strings, so the JSON carries "" rather than null.
                var uiPrompt = request.Prompt ?? "";
                var systemPrompt = context.SystemPrompt ?? "";

                // Only message text is forwarded, in order, with roles dropped and blank entries
                // skipped: contents "Hi", "  ", "Bye" give ["Hi", "Bye"].
                var contexts = new System.Collections.Generic.List<string>();

                // Conversation context
                foreach (var message in context.Messages)
                {
                    if (!string.IsNullOrWhiteSpace(message.Content))
                    {
                        contexts.Add(message.Content);
                    }
                }

                // client_time is UTC with a literal trailing Z, formatted to whole seconds.
                var jsonContent = JsonConvert.SerializeObject(new
                {
                    ui_prompt = uiPrompt,
                    system_prompt = systemPrompt,
                    contexts = contexts.ToArray(),
                    metadata = new
                    {
                        client_time = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), // Client's current UTC time
                    },
                });

                var content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");

                // Set authorization header with JWT token
                SetJwtAuthorizationHeader();
                // The trace id is kept so the retry after a 401 is sent under the same id.
                string traceId = SetTraceHeader();

                // The path is appended directly to Host, so Host must end with a slash for a valid
                // URL.
                var url = _appContext.ConfigSettings.Host + "ai-service/external/v3/addin/run_ai_model";
                var response = await _httpClient.PostAsync(
                    url,
                    content,
                    cancellationToken);

                // Elapsed time covers the token check, serialization and the first POST.
                stopwatch.Stop();

                if (!response.IsSuccessStatusCode)
                {
                    // The body is read before any retry, so the error message below quotes the
                    // first response's body.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    
                    // Handle 401 by refreshing token and retrying once
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        (bool refreshSuccess, string refreshError) = await RefreshJwtTokenAndRetryAsync();

                        // The request is resent only when re-authentication succeeded; otherwise
                        // it falls through to the error return.
                        if (refreshSuccess)
                        {
                            // Re-set authorization header and retry the request
                            SetJwtAuthorizationHeader();
                            SetTraceHeader(traceId);
                            // A fresh StringContent is built from the same JSON string instead of
                            // resending the first content object.
                            response = await _httpClient.PostAsync(
                                url,
                                new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json"),
                                cancellationToken);

                            if (response.IsSuccessStatusCode)
                            {
                                return await ProcessLLMResponse(response, stopwatch);
                            }
                        }
                    }
                    
                    // Reached for any non-401 failure, a failed re-authentication, or a failed
                    // retry; in the last case the status shown is the retry's.
                    return LLMResponse.Error($"Microservice API error: {response.StatusCode} - {errorContent}");
                }

                return await ProcessLLMResponse(response, stopwatch);
            }
            catch (TaskCanceledException)
            {
                // Covers both the client timeout and cancellation through cancellationToken.
                return LLMResponse.Error("Request timeout");
            }
            catch (Exception ex)
            {
                // Other failures, including JSON parsing errors in ProcessLLMResponse, become
                // error responses, so callers get no exceptions.
                return LLMResponse.Error($"Error calling microservice: {ex.Message}");
            }
        }

        public string GetProviderName()
        {
            return "AI";
        }

        /// <summary>
        /// Ensures JWT token is available, authenticates if missing
        /// </summary>
        /// <returns>True if token is available or authentication succeeded, false if authentication failed</returns>
        private async Task<(bool success, string error)> EnsureJwtTokenAsync()
        {
            // Without a config or auth service this check passes and the request goes out without
            // a bearer token.
            if (_appContext?.ConfigSettings != null && _authService != null)
            {
                // Check if JWT token is missing
                if (string.IsNullOrWhiteSpace(_appContext.ConfigSettings.JwtToken))
                {
                    LogHelper.Info("JWT token not found, authenticating with AI Service...");
                    bool authSuccess = await _authService.AuthenticateAndGetJwtTokenAsync();
                    if (!authSuccess)
                    {
                        return (false, "Failed to authenticate with AI Service");
                    }
                }
            }
            // Also success when a token is already present; an expired token is caught later
            // through the 401 path.
            return (true, null);
        }

        /// <summary>
        /// Refreshes JWT token when it expires (401 response)
        /// </summary>
        /// <returns>True if token refresh succeeded, false otherwise</returns>
        private async Task<(bool success, string error)> RefreshJwtTokenAndRetryAsync()
        {
            // Re-authenticates unconditionally, whatever token is currently stored.
            if (_appContext?.ConfigSettings != null && _authService != null)
            {
                LogHelper.Info("JWT token expired, re-authenticating...");
                bool authSuccess = await _authService.AuthenticateAndGetJwtTokenAsync();
                if (!authSuccess)
                {
                    return (false, "Failed to re-authenticate with AI Service");
                }
                
                // Return success - caller will re-set authorization header
                return (true, null);
            }
            
            // With no auth service the 401 cannot be recovered, and the caller returns the
            // original error.
            return (false, "Authentication service not available");
        }

        /// <summary>
        /// Must run before SetTraceHeader, because clearing removes every default header, the trace
        /// header included.
        /// </summary>
        private void SetJwtAuthorizationHeader()
        {
            // Clear any existing authorization header
            _httpClient.DefaultRequestHeaders.Clear();

            // Set JWT token authorization header if available
            if (_appContext?.ConfigSettings != null && !string.IsNullOrWhiteSpace(_appContext.ConfigSettings.JwtToken))
            {
                // The token is read from ConfigSettings each time, so after re-authentication the
                // header uses whatever is stored there then.
                _httpClient.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _appContext.ConfigSettings.JwtToken);
            }
        }

        private string SetTraceHeader(string reuseTraceId = null)
        {
            // Removing first keeps a reused client from carrying two trace ids.
            _httpClient.DefaultRequestHeaders.Remove("X-Trace-id");
            // A reused id wins; otherwise a new one comes from the context's RequestSettings, or
            // from a fresh RestRequestSettings when there is none.
            string traceId = reuseTraceId ?? (_appContext?.RequestSettings ?? new RestRequestSettings()).NewTraceId();
            // A null id leaves the trace header off, and null is returned to the caller.
            if (traceId != null)
            {
                _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-Trace-id", traceId);
            }
            return traceId;
        }

        /// <summary>
        /// Parses the body dynamically so differently named fields are accepted; Content takes the
        /// first non-null of response, content, answer, so {"answer":"x"} gives "x".
        /// </summary>
        private async Task<LLMResponse> ProcessLLMResponse(HttpResponseMessage response, System.Diagnostics.Stopwatch stopwatch)
        {
            // Microservice response format
            var responseContent = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<dynamic>(responseContent);

            var llmResponse = new LLMResponse
            {
                IsSuccess = true,
                Content = result.response ?? result.content ?? result.answer,
                Model = result.model,
                RequestId = result.request_id,
                ResponseTime = stopwatch.Elapsed
            };

            // Extract usage information if available
            if (result.usage != null)
            {
                // Token counts come from a usage object with *_tokens names, or else from a tokens
                // object with short names; with neither they stay unset.
                llmResponse.TotalTokens = result.usage?.total_tokens;
                llmResponse.PromptTokens = result.usage?.prompt_tokens;
                llmResponse.CompletionTokens = result.usage?.completion_tokens;
            }
            else if (result.tokens != null)
            {
                llmResponse.TotalTokens = result.tokens?.total;
                llmResponse.PromptTokens = result.tokens?.prompt;
                llmResponse.CompletionTokens = result.tokens?.completion;
            }

            return llmResponse;
        }

        /// <summary>
        /// Missing fields fall back to the request: no forecast data gives an empty list, and
        /// missing points or method reuse the values that were sent.
        /// </summary>
        private async Task<ForecastResponse> ProcessForecastResponse(HttpResponseMessage response, ForecastRequest request, System.Diagnostics.Stopwatch stopwatch)
        {
            var responseContent = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<ForecastApiResponse>(responseContent);
            
            var forecastData = result.ForecastData ?? new System.Collections.Generic.List<double>();
            var forecastPoints = result.ForecastPoints ?? request.ForecastPoints;
            var method = result.Method ?? request.Method;
            
            var forecastResponse = ForecastResponse.Success(forecastData, forecastPoints, method);
            forecastResponse.ResponseTime = stopwatch.Elapsed;
            
            return forecastResponse;
        }

        /// <summary>
        /// Runs forecast model to generate future predictions based on historical data
        /// </summary>
        public async Task<ForecastResponse> RunForecastModelAsync(ForecastRequest request, CancellationToken cancellationToken = default)
        {
            // Mirrors SendPromptWithContextAsync with a forecast body, endpoint and parser,
            // including the token check and one retry on 401.
            try
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                
                // Ensure JWT token is available before making API call
                (bool success, string error) = await EnsureJwtTokenAsync();
                if (!success)
                {
                    return ForecastResponse.Error(error);
                }

                // A null DrContext sends null company, department and metric; a null method is
                // sent as "linear_regression", while ProcessForecastResponse falls back to the
                // request's own Method.
                var jsonContent = JsonConvert.SerializeObject(
                    new
                    {
                        dr_context = new
                        {
                            company = request.DrContext?.Company,
                            department = request.DrContext?.Department,
                            metric = request.DrContext?.Metric,
                        },
                        historical_data = request.HistoricalData?.ToArray(),
                        forecast_points = request.ForecastPoints,
                        method = request.Method ?? "linear_regression",
                    });

                var content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");
                
                // Set authorization header with JWT token
                SetJwtAuthorizationHeader();
                // Set after the authorization header because that step clears all default headers.
                string traceId = SetTraceHeader();

                // Same host concatenation rule as the prompt endpoint: Host needs a trailing
                // slash.
                var url = _appContext.ConfigSettings.Host + "ai-service/external/v3/addin/run_forecast_model";
                var response = await _httpClient.PostAsync(
                    url,
                    content, 
                    cancellationToken);

                stopwatch.Stop();

                if (!response.IsSuccessStatusCode)
                {
                    // Read before the retry, so a failed retry still reports this first body.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    
                    // Handle 401 by refreshing token and retrying once
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        (bool refreshSuccess, string refreshError) = await RefreshJwtTokenAndRetryAsync();
                        if (refreshSuccess)
                        {
                            // Re-set authorization header and retry the request
                            SetJwtAuthorizationHeader();
                            SetTraceHeader(traceId);

                            response = await _httpClient.PostAsync(
                                url,
                                new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json"), 
                                cancellationToken);
                            if (response.IsSuccessStatusCode)
                            {
                                // Elapsed time passed here is the value stopped after the first
                                // POST.
                                return await ProcessForecastResponse(response, request, stopwatch);
                            }
                        }
                    }
                    
                    // Covers non-401 errors, failed re-authentication and failed retries alike.
                    return ForecastResponse.Error($"Forecast API error: {response.StatusCode} - {errorContent}");
                }

                return await ProcessForecastResponse(response, request, stopwatch);
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                // Timeouts and caller cancellation both map to this message.
                return ForecastResponse.Error("Request timeout");
            }
            catch (Exception ex)
            {
                // Parsing failures in ProcessForecastResponse also end up here.
                return ForecastResponse.Error($"Error calling forecast service: {ex.Message}");
            }
        }

        /// <summary>
        /// Disposes the owned HttpClient, after which requests through this instance cannot be
        /// sent.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
