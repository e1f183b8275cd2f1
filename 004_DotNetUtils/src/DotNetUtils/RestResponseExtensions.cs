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
        /// A gzip body that the transport left compressed is unpacked into json; any other body is left as it is.
        /// </summary>
        public static void Decompress(this IRestResponse response, ref string json)
        {
            var raw = response?.RawBytes;
            if (raw == null || raw.Length < 2 || raw[0] != 0x1f || raw[1] != 0x8b) return;
            using (var gzip = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(raw), System.IO.Compression.CompressionMode.Decompress))
            using (var reader = new System.IO.StreamReader(gzip, System.Text.Encoding.UTF8))
                json = reader.ReadToEnd();
        }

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
