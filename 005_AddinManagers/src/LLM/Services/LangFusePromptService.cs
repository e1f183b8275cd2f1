/*
 * Fetches named prompt templates from a LangFuse HTTP API and fills in their placeholders. The
 * constructor builds a single HttpClient with base address, timeout, Basic credentials and a JSON
 * Accept header. Every request from this instance goes through that client, and Dispose releases
 * it. GetPromptAsync calls GetPromptMetadataAsync to download and deserialize the prompt, then
 * passes its content to RenderPromptTemplate. RenderPromptTemplate calls ReplaceIgnoreCase once
 * per variable. ValidateConfigurationAsync sends one probe request and reports only success or
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AddinManagers.LLM.Interfaces;
using AddinManagers.LLM.Models;
using DotNetUtils;
using Newtonsoft.Json;

namespace AddinManagers.LLM.Services
{
    /// <summary>
    /// Service for managing prompts through LangFuse API
    /// Implementation of ILangFusePromptService interface
    /// </summary>
    public class LangFusePromptService : ILangFusePromptService, IDisposable
    {
        private readonly LangFuseConfiguration _configuration;
        /// <summary>
        /// Owned by this instance, reused for all calls, and disposed in Dispose.
        /// </summary>
        private readonly HttpClient _httpClient;

        #region Constructor

        /// <summary>
        /// Initializes a new instance of LangFusePromptService
        /// </summary>
        /// <param name="configuration">LangFuse configuration</param>
        public LangFusePromptService(LangFuseConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

            // BaseUrl must be an absolute URI, otherwise the Uri constructor throws and the
            // service is not created.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(_configuration.BaseUrl),
                Timeout = TimeSpan.FromSeconds(_configuration.TimeoutSeconds)
            };

            // Configurar autenticación Basic Auth con PublicKey y SecretKey
            string encodedWhatItreallyIs = Convert.ToBase64String(
                Encoding.ASCII.GetBytes($"{_configuration.PublicKey}:{_configuration.SecretKey}")
            );

            // Set once on the default headers, so the same Basic credentials
            // ("PublicKey:SecretKey" in Base64) go with every request.
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", encodedWhatItreallyIs);

            _httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json")
            );
        }

        #endregion

        #region ILangFusePromptService Implementation

        /// <summary>
        /// Errors are logged when logging is enabled and then rethrown unchanged, so callers see
        /// the same exceptions as from GetPromptMetadataAsync.
        /// </summary>
        public async Task<string> GetPromptAsync
            (
            string promptName,
            Dictionary<string, string> variables = null,
            string version = null,
            CancellationToken cancellationToken = default
            )
        {
            if (string.IsNullOrWhiteSpace(promptName))
                throw new ArgumentException("Prompt name cannot be null or empty", nameof(promptName));

            try
            {
                var promptMetadata = await GetPromptMetadataAsync(promptName, version, cancellationToken);
                if (promptMetadata == null)
                    throw new InvalidOperationException($"Prompt '{promptName}' not found");

                // A null variables dictionary becomes an empty one, so the template comes back
                // with its placeholders untouched.
                var renderedPrompt = RenderPromptTemplate(promptMetadata.Content, variables ?? new Dictionary<string, string>());

                if (_configuration.EnableLogging)
                {
                    LogHelper.Info($"LangFuse: Retrieved prompt '{promptName}' version '{promptMetadata.Version}'");
                }

                return renderedPrompt;
            }
            catch (Exception ex)
            {
                if (_configuration.EnableLogging)
                {
                    LogHelper.Error($"LangFuse Error: Failed to get prompt '{promptName}': {ex.Message}", ex);
                }
                // A bare throw keeps the original exception type and stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Any non-success status surfaces as HttpRequestException, a JSON failure as
        /// InvalidOperationException, and other failures, such as a timeout or cancellation, are
        /// wrapped in InvalidOperationException.
        /// </summary>
        public async Task<LangFusePrompt> GetPromptMetadataAsync
            (
            string promptName,
            string version = null,
            CancellationToken cancellationToken = default
            )
        {
            if (string.IsNullOrWhiteSpace(promptName))
                throw new ArgumentException("Prompt name cannot be null or empty", nameof(promptName));

            try
            {
                // Según documentación LangFuse API v2:
                // GET https://cloud.langfuse.com/api/public/v2/prompts/{promptName}

                string endpoint = $"/api/public/v2/prompts/{Uri.EscapeDataString(promptName)}";

                // Agregar versión como query parameter si se especifica
                if (!string.IsNullOrEmpty(version))
                {
                    // Both the name and the version are escaped, so characters like '/' or '&'
                    // cannot change the path or add query parameters.
                    endpoint += $"?version={Uri.EscapeDataString(version)}";
                }

                var response = await _httpClient.GetAsync(endpoint, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The response body is put into the message so the server's error detail
                    // reaches the log and the caller.
                    throw new HttpRequestException($"LangFuse API error: {response.StatusCode} - {errorContent}");
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                var promptData = JsonConvert.DeserializeObject<LangFusePrompt>(responseContent);

                // Asegurar que los campos requeridos están inicializados
                if (promptData.Config == null)
                    promptData.Config = new Dictionary<string, object>();

                // Empty collections replace missing JSON fields, so callers can enumerate Config,
                // Labels and Tags without null checks.
                if (promptData.Labels == null)
                    promptData.Labels = new List<string>();

                if (promptData.Tags == null)
                    promptData.Tags = new List<string>();

                return promptData;
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"Error parsing prompt metadata for '{promptName}': {ex.Message}", ex);
            }
            catch (Exception ex) when (!(ex is HttpRequestException))
            {
                throw new InvalidOperationException($"Error retrieving prompt metadata for '{promptName}': {ex.Message}", ex);
            }
        }

        public async Task<bool> ValidateConfigurationAsync()
        {
            try
            {
                // Test básico de conectividad usando el endpoint list prompts
                var response = await _httpClient.GetAsync("/api/public/v2/prompts", CancellationToken.None);
                // A 404 from the list endpoint still counts as valid because the server answered
                // and accepted the credentials. Any thrown exception gives false.
                return response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NotFound;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Template Processing (Simplified)

        private static string RenderPromptTemplate(string template, Dictionary<string, string> variables)
        {
            // A null or empty template is returned as it is, and no variable is looked at.
            if (string.IsNullOrEmpty(template))
                return template;

            var rendered = template;

            // Case-insensitive replacement of each variable key
            foreach (var variable in variables)
            {
                // Empty keys are skipped, because "{{}}" would otherwise be replaced.
                if (string.IsNullOrEmpty(variable.Key))
                    continue;

                // Keys are matched as "{{key}}" placeholders, so key "name" replaces "{{name}}"
                // but not "username"; replacements run in dictionary order and later
                // keys can match text inserted by earlier ones.
                rendered = ReplaceIgnoreCase(rendered, "{{" + variable.Key + "}}", variable.Value ?? string.Empty);
            }

            return rendered;
        }

        /// <summary>
        /// Works like string.Replace but ignores case. Example: input "Hi {{NAME}}!", search
        /// "{{name}}", replacement "Ann". The match is found at index 3, so "Hi " and then "Ann"
        /// are appended. Start moves to 3+8=11, and no further match leaves "!" to append, which
        /// gives "Hi Ann!".
        /// </summary>
        private static string ReplaceIgnoreCase(string input, string search, string replacement)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(search))
                return input;

            var sb = new StringBuilder();
            int start = 0;

            while (start < input.Length)
            {
                int index = input.IndexOf(search, start, StringComparison.OrdinalIgnoreCase);
                if (index == -1)
                {
                    sb.Append(input.Substring(start));
                    break;
                }

                sb.Append(input.Substring(start, index - start));
                sb.Append(replacement);
                // Scanning resumes after the match in the input, never inside the inserted text,
                // so matches are replaced left to right without overlap. If a match ends the
                // string, the loop exits with nothing left to append.
                start = index + search.Length;
            }

            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// After this call the service cannot send any more requests.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
