using System;
using System.Net;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace DotNetUtils
{
    /// <summary>
    /// Pairs of a value and the HTTP outcome that produced it, and the handling of one REST answer.
    /// </summary>
    public static class MultiParamResultExtensions
    {
        public static (T item1, MultiParamResultHttp item2) SuccessResult<T>(this T value) => (value, MultiParamResultHttp.CreateSuccess());

        public static (T item1, MultiParamResultHttp item2) SuccessResult<T>() => (default(T), MultiParamResultHttp.CreateSuccess());

        /// <summary>No value, and a failed outcome carrying the message.</summary>
        public static (T item1, MultiParamResultHttp item2) FailResult<T>(string message) => (default(T), MultiParamResultHttp.Create(false, message, 0, message));

        public static MultiParamResultHttp ToMultiParamResultHttp(this Exception e) => MultiParamResultHttp.Create(false, e?.Message, 0, e?.GetType().Name);

        public static MultiParamResultHttp ToMultiParamResultHttp(this IRestResponse response) => new MultiParamResultHttp
        {
            Success = false,
            Data = response?.ErrorMessage ?? response?.StatusDescription,
            HttpCode = response?.StatusCode ?? 0,
            ErrorMsgHttp = string.IsNullOrEmpty(response?.Content) ? response?.ErrorMessage ?? response?.StatusDescription : response.Content,
            Url = response?.ResponseUri?.ToString() ?? response?.Request?.Resource,
            Content = response?.Content
        };

        /// <summary>
        /// Hands a successful body to successAction; a failed answer goes to forbiddenAction when it
        /// is 401/403 and one is given, else to timeoutOrForbiddenAction. A 202 carrying a cache_key
        /// stores it in serverCacheKey, so the next attempt asks for the same result; with
        /// acceptedIsPending it counts as not ready yet. Returns whether the call is settled: a
        /// success, or a failure that asking again will not change (a 4xx but 408/429; a 404 only
        /// without RetryOn404; a 502 when RetryOnBadGateWay is off).
        /// </summary>
        public static bool AfterResponse(this IRestResponse response, Action<string> successAction, Action<MultiParamResultHttp> timeoutOrForbiddenAction,
            Action<MultiParamResultHttp> forbiddenAction = null, IRestClientContextInfo clientContextInfo = null, CacheKey serverCacheKey = null, bool acceptedIsPending = false)
        {
            if (response.IsSuccessful())
            {
                if (response.StatusCode == HttpStatusCode.Accepted && serverCacheKey != null)
                {
                    var key = TryParse(response.Content)?["cache_key"]?.ToString();
                    if (!string.IsNullOrEmpty(key))
                        serverCacheKey.cache_key = key;
                    if (acceptedIsPending)
                        return false;
                }
                successAction?.Invoke(response.Content);
                return true;
            }

            var res = response.ToMultiParamResultHttp();
            if ((res.HttpCode == HttpStatusCode.Forbidden || res.HttpCode == HttpStatusCode.Unauthorized) && forbiddenAction != null)
                forbiddenAction(res);
            else
                timeoutOrForbiddenAction?.Invoke(res);

            var code = (int)res.HttpCode;
            if (res.HttpCode == HttpStatusCode.NotFound)
                return !clientContextInfo.IsRetryOn404();
            if (res.HttpCode == HttpStatusCode.BadGateway)
                return clientContextInfo is RestClientContextInfo info && !info.RetryOnBadGateWay;
            return code >= 400 && code < 500 && code != 408 && code != 429;
        }

        private static JObject TryParse(string content)
        {
            try { return JObject.Parse(content); } catch { return null; }
        }
    }
}
