using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace DotNetUtils
{
    /// <summary>
    /// Readings of one REST answer, and a dictionary look-up that .NET Framework lacks.
    /// </summary>
    public static class RestResponseExtensions
    {
        /// <summary>
        /// A successful answer that carries a body.
        /// </summary>
        public static bool HttpIsNonEmptySuccess(this IRestResponse response)
            => response != null && response.IsSuccessful() && !string.IsNullOrEmpty(response.Content);

        /// <summary>
        /// False when the server refused the session (401 or 403).
        /// </summary>
        public static bool IsAuthenticated(this IRestResponse response)
            => response == null || (response.StatusCode != HttpStatusCode.Unauthorized && response.StatusCode != HttpStatusCode.Forbidden);

        /// <summary>
        /// The text the server gave for a refused request: the "message" (or "Message", "error") of a
        /// JSON body, else the body itself; null when there is none.
        /// </summary>
        public static string TryGetUserErrorMessage(this MultiParamResultHttp result)
        {
            var body = result?.ErrorMsgHttp?.Trim();
            if (string.IsNullOrEmpty(body))
                return null;
            if (!body.StartsWith("{"))
                return body;
            try
            {
                var json = JObject.Parse(body);
                var message = (json["message"] ?? json["Message"] ?? json["error"])?.ToString();
                return string.IsNullOrWhiteSpace(message) ? body : message;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return body;
            }
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
            => dictionary != null && dictionary.TryGetValue(key, out var value) ? value : default(TValue);
    }
}
