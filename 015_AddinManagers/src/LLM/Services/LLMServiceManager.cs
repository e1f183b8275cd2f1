/*
 * Keeps one process-wide registry of ILLMService instances keyed by name, together with the
 * service currently marked active and the last configuration passed in. Initialize or
 * UpdateConfiguration must run before GetActiveService can succeed, and only an
 * OpenAIConfiguration registers and activates a service there. Callers can add their own services
 * through RegisterService and switch between them with SetActiveService.
 */
using System;
using System.Collections.Generic;
using AddinManagers.LLM.Interfaces;
using AddinManagers.LLM.Models;
using AddinManagers.LLM.Providers;

namespace AddinManagers.LLM.Services
{
    public class LLMServiceManager
    {
        private static LLMServiceManager _instance;
        private readonly Dictionary<string, ILLMService> _services;
        private ILLMService _activeService;
        private LLMConfiguration _configuration;

        private LLMServiceManager()
        {
            // Names match case-insensitively, so "openai" finds a service registered as "OpenAI".
            _services = new Dictionary<string, ILLMService>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static LLMServiceManager Instance => _instance ?? (_instance = new LLMServiceManager());

        public void Initialize(LLMConfiguration configuration)
        {
            _configuration = configuration;

            // Initialize OpenAI service by default
            if (configuration is OpenAIConfiguration openAIConfig)
            {
                RegisterService("OpenAI", new OpenAIService(openAIConfig));
                SetActiveService("OpenAI");
            }
        }

        public void RegisterService(string name, ILLMService service)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            if (service == null)
                throw new ArgumentNullException(nameof(service));

            // Registering an existing name replaces that service, but if it was the active one,
            // _activeService keeps pointing at the old instance until SetActiveService runs again.
            _services[name] = service;
        }

        public void SetActiveService(string name)
        {
            if (!_services.TryGetValue(name, out var service))
                throw new InvalidOperationException($"Service '{name}' not found");

            _activeService = service;
        }

        public ILLMService GetActiveService()
        {
            if (_activeService == null)
                throw new InvalidOperationException("No active LLM service configured");

            return _activeService;
        }

        public ILLMService GetService(string name)
        {
            return _services.TryGetValue(name, out var service) ? service : null;
        }

        public IEnumerable<string> GetRegisteredServices()
        {
            return _services.Keys;
        }

        public LLMConfiguration GetConfiguration()
        {
            return _configuration;
        }

        public void UpdateConfiguration(LLMConfiguration configuration)
        {
            _configuration = configuration;
            // Re-running Initialize builds a fresh OpenAIService for an OpenAI configuration and
            // makes it active, even if another service had been selected.
            Initialize(configuration);
        }
    }
}
