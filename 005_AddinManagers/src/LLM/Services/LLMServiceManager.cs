using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinManagers.LLM.Interfaces;
using AddinManagers.LLM.Models;
using AddinManagers.LLM.Providers;

namespace AddinManagers.LLM.Services
{
    /// <summary>
    /// Manager class for handling different LLM service instances
    /// </summary>
    public class LLMServiceManager
    {
        private static LLMServiceManager _instance;
        private readonly Dictionary<string, ILLMService> _services;
        private ILLMService _activeService;
        private LLMConfiguration _configuration;
        private ILangFusePromptService _langFuseService;

        private LLMServiceManager()
        {
            // Service names are matched case-insensitively, so "AI" and "ai" refer to the same
            // entry and the second registration replaces the first.
            _services = new Dictionary<string, ILLMService>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the singleton instance of the LLM service manager
        /// </summary>
        public static LLMServiceManager Instance
        {
            get
            {
                // The check and assignment are not synchronized, so two threads reaching this
                // first can each create an instance; only one survives in the field.
                if (_instance == null)
                {
                    _instance = new LLMServiceManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Initializes the LLM service manager with configuration
        /// </summary>
        /// <param name="configuration">The LLM configuration</param>
        /// <param name="appContext">The application context for logging and request tracking</param>
        public void Initialize(LLMConfiguration configuration, SyncInterfaces.Interfaces.IAppContext appContext)
        {
            _configuration = configuration;

            // Check if it's an AI service configuration
            var talvezoConfig = configuration as AIServiceConfiguration;
            // Only an AIServiceConfiguration registers and activates a service; any other
            // configuration type is stored but leaves the registry and active service unchanged.
            if (talvezoConfig != null)
            {
                // Always registers under the fixed name "AI", so calling Initialize again replaces
                // that entry with a new AIService built from the new configuration.
                RegisterService("AI", new AIService(talvezoConfig, appContext));
                SetActiveService("AI");
            }
        }

        /// <summary>
        /// Registers an LLM service
        /// </summary>
        /// <param name="name">Service identifier</param>
        /// <param name="service">Service instance</param>
        public void RegisterService(string name, ILLMService service)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            if (service == null)
                throw new ArgumentNullException(nameof(service));

            // Re-registering an existing name replaces the previous service without error; the
            // active service keeps pointing at the old instance until SetActiveService is called
            // again.
            _services[name] = service;
        }

        /// <summary>
        /// Sets the active LLM service
        /// </summary>
        /// <param name="name">Service identifier</param>
        public void SetActiveService(string name)
        {
            // A null name makes TryGetValue throw ArgumentNullException rather than the
            // InvalidOperationException below.
            if (_services.TryGetValue(name, out ILLMService service))
            {
                _activeService = service;
            }
            else
            {
                // A failed lookup leaves the previously active service in place.
                throw new InvalidOperationException($"Service '{name}' not found");
            }
        }

        /// <summary>
        /// Gets the currently active LLM service
        /// </summary>
        /// <returns>Active LLM service</returns>
        public ILLMService GetActiveService()
        {
            if (_activeService == null)
            {
                throw new InvalidOperationException("No active LLM service configured");
            }

            return _activeService;
        }

        /// <summary>
        /// Gets a specific LLM service by name
        /// </summary>
        /// <param name="name">Service identifier</param>
        /// <returns>LLM service instance</returns>
        public ILLMService GetService(string name)
        {
            // Returns null for an unknown name instead of throwing, unlike SetActiveService.
            _services.TryGetValue(name, out ILLMService service);
            return service;
        }

        /// <summary>
        /// Gets all registered service names
        /// </summary>
        /// <returns>Collection of service names</returns>
        public IEnumerable<string> GetRegisteredServices()
        {
            // This is a live view of the dictionary keys, so a caller enumerating it while a
            // service is registered will get an exception from the enumerator.
            return _services.Keys;
        }

        /// <summary>
        /// Gets the current configuration
        /// </summary>
        /// <returns>Current LLM configuration</returns>
        public LLMConfiguration GetConfiguration()
        {
            return _configuration;
        }

        /// <summary>
        /// Updates the configuration and reinitializes services
        /// </summary>
        /// <param name="configuration">New configuration</param>
        /// <param name="appContext">The application context for logging and request tracking</param>
        public void UpdateConfiguration(LLMConfiguration configuration, SyncInterfaces.Interfaces.IAppContext appContext)
        {
            // Initialize assigns the same field again; the effect is identical to calling
            // Initialize directly, and services registered under other names are kept.
            _configuration = configuration;
            Initialize(configuration, appContext);
        }

        /// <summary>
        /// Initializes the LangFuse service with the specified configuration
        /// </summary>
        /// <param name="langFuseConfig">LangFuse configuration</param>
        public void InitializeLangFuse(LangFuseConfiguration langFuseConfig)
        {
            if (langFuseConfig == null)
                throw new ArgumentNullException(nameof(langFuseConfig));

            // Each call replaces any earlier prompt service; callers holding the result of
            // GetLangFuseService keep the old instance.
            _langFuseService = new LangFusePromptService(langFuseConfig);
        }

        /// <summary>
        /// Gets a prompt from LangFuse by name
        /// </summary>
        /// <param name="promptName">Name of the prompt to retrieve</param>
        /// <param name="variables">Optional variables to substitute in the prompt</param>
        /// <param name="version">Optional version/label to retrieve</param>
        /// <returns>The retrieved prompt content</returns>
        public async Task<string> GetPromptAsync(string promptName, Dictionary<string, string> variables = null, string version = null)
        {
            // Prompt retrieval requires InitializeLangFuse to have been called first.
            if (_langFuseService == null)
            {
                throw new InvalidOperationException("LangFuse service not initialized. Call InitializeLangFuse() first.");
            }

            return await _langFuseService.GetPromptAsync(promptName, variables, version);
        }

        /// <summary>
        /// Gets the LangFuse service instance
        /// </summary>
        /// <returns>LangFuse prompt service, or null if not initialized</returns>
        public ILangFusePromptService GetLangFuseService()
        {
            return _langFuseService;
        }

        /// <summary>
        /// Checks if LangFuse service is available
        /// </summary>
        /// <returns>True if LangFuse service is initialized and available</returns>
        public bool IsLangFuseAvailable()
        {
            return _langFuseService != null;
        }

        /// <summary>
        /// Validates the LangFuse connection
        /// </summary>
        /// <returns>True if connection is valid</returns>
        public async Task<bool> ValidateLangFuseAsync()
        {
            // An uninitialized prompt service reports false here, whereas GetPromptAsync throws in
            // the same state.
            if (_langFuseService == null)
            {
                return false;
            }

            return await _langFuseService.ValidateConfigurationAsync();
        }
    }
}
