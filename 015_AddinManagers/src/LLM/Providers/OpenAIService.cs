/*
 * Sends chat prompts to an HTTP chat-completions endpoint and turns the JSON reply into an
 * LLMResponse. The constructor builds one HttpClient that carries the timeout and auth headers,
 * and every call shares it until Dispose. SendPromptAsync hands off to SendPromptWithContextAsync,
 * which orders the messages, fills unset request values from the configuration, posts them, and
 * reports failures as error responses instead of throwing. GetCapabilities works out token limits
 * by matching substrings of the configured model name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using AddinManagers.LLM.Interfaces;
using AddinManagers.LLM.Models;

namespace AddinManagers.LLM.Providers
{
    /// <summary>
    /// OpenAI service implementation
    /// Supports GPT-3.5 and GPT-4 models
    /// </summary>
    public class OpenAIService : ILLMService
    {
        private readonly OpenAIConfiguration _configuration;
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="configuration">OpenAI configuration</param>
        public OpenAIService(OpenAIConfiguration configuration)
        {
            // The null check must come first because the HttpClient setup below reads
            // TimeoutSeconds from the configuration.
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

            // Its Timeout bounds every call. When the timeout expires, HttpClient raises a
            // TaskCanceledException, which the send method reports as a timeout.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(configuration.TimeoutSeconds)
            };

            // The Bearer header is only added when a key is set. Without a key, requests go out
            // with no authorization header.
            if (!string.IsNullOrEmpty(_configuration.ApiKey))
            {
                _httpClient.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _configuration.ApiKey);
            }

            if (!string.IsNullOrEmpty(_configuration.Organization))
            {
                // Added as a default header, so it is sent with every request from this client,
                // including the /models check.
                _httpClient.DefaultRequestHeaders.Add("OpenAI-Organization", _configuration.Organization);
            }
        }

        /// <summary>
        /// Send prompt without context
        /// </summary>
        /// <param name="request">LLM request</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>LLM response</returns>
        public async Task<LLMResponse> SendPromptAsync(LLMRequest request, CancellationToken cancellationToken = default)
        {
            // A new context carries no caller history, so the request holds only what a default
            // LLMContext contains plus the prompt.
            var context = new LLMContext();

            return await SendPromptWithContextAsync(request, context, cancellationToken);
        }

        /// <summary>
        /// Send prompt with context
        /// </summary>
        /// <param name="request">LLM request</param>
        /// <param name="context">LLM context</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>LLM response</returns>
        public async Task<LLMResponse> SendPromptWithContextAsync(LLMRequest request, LLMContext context, CancellationToken cancellationToken = default)
        {
            // Every failure in this block becomes an LLMResponse error rather than an exception.
            // This includes a null request or context, network errors and malformed reply JSON.
            try
            {
                // Timing covers the whole POST. The stopwatch is stopped before the reply body is
                // read, so ResponseTime leaves out reading and parsing the body.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                // Prepare messages
                var messages = new List<object>();

                // Add system prompt if provided
                if (!string.IsNullOrEmpty(context.SystemPrompt))
                {
                    // Message order is fixed: the system prompt first, then the history in its
                    // stored order, then the new user prompt last.
                    messages.Add(new { role = "system", content = context.SystemPrompt });
                }

                // Add context messages
                messages.AddRange(context.Messages.Select(m => new { role = m.Role, content = m.Content }));

                // Add current prompt
                if (!string.IsNullOrEmpty(request.Prompt))
                {
                    // An empty prompt is skipped, so the request can hold only the system and
                    // history messages.
                    messages.Add(new { role = "user", content = request.Prompt });
                }

                // Prepare request body
                var requestBody = new
                {
                    model = _configuration.Model,
                    messages = messages,
                    max_tokens = request.MaxTokens ?? _configuration.MaxTokens,
                    temperature = request.Temperature ?? _configuration.Temperature,
                    top_p = request.TopP ?? _configuration.TopP
                };

                // Send request
                var content = new StringContent(
                    JsonConvert.SerializeObject(requestBody),
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await _httpClient.PostAsync(
                    _configuration.ApiEndpoint + "/chat/completions",
                    content,
                    cancellationToken
                );

                stopwatch.Stop();

                if (!response.IsSuccessStatusCode)
                {
                    // The raw error body is put into the error message as it is, next to the
                    // status code.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    return LLMResponse.Error($"OpenAI API error: {response.StatusCode} - {errorContent}");
                }

                // Parsed as dynamic, so a reply that lacks choices, or has an empty choices array,
                // throws here or below and is reported through the general catch.
                var result = JsonConvert.DeserializeObject<dynamic>(await response.Content.ReadAsStringAsync());

                // Only the first choice's message content is kept; any other choices are dropped.
                var llmResponse = new LLMResponse
                {
                    IsSuccess = true,
                    Content = (string)result.choices[0].message.content,
                    Model = (string)result.model,
                    RequestId = (string)result.id,
                    ResponseTime = stopwatch.Elapsed
                };

                // Usage is optional. When it is absent, the token fields keep whatever values
                // LLMResponse starts with.
                if (result.usage != null)
                {
                    llmResponse.TotalTokens = (int?)result.usage.total_tokens;
                    llmResponse.PromptTokens = (int?)result.usage.prompt_tokens;
                    llmResponse.CompletionTokens = (int?)result.usage.completion_tokens;
                }

                return llmResponse;
            }
            catch (TaskCanceledException)
            {
                // A caller's cancellation token and a client timeout both land here, so both are
                // reported as "Request timeout".
                return LLMResponse.Error("Request timeout");
            }
            catch (Exception ex)
            {
                return LLMResponse.Error($"Error calling OpenAI: {ex.Message}");
            }
        }

        /// <summary>
        /// Validate configuration
        /// </summary>
        /// <returns>Validation result</returns>
        public async Task<bool> ValidateConfigurationAsync()
        {
            try
            {
                // A GET to /models checks both reachability and the auth headers. No cancellation
                // token is passed, so only the client Timeout limits it.
                var response = await _httpClient.GetAsync(_configuration.ApiEndpoint + "/models");
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get provider name
        /// </summary>
        /// <returns>Provider name</returns>
        public string GetProviderName()
        {
            return "OpenAI";
        }

        /// <summary>
        /// Get capabilities
        /// </summary>
        /// <returns>LLM capabilities</returns>
        public LLMCapabilities GetCapabilities()
        {
            // A new object is built on each call. The limits follow the configured model at the
            // time of the call.
            return new LLMCapabilities
            {
                SupportsStreaming = true,
                SupportsFunctionCalling = true,
                SupportsImageInput = false,
                SupportsMultipleMessages = true,
                MaxTokenLimit = GetMaxTokensForModel(_configuration.Model),
                MaxContextLength = GetContextLengthForModel(_configuration.Model),
                SupportedModels = new[] { "gpt-4", "gpt-4-turbo", "gpt-3.5-turbo", "gpt-3.5-turbo-16k" },
                DefaultTemperature = 0.7
            };
        }

        /// <summary>
        /// Get maximum tokens for model
        /// </summary>
        /// <param name="model">Model name</param>
        /// <returns>Maximum tokens</returns>
        private int GetMaxTokensForModel(string model)
        {
            // Order matters because Contains matches prefixes: "gpt-4-32k" must be tested before
            // "gpt-4", and "gpt-3.5-turbo-16k" before "gpt-3.5-turbo". For example, "gpt-4-turbo"
            // gives 8192 and "gpt-3.5-turbo-16k-0613" gives 16384. A null model throws.
            if (model.Contains("gpt-4-32k"))
                return 32768;
            if (model.Contains("gpt-4"))
                return 8192;
            if (model.Contains("gpt-3.5-turbo-16k"))
                return 16384;
            if (model.Contains("gpt-3.5-turbo"))
                return 4096;
            // Any name that matches none of the checks gets 4096.
            return 4096; // Default
        }

        /// <summary>
        /// Get context length for model
        /// </summary>
        /// <param name="model">Model name</param>
        /// <returns>Context length</returns>
        private int GetContextLengthForModel(string model)
        {
            // The context length is always reported as equal to the max token value.
            return GetMaxTokensForModel(model);
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // After this call the shared client is disposed, and the instance's HTTP calls cannot
            // be used again.
            _httpClient?.Dispose();
        }
    }
}
