using System;
using System.Collections.Generic;
using System.Linq;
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

        /// <summary>A function's name for a message: its config's name, else its schema name, else its key.</summary>
        public static string DisplayName(Widget function)
        {
            var name = function?.Config?.WidgetName;
            if (string.IsNullOrWhiteSpace(name)) name = function?.SchemaName;
            return string.IsNullOrWhiteSpace(name) ? function?.Key : name;
        }

        /// <summary>The recorded fetch failures of the given functions as one text ("name: reason (may pass
        /// on a retry)"; with the request keys given, how many of them went unanswered), or null when none failed.</summary>
        public static string Describe(IEnumerable<Widget> functions, Func<Widget, IEnumerable<string>> requestKeys = null)
        {
            if (functions == null) return null;
            var lines = functions
                .Where(f => f != null && (f.LastFetchFailed || f.HasFetchError))
                .Select(f =>
                {
                    var keys = requestKeys?.Invoke(f)?.Count() ?? 0;
                    var text = DisplayName(f) + ": " + (string.IsNullOrWhiteSpace(f.FetchErrorReason) ? "the data could not be fetched" : f.FetchErrorReason);
                    if (keys > 0) text += $" ({keys} request(s))";
                    return f.FetchErrorRetryable ? text + " (may pass on a retry)" : text;
                })
                .ToList();
            return lines.Count == 0 ? null : "DR function(s) failed to fetch: " + string.Join("; ", lines) + ".";
        }
    }
}
