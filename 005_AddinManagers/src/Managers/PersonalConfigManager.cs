/*
 * Caches the current user's personal configuration, a flat string-to-string map that is read from
 * and written to a REST endpoint. LoadConfig fetches the whole map and swaps it into the cache.
 * AddOrUpdate copies the cache, sets one key, swaps the copy in and then sends only that key with
 * PUT. GetValueOrDefault reads only the cache, while TryGetFresh fetches again without touching
 * it. The cache is tagged with the user name it belongs to, and a different current user discards
 * it. A failed reply that is also unauthenticated calls the optional callback with the session id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using Talvezo.DotNet.Utils.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyncInterfaces.Interfaces;

namespace AddinManagers.Managers
{
public class PersonalConfigManager : IPersonalConfigManager
{
    private readonly IAppContext _appContext;

    /// <summary>
    /// With no onAuthFailure callback, authentication failures are only logged.
    /// </summary>
    public PersonalConfigManager(IAppContext appContext, Action<string> onAuthFailure = null)
    {
        _appContext = appContext;
        _onAuthFailure = onAuthFailure;
    }

    public void LoadConfig()
    {
        // The user name is read before the request, so the cache is tagged with the user current
        // when the load began.
        var userName = _appContext?.ConfigSettings?.UserName;
        try
        {
            var loaded = GetPersonalConfiguration();
            // A null map means the request did not succeed, and control falls through to the user
            // check below.
            if (loaded != null)
            {
                _storageUserName = userName;
                _storage = loaded;
                return;
            }
        }
        catch (Exception e)
        {
            // The startup call is best-effort: leaving the storage unloaded lets the next
            // load retry, so don't surface this as an error-severity log entry.
            LogHelper.Warn($"{GetType().Name}.LoadConfig -> could not read personal config: {e.GetType().Name}");
        }

        // A failed load must not serve another user's configuration. Preserve the previous
        // storage only when the user is unchanged.
        if (!string.Equals(_storageUserName, userName, StringComparison.OrdinalIgnoreCase))
        {
            _storageUserName = null;
            _storage = null;
        }
    }

    public void AddOrUpdate(string key, string value)
    {
        try
        {
            var userName = _appContext?.ConfigSettings?.UserName;
            var current = _storage;
            // Starts from an empty map when nothing is cached or the cache belongs to another
            // user: if A's map is cached and B sets a key, B's cache then holds only that key
            // until the next LoadConfig.
            if (current == null || !string.Equals(_storageUserName, userName, StringComparison.OrdinalIgnoreCase))
            {
                current = null;
                _storageUserName = userName;
            }

            // A new dictionary is built rather than editing the published one, so a reference
            // already read by GetValueOrDefault never changes under it.
            var updated = current == null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(current);
            updated[key] = value;
            _storage = updated;

            // The cache is updated before the PUT, so a failed request leaves the new value
            // cached; a failure is only logged, and an exception is caught below.
            UpdatePersonalConfiguration(key, value);
        }
        catch (Exception e)
        {
            ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.AddOrUpdate");
        }
    }

    public string GetValueOrDefault(string key, string defaultValue = "")
    {
        try
        {
            var value = _storage?.GetValueOrDefault(key);
            // A stored empty value counts as absent, and so does a key in an unloaded cache: both
            // return defaultValue.
            return value.IsNullOrEmpty() ? defaultValue : value;
        }
        catch (Exception e)
        {
            ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.GetValueOrDefault");
            return defaultValue;
        }
    }

    public bool TryGetFresh(string key, out string value)
    {
        value = null;
        try
        {
            // Returns false only when the fetch fails or throws; a successful fetch without the
            // key still returns true, and the cache is never changed.
            var config = GetPersonalConfiguration();
            if (config == null)
            {
                return false;
            }

            value = config.GetValueOrDefault(key);
            return true;
        }
        catch (Exception e)
        {
            LogHelper.Warn($"{GetType().Name}.TryGetFresh -> could not read personal config: {e.GetType().Name}");
            return false;
        }
    }

    private Dictionary<string, string> GetPersonalConfiguration()
    {
        var callId = _appContext?.ConfigSettings?.SessionId;
        var requestSettings = _appContext.RequestSettings.Clone();
        requestSettings.AllowRestRequestCompression = false;
        var restRequest = new RestRequestEx(_appContext.Urls.PersonalConfiguration, RestSharp.Method.GET, requestSettings);
        var response = _appContext.RestClient.Execute(restRequest);
        // On failure the status code is logged and null is returned, which LoadConfig and
        // TryGetFresh treat as a failed read.
        if (!response.HttpIsNonEmptySuccess())
        {
            LogHelper.Warn($"Error {nameof(GetPersonalConfiguration)}: {response.StatusCode}");
            if (!response.IsAuthenticated())
            {
                // callId was read at the start, so the callback receives the session id in effect
                // when the request began.
                _onAuthFailure?.Invoke(callId);
            }

            return null;
        }

        // The body is HTML-decoded before parsing, and a malformed body makes Parse throw, which
        // callers catch.
        return PersonalConfigParser.Parse(System.Net.WebUtility.HtmlDecode(response.Content));
    }

    private void UpdatePersonalConfiguration(string key, string value)
    {
        var callId = _appContext?.ConfigSettings?.SessionId;
        var requestSettings = _appContext.RequestSettings.Clone();
        requestSettings.AllowRestRequestCompression = false;
        var restRequest = new RestRequestEx(_appContext.Urls.PersonalConfiguration, RestSharp.Method.PUT, requestSettings);
        // The body carries only the changed key, not the whole cached map.
        var personalConfiguration = new PersonalConfiguration { Storage = new Dictionary<string, string> { [key] = value } };
        restRequest.AddParameter(Utils.APPLICATION_JSON, JsonUtils.Serialize(personalConfiguration, true, false, false),
            RestSharp.ParameterType.RequestBody);
        var response = _appContext.RestClient.Execute(restRequest);

        if (!response.HttpIsNonEmptySuccess())
        {
            LogHelper.Warn($"Error {nameof(UpdatePersonalConfiguration)}: {response.StatusCode}");

            if (!response.IsAuthenticated())
            {
                _onAuthFailure?.Invoke(callId);
            }
        }
    }
        private readonly Action<string> _onAuthFailure;

        // Reference is swapped atomically; readers (GetValueOrDefault) see a consistent snapshot.
        private volatile Dictionary<string, string> _storage;

        // User the cached storage belongs to; a mismatch (logout/login as another user) discards the snapshot.
        private string _storageUserName;
    }

/// <summary>
/// Parses the Personal Configuration API response (<c>{ "personal_config": { ... } }</c>)
/// converting each primitive value to its string representation.
/// </summary>
internal static class PersonalConfigParser
{
    private const string StorageKey = "personal_config";

    /// <summary>
    /// Throws JsonException unless both the root and personal_config are objects, and keeps only
    /// non-null primitives: {"personal_config":{"a":1.5,"b":true,"c":null,"d":[1]}} yields a="1.5"
    /// and b="true".
    /// </summary>
    public static Dictionary<string, string> Parse(string json)
    {
        JToken root;
        // DateParseHandling.None keeps date-like strings as their original text instead of turning
        // them into DateTime values.
        using (var jsonReader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
        {
            root = JToken.ReadFrom(jsonReader);
        }

        if (!(root is JObject document))
        {
            throw new JsonException($"{StorageKey} response is a {root.Type}, not an object");
        }

        if (!(document[StorageKey] is JObject storage))
        {
            throw new JsonException($"{StorageKey} is {document[StorageKey]?.Type.ToString() ?? "missing"}, not an object");
        }

        var result = new Dictionary<string, string>();
        foreach (var property in storage.Properties())
        {
            if (property.Value is JValue primitive && primitive.Value != null)
            {
                result[property.Name] = AsString(primitive.Value);
            }
        }

        return result;
    }

    // Booleans as "true"/"false" (never "1"/"0"), everything else culture-invariantly.
    private static string AsString(object value)
    {
        // Convert.ToString on a bool would give "True", so booleans are lowercased explicitly.
        if (value is bool flag)
        {
            return flag ? "true" : "false";
        }

        // InvariantCulture keeps 1.5 as "1.5" even under a culture that writes "1,5".
        return System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }
}
}
