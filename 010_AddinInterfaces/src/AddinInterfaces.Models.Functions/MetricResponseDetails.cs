/*
 * Pulls error codes and metric info out of a metric data response; Parse is the only way to fill
 * an instance, and ErrorCode and ErrorCodeFor then read what it stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AddinInterfaces.Models.Functions
{
    /// <summary>
    /// What a metric response body says beside its rows: the top-level error code, the metric's
    /// info and each query's error code. A body that is not JSON reads as empty.
    /// </summary>
    public class MetricResponseDetails
    {
        /// <summary>
        /// Keyed by client key without regard to case, so "Q1" and "q1" share an entry and a later
        /// query overwrites the earlier code.
        /// </summary>
        private readonly Dictionary<string, string> _queryErrorCodes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        public string TopLevelErrorCode { get; private set; }

        public MetricInfo Info { get; private set; }

        /// <summary>The top-level code, else the first query's code.</summary>
        public string ErrorCode
        {
            get
            {
                if (!string.IsNullOrEmpty(TopLevelErrorCode)) return TopLevelErrorCode;
                foreach (var code in _queryErrorCodes.Values) if (!string.IsNullOrEmpty(code)) return code;
                return null;
            }
        }

        public string ErrorCodeFor(string clientKey)
            => clientKey != null && _queryErrorCodes.TryGetValue(clientKey, out var code) ? code : null;

        public static MetricResponseDetails Parse(string content)
        {
            var details = new MetricResponseDetails();
            JObject body = null;
            try
            {
                var text = content?.Trim();
                // Only text starting with '{' is parsed, so an array or plain-text body leaves
                // every member null; malformed object JSON is caught below.
                if (!string.IsNullOrEmpty(text) && text[0] == '{') body = JObject.Parse(text);
            }
            catch (Exception)
            {
                return details;
            }
            if (body == null) return details;
            details.TopLevelErrorCode = (string)(body["error_code"] as JValue);
            // "metric_info" is preferred over "info", and either one must be an object, otherwise
            // Info stays null.
            details.Info = (body["metric_info"] ?? body["info"]) is JObject info ? info.ToObject<MetricInfo>() : null;
            if (body["query_results"] is JArray results)
            {
                foreach (var q in results.OfType<JObject>())
                {
                    var key = (string)(q["client_key"] as JValue);
                    // A query's own error_code wins over the nested query_error.error_code.
                    // Queries with no client key or no code are not recorded, so ErrorCodeFor
                    // returns null for them.
                    var code = (string)(q["error_code"] as JValue) ?? (string)(q["query_error"]?["error_code"] as JValue);
                    if (key != null && code != null) details._queryErrorCodes[key] = code;
                }
            }
            return details;
        }
    }
}
