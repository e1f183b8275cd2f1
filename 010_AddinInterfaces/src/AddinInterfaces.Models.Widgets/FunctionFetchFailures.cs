using System.Collections.Generic;
using System.Net;
using DotNetUtils;

namespace AddinInterfaces.Models.Widgets
{
    /// <summary>Records on a function why its last fetch ended without data, so the fetch-error
    /// state (and a refresh offer) can be shown for it.</summary>
    public static class FunctionFetchFailures
    {
        /// <summary>A cancelled request records nothing: its outcome says nothing about the function.</summary>
        public static void Record(Widget function, IEnumerable<string> requestKeys, string reason, bool retryable,
            bool wholeFunction, bool cancelled, bool waitedForReadiness)
        {
            if (function == null || cancelled)
            {
                return;
            }
            function.LastFetchFailed = true;
            function.HasFetchError = true;
            function.FetchErrorReason = waitedForReadiness ? reason + " (the data was not ready in time)" : reason;
            function.FetchErrorRetryable = retryable && !wholeFunction;
        }

        public static string ReasonFrom(MultiParamResultHttp result)
        {
            if (result == null) return "no answer from the server";
            if (!string.IsNullOrWhiteSpace(result.ErrorMsgHttp)) return result.ErrorMsgHttp;
            return result.HttpCode == 0 ? "no answer from the server" : $"the server answered {(int)result.HttpCode} {result.HttpCode}";
        }

        /// <summary>Timeouts, throttling, server faults and no answer at all may pass on a retry.</summary>
        public static bool IsRetryable(MultiParamResultHttp result)
        {
            if (result == null) return true;
            var code = (int)result.HttpCode;
            return code == 0 || code == 408 || code == 429 || code >= 500;
        }
    }
}
