/*
 * Holds the user's personal key/value settings, fetched from the personal configuration endpoint
 * by LoadConfig and written back whole on every change. LoadConfig must run first; until it
 * succeeds Config is null, so reads return the default, and writes throw inside AddOrUpdate, where
 * the exception is only logged. Both requests start from Clone() of the app's request settings and
 * turn compression off.
 */
using System;
using System.Net;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.Utils.RestSharp;
using RestSharp;
using LogHelper = Talvezo.DotNet.Utils.Logging.LogHelper;
using SyncInterfaces.Interfaces;

namespace AddinManagers.Managers
{
    public class PersonalConfigManager : IPersonalConfigManager
    {
        private PersonalConfiguration Config { get; set; }
        private readonly IAppContext _appContext;
        
        public PersonalConfigManager(IAppContext appContext)
        {
            _appContext = appContext;
        }

        public void LoadConfig()
        {
            Config = GetPersonalConfiguration();
        }

        public void AddOrUpdate(string key, string value)
        {
            try
            {
                // Config changes in memory before the PUT, so the local value stays even if the
                // server update fails.
                Config.Storage[key] = value;

                // The full configuration is sent each time, not just the changed key.
                UpdatePersonalConfiguration(Config);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".AddOrUpdate");
            }
        }

        public string GetValueOrDefault(string key, string defaultValue = "")
        {
            try
            {
                // Null-conditional access lets a missing config or storage fall through to the
                // default.
                var value = Config?.Storage?.GetValueOrDefault(key);

                // Empty stored values are treated like missing ones and give the default.
                if (value.IsNullOrEmpty())
                {
                    return defaultValue;
                }

                return value;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".AddOrUpdate");
                return defaultValue;
            }
        }


        private PersonalConfiguration GetPersonalConfiguration()
        {
            RestRequestSettings settings = _appContext.RequestSettings.Clone();
            settings.AllowRestRequestCompression = false;

            var request = new RestRequestEx(_appContext.Urls.PersonalConfiguration, Method.GET, settings);
            var response = _appContext.RestClient.Execute(request);

            if (!response.HttpIsNonEmptySuccess())
            {
                LogHelper.Warn($"Error {nameof(GetPersonalConfiguration)}: {response.StatusCode}");
                // Callers get null here, which LoadConfig stores as Config.
                return null;
            }

            // The body is HTML-decoded before it is deserialized from JSON.
            return JsonUtils.Deserialize<PersonalConfiguration>(WebUtility.HtmlDecode(response.Content));
        }

        private void UpdatePersonalConfiguration(PersonalConfiguration config)
        {
            RestRequestSettings settings = _appContext.RequestSettings.Clone();
            settings.AllowRestRequestCompression = false;

            var request = new RestRequestEx(_appContext.Urls.PersonalConfiguration, Method.PUT, settings);

            request.AddParameter(GeneralUtils.APPLICATION_JSON, config.Serialize(), ParameterType.RequestBody);

            var response = _appContext.RestClient.Execute(request);

            if (!response.HttpIsNonEmptySuccess())
            {
                // A failed PUT is only logged; no exception reaches AddOrUpdate.
                LogHelper.Warn($"Error {nameof(UpdatePersonalConfiguration)}: {response.StatusCode}");
            }
        }
    }
}
