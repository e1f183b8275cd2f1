/*
 * Fetches function and metric data, catalogues and drill-downs from the server with PUT and GET
 * requests. Each call retries through the Retry helpers and returns the parsed model paired with a
 * MultiParamResultHttp outcome. The main GetFunctionData path first clears the widget's
 * per-response error state and sends the query under a readiness retry loop. It then settles
 * data-less outcomes as failures, turns failures into data-error cards, and records per-query
 * failures. Metric drills share PutMetricDrillWithReadiness and split the body into one model per
 * operand. Two concurrent bags cache the function and metric catalogues, and operand names and
 * value fields are resolved from the metric cache.
 */
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.WinUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using SyncInterfaces.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Talvezo.DotNet.ServerModels;
using static AddinInterfaces.Models.Types;

namespace AddinAPI.API
{
    /// <summary>
    /// API class to call the server for functions, metrics, their data and their drill-downs.
    /// Every call returns the data read from the server together with a MultiParamResultHttp
    /// that carries the error message and the http code on failure
    /// </summary>
    public class FunctionsAPI : APIBase, IFunctionsAPI
    {
        /// <summary>
        /// Message used when an attempt of a row-set function was answered with success (gotSuccess
        /// true) yet no processed data came out of the loop. It becomes the failure text in the
        /// settle step after the retry loop.
        /// </summary>
        public const string UnusableDataReason = "The server did not return usable data for this function. Try refreshing again.";
        /// <summary>
        /// Message used when the retry loop reached its attempt cap without any attempt being
        /// answered with success. The failure is then recorded with waitedForReadiness set.
        /// </summary>
        public const string NotReadyReason = "The server did not return data for this function in time. Try refreshing again.";

        /// <summary>
        /// Text of the InvalidOperationException that BuildModelsForMetric throws when a drill body
        /// parses to zero operands. PutMetricDrillWithReadiness catches it around onContent and
        /// turns it into a failed result.
        /// </summary>
        public const string UnusableMetricDrillBodyMessage = "the metric drill body is not a row set";

        /// <summary>
        /// One second. This is the default gap between readiness polls, and the drill polling gap
        /// used when no local drill-down configuration is available.
        /// </summary>
        private const int DefaultDrillPollingIntervalSeconds = 1;
        /// <summary>
        /// Holds the function schemas loaded by the parameterless GetFunctions. While the bag is
        /// non-empty, that call answers from it without contacting the server, until
        /// DeleteFunctionsCache or DeleteAllCache empties it.
        /// </summary>
        private readonly ConcurrentBag<WidgetSchema> _functionsCache = new ConcurrentBag<WidgetSchema>();
        /// <summary>
        /// Holds the metric schemas loaded by GetMetrics. ValueFieldIdOf and OperandTabName also
        /// read it, so while it is empty those fall back to null and to "Metric {id}".
        /// </summary>
        private readonly ConcurrentBag<WidgetSchema> _metricsCache = new ConcurrentBag<WidgetSchema>();

        /// <summary>
        /// the gap between two attempts' data requests when the response did not carry usable data
        /// (e.g. the server answered 200 with an empty body). Tests may shorten it.
        /// </summary>
        public TimeSpan ReadinessPollInterval { get; set; } = TimeSpan.FromSeconds(DefaultDrillPollingIntervalSeconds);
        /// <summary>
        /// The readiness cap starts at the base class's per-second retry count. GetFunctionData and
        /// GetMetricDrillDownData use it unless a widget carries its own ReadinessAttemptsOverride.
        /// </summary>
        public FunctionsAPI(IAppContext appContext, ControlObjects controlObjects) : base(appContext, controlObjects)
        {
            ReadinessMaxAttempts = _maxRetriesForSecond;
        }

        /// <summary>
        /// retry attempts for the readiness wait of a metric / row-set function: a response without usable
        /// data is treated as "not ready yet", so the request is retried until the server returns the
        /// function's data or until this limit. Defaults to the controller's retry count; a widget's
        /// own override takes precedence; tests may lower it.
        /// </summary>
        public int ReadinessMaxAttempts { get; set; }

        /// <summary>
        /// Delegates with FunctionFetchScope.Tab. With that scope the HasFetchError,
        /// FetchErrorReason and FetchErrorRetryable fields are left as they were before the call,
        /// and only LastFetchFailed is reset.
        /// </summary>
        public Task<(WidgetProcessedData item1, MultiParamResultHttp item2)> GetFunctionData(ICallContext context, Widget function, string requestParams, bool returnRawString, Dictionary<string, string> keyToAddress, AnalyticsData analytics, Dictionary<string, long> clientKeyToNumOfValuesSentMap)
        {
            return GetFunctionData(context, function, requestParams, returnRawString, keyToAddress, analytics, clientKeyToNumOfValuesSentMap, FunctionFetchScope.Tab);
        }

        /// <summary>
        /// Sends one data request for a function or metric and retries it until data is applied or
        /// the attempt cap is reached. It then settles data-less outcomes, maps failures to cards
        /// and fetch-failure records, and stores per-query metric failures. item1 stays null unless
        /// some attempt reached ApplyData. item2 carries the final outcome and the number of tries.
        /// </summary>
        public async Task<(WidgetProcessedData item1, MultiParamResultHttp item2)> GetFunctionData(ICallContext context, Widget function, string requestParams, bool returnRawString, Dictionary<string, string> keyToAddress, AnalyticsData analytics, Dictionary<string, long> clientKeyToNumOfValuesSentMap, FunctionFetchScope scope)
        {
            // The session id at send time is captured before any attempt. ReportAuthOutcome
            // receives it after the loop, together with whether any attempt was answered with
            // success.
            string sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            // Set by any attempt whose response took the success path, including a 400 whose
            // per-query body was applied. Later it separates "answered but unusable" from "never
            // answered in time".
            bool gotSuccess = false;
            // Starts as a success holding no data. The settle steps below detect a loop that never
            // produced data by item1 still being null while item2.Success is true.
            var result = MultiParamResultExtensions.SuccessResult<WidgetProcessedData>();

            // reset the per-response CURRENCY_MISSING finding; the handler below sets it again
            // if this response carries one
            function.HasCurrencyMissingError = false;

            // non-tab callers (selectors, date picker) reset the fetch-error state first and
            // record it fresh from this response
            if (function.Kind != WidgetKind.Metric)
            {
                // Only NonTab callers clear the fetch-error record up front. For Tab callers the
                // previous record stays until RecordFetchFailure writes a new one.
                if (scope == FunctionFetchScope.NonTab)
                {
                    function.HasFetchError = false;
                    function.FetchErrorReason = null;
                    function.FetchErrorRetryable = false;
                }
                // Cleared for every non-metric fetch, whatever the scope.
                function.LastFetchFailed = false;
            }

            // a metric re-reads its request-level state on every response: the error code is set
            // again below only when this response carries one
            if (function.Kind == WidgetKind.Metric)
            {
                function.MetricErrorCode = null;

                // a response that will not touch the pane does not clear its status cards either
                if (!function.LeavesPaneUntouched)
                {
                    // The processing and not-up-to-date cards from the previous response are
                    // removed first. This lets ReportMetricStatus add a fresh one without a stale
                    // card lingering beside it.
                    RemoveStatusCards(context, function);
                }
            }

            // One cache key object is shared by all attempts. Its cache_key goes into each
            // attempt's data URL, and the object is passed to AfterResponse and, at the end, to
            // StopFunctionDataPerformance.
            var serverCacheKey = new CacheKey();

            // The routing object chooses the data URL and, on failure, the resolver name according
            // to the widget kind. Metrics and row-set functions therefore hit different endpoints.
            var routes = WidgetDataRouting.For(function.Kind, AppContext.Urls);

            // A performance record is started only when the value-count map is non-null. The
            // returned pair is handed to StopFunctionDataPerformance once, after every outcome.
            var performanceParams = StartFunctionDataPerformance(context, function, clientKeyToNumOfValuesSentMap);

            // The trace id is kept across attempts. The first request's id is stored, and each
            // later attempt writes it into its cloned settings as RestRequestTraceFormat, so all
            // attempts of one fetch share a trace.
            var traceIdHolder = new TraceIdHolder();

            // The attempt delegate returns true once data was applied. Any other result leads to
            // another attempt after ReadinessPollInterval. Attempts are capped by the widget's
            // override or by ReadinessMaxAttempts, and the try count is written onto the current
            // item2.
            await Retry.DoWithRetryAsync(async () =>
            {
                if (context.Cts.IsCancellationRequested || context.Cts.IsCancellationRequested)
                {
                    // A cancelled fetch sends nothing more. The result keeps whatever the previous
                    // attempt left in it.
                    return false;
                }

                bool success = false;

                // Shared by the 200 path and by the readable-400 path. It decodes the body, builds
                // the processed data through the call context with keyToAddress, keeps the raw
                // text, and parses metric details for metrics. It also marks the attempt
                // successful, logs the body and removes any stale failure record.
                void ApplyData(FunctionDataResponse data, string content)
                {
                    gotSuccess = true;
                    if (function.Kind == WidgetKind.Metric && data.QueryResults == null)
                    {
                        // a metric body may omit queryResults - normalise to an empty list
                        data.QueryResults = new FunctionDataQueryResults();
                    }
                    // Decoding runs before BuildFunctionData so the builder sees decoded values.
                    data.DoDecode();
                    result.item1 = context.BuildFunctionData(function, data, keyToAddress);
                    result.item1.QueryJsonRawText = content;
                    if (function.Kind == WidgetKind.Metric)
                    {
                        // Metric details are parsed from the same raw text. Later they supply the
                        // per-key error codes, via ErrorCodeFor, and the status read by
                        // ReportMetricStatus.
                        result.item1.Metric = MetricResponseDetails.Parse(content);
                    }
                    result.item2 = MultiParamResultHttp.CreateSuccess();
                    // Setting the enclosing attempt's flag here lets a readable 400 end the loop
                    // just like a 200 does.
                    success = true;
                    LogPayload(context, content, $"func_res_{function.SafeSchemaId()}.json");
                    ForgetFailedPayload(context, function);
                }

                // The URL is rebuilt on every attempt so that it carries the cache key as it
                // stands after the previous response.
                string url = routes.DataUrl(function.SafeSchemaId(), serverCacheKey.cache_key);
                var requestObj = AppContext.RequestSettings;
                // The trace format is written on a clone, so AppContext.RequestSettings itself is
                // never assigned a trace here.
                var cloned = requestObj.Clone();

                if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                {
                    cloned.RestRequestTraceFormat = traceIdHolder.TraceId;
                }

                //Log file stuff
                {
                    // Analytics parameters are added to the URL. The request is a PUT whose body
                    // is the caller's requestParams JSON, unchanged.
                    var jsonRequest = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, url), Method.PUT, cloned);
                    LogPayload(context, requestParams, $"func_req_{function.SafeSchemaId()}.json");
                    jsonRequest.AddParameter(Utils.APPLICATION_JSON, requestParams, ParameterType.RequestBody);
                    // The new request's trace id is stored here; the next attempt copies it into
                    // its settings.
                    traceIdHolder.TraceId = jsonRequest.TraceId;
                    // The request runs asynchronously with the call context's cancellation token.
                    var response = await Rest.ExecuteTaskAsyncEx(jsonRequest, context.Cts.Token);
                    LogHelper.Info($"Getting data for function id={function.SafeSchemaId()} name={function.SafeSchemaName()}");
                    // AfterResponse receives three callbacks: the success body, a failure result,
                    // and a third failure callback. The shared cache key and true are passed as
                    // well. Its return value becomes this attempt's success flag.
                    success = response.AfterResponse(content =>
                    {
                        gotSuccess = true;
                        ApplyData(JsonUtils.Deserialize<FunctionDataResponse>(content), content);
                    }, res =>
                    {
                        // a 400 may still carry usable per-query results (a whole-metric failure
                        // stays out: its message is the only thing shown); when they cannot be read
                        // the failure is reported as usual
                        var perQuery = (function.Kind == WidgetKind.Metric
                            && IsWholeMetricFailure(res)) ? null : PerQueryResultsOf(res);
                        // Example: a metric gets a 400 whose body has two query_results entries
                        // and a MetricInfo. The per-query results are applied as data, so item2
                        // becomes a success. The failing keys are later moved into FailedQueries
                        // by their error codes.
                        if (perQuery != null)
                        {
                            LogHelper.Info($"Function data request answered 400 with per-query results -> " +
                                $"function id={function.SafeSchemaId()} " +
                                $"queries={perQuery.QueryResults.Count}; read as per-query failures");
                            try
                            {
                                ApplyData(perQuery, res.Content);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Info($"Function data request 400 per-query results could not be read -> " +
                                    $"function id={function.SafeSchemaId()} " +
                                    $"{ex.GetType().Name} StackTrace={ex.StackTrace}");
                                ExceptionUtils.LogExceptionDebug(ex, "Function data request 400 per-query results could not be read", null, false);
                                // ApplyData may have assigned item1 before it failed, so item1 is
                                // cleared and the plain 400 result is returned instead.
                                result.item1 = null;
                                LogFailedPayload(context, function, res);
                                result.item2 = res;
                            }
                            // This return skips the generic failure handling below, which would
                            // otherwise overwrite a per-query outcome that was applied
                            // successfully.
                            return;
                        }
                        // A plain failure logs its body, or removes the stale record when there is
                        // no body. item2 takes the server's result so the settle step sees Success
                        // as false.
                        LogFailedPayload(context, function, res);
                        result.item2 = res;
                    }, res =>
                    {
                        // The third callback handles its result the same way: the body is logged
                        // and the result is stored as item2.
                        LogFailedPayload(context, function, res);
                        result.item2 = res;
                    }, null, serverCacheKey, true);
                }
                // False both after a failure callback and after a cancelled or never-applied
                // attempt, so the loop goes on until the cap.
                return success;
            }, DateUtils.Zero, context.Cts.Token, function.ReadinessAttemptsOverride ?? ReadinessMaxAttempts, idx => true,
            attempt => ReadinessPollInterval, tries => result.item2.NumOfTries = tries, null);

            // The auth outcome is reported once, after all attempts, not per attempt.
            ReportAuthOutcome(gotSuccess, result.item2, sessionIdAtSend);

            // the fetch ended while still waiting for the server to get the data ready
            var waitedForReadiness = false;
            // a metric whose data never became ready within the default cap settles as a timeout
            if (function.Kind == WidgetKind.Metric && result.item1 == null && result.item2.Success)
            {
                // A timeout is reported only when there is no per-widget override and the attempts
                // reached the cap. Example: cap 5, NumOfTries 5, no data gives a 408 "not ready".
                // With an override, a data-less success is returned unchanged.
                if (!function.ReadinessAttemptsOverride.HasValue && result.item2.NumOfTries >= ReadinessMaxAttempts)
                {
                    result.item2 = MultiParamResultHttp.Create(false, null, HttpStatusCode.RequestTimeout, "The metric data was not ready in time. Try refreshing again.");
                    result.item2.NumOfTries = ReadinessMaxAttempts;
                }
            }
            // a row-set function that got no usable data settles as a failure with a reason the user can act on
            else if (function.Kind != WidgetKind.Metric && result.item1 == null && result.item2.Success && !function.ReadinessAttemptsOverride.HasValue)
            {
                // A cancelled fetch is excluded here, so it stays a data-less success and records
                // no failure.
                var cancellationRequested = context?.Cts?.IsCancellationRequested == true;
                // There are two cases. When gotSuccess is true, the server answered but left no
                // usable data, giving UnusableDataReason. Otherwise the cap ran out without any
                // success, giving NotReadyReason. Fewer tries than the cap with no success leaves
                // the data-less success unchanged.
                if (!cancellationRequested && (gotSuccess || result.item2.NumOfTries >= ReadinessMaxAttempts))
                {
                    var attemptNo = result.item2.NumOfTries;
                    // gotSuccess: the server answered but the data was not usable; otherwise it never answered in time
                    result.item2 = MultiParamResultHttp.Create(false, null, 0, gotSuccess ? UnusableDataReason : NotReadyReason);
                    result.item2.NumOfTries = attemptNo;
                    // Only the "never answered" case is flagged, and RecordFetchFailure passes the
                    // flag on to FunctionFetchFailures.
                    waitedForReadiness = !gotSuccess;
                }
            }

            // Failures are handled in a fixed precedence. A known metric error code comes first. A
            // currency rejection for a function comes next. Then, only for widgets that touch the
            // pane, a deleted or archived card or a generic card is added.
            if (!result.item2.Success)
            {
                // function_not_found and schema_unavailable both answer HTTP 404; the error_code in the
                // body tells them apart, other 404s carry none and keep the generic resolver
                var errorCodeOn404 = result.item2.HttpCode == HttpStatusCode.NotFound
                    ? GetErrorCodeFromBody(result.item2) : null;
                var hasWorkbookCurrency = _controlObjects.GetWorkbookCurrencyCode(context) != null;
                // a known metric error is stamped onto the metric and takes precedence over the currency hint below
                var metricError = function.Kind == WidgetKind.Metric
                    ? MetricDataRoutes.ErrorCodeOf(result.item2) : null;
                // The metric error code is stamped on the widget and no card is added in this
                // branch. A later response with no such code lets RemoveWholeMetricErrors clear
                // the whole-metric cards.
                if (metricError != null)
                {
                    function.MetricErrorCode = metricError;
                }
                else if (function.Kind != WidgetKind.Metric
                    && hasWorkbookCurrency && IsFxRateError(result.item2))
                {
                    // the reporting currency cannot be honoured for this function: it keeps showing its native values
                    LogHelper.Warn("FX conversion rejected (400) for function " + function.SafeIdName() + "; reporting currency selected but the function has no matching column");
                    // The location comes from the first non-blank address in ordinal key order, so
                    // the same request map always yields the same cell.
                    ParseDeletedFunctionLocation(keyToAddress, out string sheet, out string cellAddress);
                    function.HasCurrencyMissingError = true;
                    // One currency-missing card is added, located at that cell, and it keeps the
                    // server result for the resolver.
                    _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.FormulaCurrencyMissing, context.FilePath, function.SafeIdName(), sheet, cellAddress, null)
                    {
                        Resolver = _controlObjects.DataErrorsTester.GetByName("FunctionCurrencyMissing"),
                        MultiParamResultHttp = result.item2
                    });
                }
                else if (!function.LeavesPaneUntouched)
                {
                    // a function that leaves the pane untouched gets no error card
                    if (errorCodeOn404 == "function_not_found" || errorCodeOn404 == "schema_unavailable")
                    {
                        // Example: the address "Data!B2" gives id "Data!B2", while an address
                        // without '!' gives the cell alone. EmitDeletedFunctionError parses this
                        // id again into a sheet and a cell.
                        ParseDeletedFunctionLocation(keyToAddress, out var sheet, out string cellAddress);
                        string id = sheet != null ? $"{sheet}!{cellAddress}" : cellAddress;
                        // schema_name lives on the table, not the formula - parsed only for this branch
                        var schemaName = errorCodeOn404 == "schema_unavailable"
                            ? ParseSchemaNameFrom404Body(result.item2.Content) : null;
                        EmitDeletedFunctionError(context, function.SafeIdName(), errorCodeOn404, schemaName, id, result.item2);
                        // A deleted function or archived table is recorded as a whole-function
                        // failure that cannot be retried.
                        RecordFetchFailure(context, function, keyToAddress?.Keys,
                            errorCodeOn404 == "schema_unavailable" ? "the function's table is archived" : "the function was deleted",
                            retryable: false, wholeFunction: true);
                    }
                    else
                    {
                        // The generic card's resolver is chosen by the routing object from the
                        // failed result.
                        _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.Generic, context.FilePath, function.SafeIdName(), (MultiParamResultHttp)null, null)
                        {
                            Resolver = _controlObjects.DataErrorsTester.GetByName(routes.ResolverNameFor(result.item2)),
                            MultiParamResultHttp = result.item2
                        });
                        // The reason and the retryability are derived from the result.
                        // waitedForReadiness is true only when the NotReadyReason settle ran
                        // above.
                        RecordFetchFailure(context, function, keyToAddress?.Keys,
                            FunctionFetchFailures.ReasonFrom(result.item2), FunctionFetchFailures.IsRetryable(result.item2), wholeFunction: false, waitedForReadiness: waitedForReadiness);
                    }
                }
            }

            // This block runs only for a metric that produced data, including a readable 400. It
            // sets the status cards and the per-key failures.
            if (result.item1 != null && function.Kind == WidgetKind.Metric)
            {
                ReportMetricStatus(context, function, result.item1);
                // each query the response failed is kept under its client key, its code the reason, without the
                // zeros its asked values were given (they would read as data); an answered one is dropped
                foreach (var key in keyToAddress?.Keys ?? Enumerable.Empty<string>())
                {
                    // Each requested key is checked. Without a code, it leaves FailedQueries. With
                    // a code, its flat data is removed and the code is stored. Example: for keys A
                    // and B where B has code X, A is cleared and B's values are dropped with
                    // FailedQueries[B] set to X.
                    var code = result.item1.Metric?.ErrorCodeFor(key);
                    if (code == null)
                    {
                        function.FailedQueries.TryRemove(key, out _);
                        continue;
                    }
                    result.item1.FlatDataNew.Remove(key);
                    function.FailedQueries[key] = new QueryFetchFailure { Reason = code };
                }
                // a response that reported no whole-metric failure clears the whole-metric cards earlier responses left
                if (function.MetricErrorCode == null && !function.LeavesPaneUntouched)
                {
                    // This runs after ReportMetricStatus, which may have set MetricErrorCode to
                    // INTERNAL_ERROR. In that case the earlier whole-metric cards are kept.
                    RemoveWholeMetricErrors(context, function);
                }
            }

            // query-level errors are reported only for the default readiness wait
            var hasAttemptsOverride = function.ReadinessAttemptsOverride.HasValue;
            // Metric query errors go through AddMetricQueryErrors, and only for widgets that touch
            // the pane.
            if (result.item1 != null && !hasAttemptsOverride && function.Kind == WidgetKind.Metric)
            {
                if (!function.LeavesPaneUntouched)
                {
                    AddMetricQueryErrors(context, function, result.item1);
                }
            }
            else if (result.item1 != null && !hasAttemptsOverride)
            {
                // Each client error key gets one card. Its text is the key followed by the first
                // entry's message; for example, key q1 with message "bad field" gives "q1 bad
                // field". Sheet and address come from the same first entry.
                foreach (var keyValuePair in result.item1.NewFunctionClientErrors)
                {
                    var errorMessage = $"{keyValuePair.Key} {string.Join(",", new[] { (keyValuePair.Value).FirstOrEmpty().Message })}";
                    _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.Client, context.FilePath, function.SafeIdName(),
                    keyValuePair.Value.FirstOrEmpty().SheetName,
                    keyValuePair.Value.FirstOrEmpty().Address, errorMessage)
                    {
                        Resolver = _controlObjects.DataErrorsTester.GetByName("QueryData")
                    });
                }
                // Server-side query errors get the same card shape, with the QueryServerError
                // resolver.
                foreach (var keyValuePair in result.item1.NewFunctionServerErrors)
                {
                    var errorMessage = $"{keyValuePair.Key} {string.Join(",", new[] { (keyValuePair.Value).FirstOrEmpty().Message })}";
                    _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.Server, context.FilePath, function.SafeIdName(),
                    keyValuePair.Value.FirstOrEmpty().SheetName,
                    keyValuePair.Value.FirstOrEmpty().Address, errorMessage)
                    {
                        Resolver = _controlObjects.DataErrorsTester.GetByName("QueryServerError")
                    });
                }
            }
            // The performance record is stopped through the data-processing provider, which
            // receives the final result and the cache key.
            StopFunctionDataPerformance(performanceParams, clientKeyToNumOfValuesSentMap, serverCacheKey, result);

            return result;
        }

        /// <summary>
        /// Per-query failures of a metric response are reported as query errors alongside the data they
        /// accompany.
        /// </summary>
        private void AddMetricQueryErrors(ICallContext context, Widget metric, WidgetProcessedData data)
        {
            // Null error maps are replaced with empty ones so the key union below never sees null.
            var serverErrors = data.NewFunctionServerErrors ?? new Dictionary<string, FunctionErrorDataList>();
            var clientErrors = data.NewFunctionClientErrors ?? new Dictionary<string, FunctionErrorDataList>();
            // Keys are merged case-insensitively. A key present in both maps is visited once and
            // is read as a client error.
            foreach (var key in clientErrors.Keys.Union(serverErrors.Keys, StringComparer.InvariantCultureIgnoreCase))
            {
                // The metric error code for this key may be null when the metric details do not
                // list it.
                var errorCode = data.Metric?.ErrorCodeFor(key);
                FunctionErrorDataList errors = null;
                var isClient = clientErrors.TryGetValue(key, out errors);
                // Only the first error entry of the key supplies the sheet, the address and the
                // message.
                var detail = (isClient ? errors : serverErrors[key]).FirstOrEmpty();
                // && binds tighter than ||. The test is therefore a client error with an unlisted
                // code, or a code that keeps the server message while that message is non-blank.
                // Either case yields a Client card reading "key message" instead of a catalogue
                // card.
                if (isClient && !MetricErrorCatalog.IsListed(errorCode)
                    || MetricErrorCatalog.KeepsServerMessage(errorCode) && !string.IsNullOrWhiteSpace(detail.Message))
                {
                    // 1) unlisted metric error code - not classifiable, rides on the query card with its raw detail
                    // 2) listed error whose server text carries the reason - shown with the query key
                    _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.Client, context.FilePath, metric.SafeIdName(),
                    detail.SheetName,
                    detail.Address, $"{key} {detail.Message}")
                    {
                        Resolver = _controlObjects.DataErrorsTester.GetByName("QueryData")
                    });
                }
                else
                {
                    // a card per error: id = widget + code so a later response refreshes the
                    // same card rather than stacking a copy
                    var known = MetricErrorCatalog.Get(errorCode);
                    // The card id is the metric key, an underscore and the code. When the address
                    // is empty, this matches the prefix that RemoveWholeMetricErrors clears;
                    // otherwise that method leaves the card alone.
                    _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.MetricErrored, context.FilePath,
                        $"{metric.Key}_{known.Code}", "", detail.FullAddress, known.Code)
                    {
                        Resolver = _controlObjects.DataErrorsTester.GetByName(known.ResolverName),
                        Subject = metric.SchemaName
                    });
                }
            }
        }

        /// <summary>Writes a failed function response's body next to the others when payload
        /// logging is on; without a body there is nothing to write, so any record left by an
        /// earlier failure of the same function is removed instead - it would otherwise read as
        /// the body of this one.</summary>
        private void LogFailedPayload(ICallContext context, Widget function, MultiParamResultHttp res)
        {
            // The record is named by FailedPayloadFileName. A metric with schema id 42 writes
            // func_err_metric_42.json, and a function with id 42 writes func_err_42.json.
            if (!String.IsNullOrEmpty(res?.Content))
            {
                LogPayload(context, res.Content, $"func_err_{FailedPayloadFileName(function)}");
            }
            else
            {
                ForgetFailedPayload(context, function);
            }
        }

        /// <summary>Removes this function's failed-response record when payload logging is on:
        /// records are overwritten by the next failure and removed by a success, so one only
        /// exists while a function is actually failing.</summary>
        private void ForgetFailedPayload(ICallContext context, Widget function)
        {
            // Nothing is touched unless the call asked to save data payloads.
            if (!(context?.CallParams?.SaveDataPayload ?? false))
            {
                return;
            }
            try
            {
                // File.Delete does not throw when the file is absent, so a function with no
                // earlier failure needs no check.
                File.Delete(Path.Combine(_controlObjects.AppContext.PayloadDir, $"func_err_{FailedPayloadFileName(function)}"));
            }
            catch (Exception ex)
            {
                // Other IO errors are logged as warnings and never propagate into the data fetch.
                ExceptionUtils.LogExceptionWarn(ex, $"SaveDataPayload->func_err_{FailedPayloadFileName(function)}");
            }
        }

        /// <summary>One record per failed function: a later failure of the same function
        /// overwrites it, and a success removes it.</summary>
        private static string FailedPayloadFileName(Widget function)
            => function.Kind == WidgetKind.Metric
                ? $"metric_{function.SafeSchemaId()}.json"
                : $"{function.SafeSchemaId()}.json";

        /// <summary>Clears the cards the whole metric attached itself (no address), so a response that
        /// reports one again replaces it rather than stacking it. Query cards stay.</summary>
        private void RemoveWholeMetricErrors(ICallContext context, Widget metric)
        {
            // The underscore in the prefix keeps metric m1 from matching cards of metric m10.
            // Example: the prefix "m1_" matches "m1_X" but not "m10_X".
            var idPrefix = $"{metric.Key}_";
            // Ticket ids are collected into a list first and cleared afterwards. Only
            // MetricErrored cards with an empty address and the matching prefix are selected, so
            // query cards stay.
            var ticketIds = _controlObjects.DataErrorsAPI.Get(context.FilePath).Values
                .Where(e => e.DataErrorType == DataErrorType.MetricErrored
                    && string.IsNullOrEmpty(e.Address)
                    && e.Id != null && e.Id.StartsWith(idPrefix, StringComparison.Ordinal))
                .Select(e => e.TicketId).ToList();
            // A clear call is made only when at least one card matched.
            if (ticketIds.Count > 0)
            {
                _controlObjects.DataErrorsAPI.ClearForIds(context.FilePath, ticketIds);
            }
        }

        /// <summary>Records that a function's fetch ended without data.</summary>
        private static void RecordFetchFailure(ICallContext context, Widget function,
            IEnumerable<string> requestKeys, string reason, bool retryable, bool wholeFunction,
            bool waitedForReadiness = false)
            => FunctionFetchFailures.Record(function, requestKeys, reason, retryable, wholeFunction,
                context?.Cts?.IsCancellationRequested == true, waitedForReadiness);

        /// <summary>
        /// Reports the metric's status from the response: a metric still processing gets a status card;
        /// a metric in error gets a warning card when rows came back, and is marked INTERNAL_ERROR when none did.
        /// </summary>
        private void ReportMetricStatus(ICallContext context, Widget metric, WidgetProcessedData data)
        {
            // The status is upper-cased with the invariant culture, so "processing" and
            // "PROCESSING" match the same case. Null info or status falls to the default branch.
            var info = data.Metric?.Info;
            switch (info?.Status?.ToUpperInvariant())
            {
                case "PROCESSING":
                    AddStatusCard(context, metric, info, DataErrorType.MetricProcessing, DataErrorSeverity.Warning, "MetricProcessing");
                    break;
                case "ERROR":
                    // A status of ERROR with at least one non-empty data bucket means stale rows
                    // are still shown. Example: buckets {A: 3 rows, B: empty} add the
                    // not-up-to-date card.
                    if (data.AccumulatedServerFlatData.Values.Any(bucket => bucket?.Count > 0))
                    {
                        AddStatusCard(context, metric, info, DataErrorType.MetricNotUpToDate, DataErrorSeverity.Error, "MetricRefreshWarning");
                    }
                    else
                    {
                        // With no rows at all, no card is added here. The code then blocks the
                        // whole-metric card cleanup in GetFunctionData.
                        metric.MetricErrorCode = "INTERNAL_ERROR";
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>Adds a metric's status card. One per metric at most: the id is the metric's id,
        /// so a later response settles the existing card in place rather than stacking a copy.</summary>
        private void AddStatusCard(ICallContext context, Widget metric, MetricInfo info,
            DataErrorType type, DataErrorSeverity severity, string resolverName)
        {
            // A widget that leaves the pane untouched gets no status card.
            if (metric.LeavesPaneUntouched)
            {
                return;
            }
            // The id is the schema id as text, the same id RemoveStatusCards matches, so a later
            // response replaces the card in place. info.UpdatedAt is passed as the card's last
            // argument.
            _controlObjects.DataErrorsAPI.Add(new DataError(type, context.FilePath,
                    metric.SafeSchemaId().ToString(), null, null, info.UpdatedAt)
            {
                Severity = severity,
                Subject = metric.SchemaName,
                Resolver = _controlObjects.DataErrorsTester.GetByName(resolverName)
            });
        }

        /// <summary>Clears a metric's status cards before a new response is read.</summary>
        private void RemoveStatusCards(ICallContext context, Widget metric)
        {
            // The match is on the exact schema-id string, limited to the two status card types.
            var id = metric.SafeSchemaId().ToString();
            var ticketIds = _controlObjects.DataErrorsAPI.Get(context.FilePath).Values
                .Where(e => (e.DataErrorType == DataErrorType.MetricProcessing
                             || e.DataErrorType == DataErrorType.MetricNotUpToDate) && e.Id == id)
                .Select(e => e.TicketId).ToList();
            if (ticketIds.Count > 0)
            {
                _controlObjects.DataErrorsAPI.ClearForIds(context.FilePath, ticketIds);
            }
        }

        /// <summary>Reads schema_name from a 404 body</summary>
        internal static string ParseSchemaNameFrom404Body(string content)
        {
            // A blank body yields null without any parse attempt.
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            try
            {
                // DeserializeObject<JObject> throws for invalid JSON or a top-level array. A
                // missing schema_name property yields null.
                return JsonConvert.DeserializeObject<JObject>(content)?["schema_name"]?.ToString();
            }
            catch (Exception ex)
            {
                LogHelper.Debug($"ParseSchemaNameFrom404Body: could not parse JSON: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads error_code from a JSON object body. It returns null for an empty body, a body that
        /// cannot be parsed, or a missing property. GetFunctionData uses it to tell the different
        /// kinds of 404 apart.
        /// </summary>
        internal static string GetErrorCodeFromBody(MultiParamResultHttp response)
        {
            if (string.IsNullOrEmpty(response?.Content))
                return null;
            try
            {
                var body = JsonConvert.DeserializeObject<JObject>(response.Content);
                return body?["error_code"]?.ToString();
            }
            catch (Exception ex)
            {
                LogHelper.Debug($"GetErrorCodeFromBody: could not parse body as JSON: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// A 400 with a body that is a whole-function failure counts as an FX-rate outcome when a
        /// reporting currency is selected; a 400 carrying per-query results does not.
        /// </summary>
        public static bool IsFxRateError(MultiParamResultHttp response)
            => response != null
            && response.HttpCode == HttpStatusCode.BadRequest
            && !string.IsNullOrEmpty(response.Content)
            // a per-query outcome is NOT a whole-function failure
            && PerQueryResultsOf(response) == null;

        /// <summary>
        /// A whole-metric failure: the body carries a top-level error code and no metric info.
        /// </summary>
        private static bool IsWholeMetricFailure(MultiParamResultHttp response)
        {
            // Example: a body with a top-level error code and no info counts as a whole-metric
            // failure. The same code together with info present does not.
            var details = MetricResponseDetails.Parse(response?.Content);
            return !string.IsNullOrEmpty(details.TopLevelErrorCode) && details.Info == null;
        }

        /// <summary>The partial body of a function response that answered 400 with per-query
        /// outcomes in query_results, or null when the whole response is a failure (no
        /// query results, not JSON, malformed).</summary>
        internal static FunctionDataResponse PerQueryResultsOf(MultiParamResultHttp response)
        {
            // Only a 400 can carry per-query results. Every other code returns null.
            if (response == null || response.HttpCode != HttpStatusCode.BadRequest)
            {
                return null;
            }
            var content = response.Content?.Trim();
            // Cheap text checks run before deserialising. The trimmed body must start with '{' and
            // must contain the text "query_results".
            if (string.IsNullOrEmpty(content) || content[0] != '{' || !content.Contains("query_results"))
            {
                return null;
            }
            try
            {
                var data = JsonUtils.Deserialize<FunctionDataResponse>(content);
                // An empty query_results list counts as a whole failure, so a caller treats it
                // like any other 400.
                return data?.QueryResults?.Count > 0 ? data : null;
            }
            catch (Exception ex)
            {
                LogHelper.Debug("PerQueryResultsOf: the 400 body is not a function data response: " + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// The values column of a drill-down: when the response names a value field, the column takes
        /// its name and, when given, its aggregator; otherwise the requested column is kept.
        /// </summary>
        public static Val ResolveDrillDownValuesColumn(Val valuesColumn, ValueField valueField)
        {
            // With no value field or a blank name, the requested column is returned as the same
            // instance.
            if (valueField == null || string.IsNullOrEmpty(valueField.Name))
            {
                return valuesColumn;
            }
            // Id, field, type and parent are copied from the requested column. The name comes from
            // the response. The aggregator comes from the response when it is non-null. Example:
            // requested {Name "amt", Aggregator "SUM"} with a value field {Name "total",
            // Aggregator null} gives {Name "total", Aggregator "SUM"}.
            return new Val
            {
                Id = valuesColumn.Id,
                Field = valuesColumn.Field,
                Name = valueField.Name,
                __Type = valuesColumn.__Type,
                Aggregator = valueField.Aggregator ?? valuesColumn.Aggregator,
                ParentId = valuesColumn.ParentId,
            };
        }

        /// <summary>
        /// Picks a representative address for a whole-function error and splits it into sheet and
        /// cell. Both outputs are null when the map is null or every address is blank.
        /// </summary>
        private static void ParseDeletedFunctionLocation(Dictionary<string, string> keyToAddress, out string sheet, out string cell)
        {
            sheet = null;
            cell = null;
            string fullAddress = null;
            if (keyToAddress != null)
            {
                // Ordinal key order makes the choice independent of the dictionary's insertion
                // order.
                foreach (var kvp in keyToAddress.OrderBy(kvp => kvp.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrWhiteSpace(kvp.Value))
                    {
                        fullAddress = kvp.Value;
                        break;
                    }
                }
            }
            if (fullAddress == null)
                return;

            // An address without '!' is taken entirely as the cell, and the sheet stays null.
            int sheetSeparator = fullAddress.IndexOf('!');
            if (sheetSeparator == -1)
            {
                cell = fullAddress;
                return;
            }

            cell = fullAddress.Substring(sheetSeparator + 1);

            // The sheet name starts after the last ']' that precedes the separator. A ']' found
            // after the '!' resets the start to 0. Example: "[Book]'Q1 data'!A1" gives the sheet
            // "Q1 data" and the cell "A1".
            int sheetStart = fullAddress.LastIndexOf(']') + 1;
            if (sheetStart > sheetSeparator)
                sheetStart = 0;

            int sheetLen = sheetSeparator - sheetStart;
            if (sheetLen > 0)
            {
                // Surrounding quotes are trimmed and doubled quotes are unescaped, so "'Q1''s
                // data'" becomes "Q1's data".
                sheet = fullAddress.Substring(sheetStart, sheetLen).Trim('\'').Replace("''", "'");
            }
        }

        /// <summary>
        /// Same sheet-prefix parse as <see cref="ParseDeletedFunctionLocation"/>, but takes an Excel
        /// cell address as input (already isolated by the caller) instead of digging it out of a
        /// function's keyToAddress map.
        /// </summary>
        private static void ParseCellAddress(string cellAddress, out string sheet, out string cell)
        {
            sheet = null;
            cell = null;
            if (string.IsNullOrEmpty(cellAddress))
                return;

            // Same rule as above: without '!', the whole input is the cell.
            int sheetSeparator = cellAddress.IndexOf('!');
            if (sheetSeparator < 0)
            {
                cell = cellAddress;
                return;
            }

            cell = cellAddress.Substring(sheetSeparator + 1);

            // Here LastIndexOf searches only up to the separator, so a ']' inside the cell part
            // cannot shift the sheet start.
            int sheetStart = cellAddress.LastIndexOf(']', sheetSeparator) + 1;
            if (sheetStart > sheetSeparator)
                sheetStart = 0;

            int sheetLen = sheetSeparator - sheetStart;
            if (sheetLen > 0)
            {
                sheet = cellAddress.Substring(sheetStart, sheetLen).Trim('\'').Replace("''", "'");
            }
        }

        /// <summary>
        /// Reports a function whose data is gone: <c>function_not_found</c> as a deleted function,
        /// <c>schema_unavailable</c> as an archived table (naming the table). Any other code is ignored.
        /// </summary>
        /// <param name="errorCode">the <c>error_code</c>, e.g. <c>function_not_found</c>.</param>
        public void EmitDeletedFunctionError(ICallContext context, string idName, string errorCode, string schemaName, string cellAddress, MultiParamResultHttp httpResult = null)
        {
            // Only the two known codes produce a card; any other code returns without adding one.
            var isNotFound = errorCode == "function_not_found";
            var isSchemaMissing = errorCode == "schema_unavailable";
            if (!isNotFound && !isSchemaMissing)
            {
                return;
            }

            var logMsg = isSchemaMissing ? "SchemaUnavailable" : "FunctionDeleted";
            var type = isSchemaMissing ? DataErrorType.DataSourceArchived : DataErrorType.DataSourceDeleted;
            // The caller may pass "Sheet!Cell" or a bare cell. Both are split again into the
            // card's sheet and cell.
            ParseCellAddress(cellAddress, out var sheet, out var cell);
            var err = new DataError(type, context.FilePath, idName, sheet, cell, null)
            {
                Resolver = _controlObjects.DataErrorsTester.GetByName(logMsg),
                Subject = isSchemaMissing ? schemaName : null
            };
            // The HTTP result is attached only when the caller supplies one.
            if (httpResult != null)
                err.MultiParamResultHttp = httpResult;
            _controlObjects.DataErrorsAPI.Add(err);
        }

        /// <summary>
        /// Get function data by data range identifiers
        /// Example of data range identifiers = Quarter-2021Q3~Month-2021M7|Department-Investment_Banking~Department_Function-Investment_Banking~Quarter_EN_US-Q3_2021
        /// </summary>
        public async Task<(WidgetProcessedData item1, MultiParamResultHttp item2)> GetFunctionData(ICallContext context, Widget widget, FunctionDataRequest requestParams, bool returnRawString, AnalyticsData analytics)
        {
            // an empty query list makes no server call
            if (!requestParams.Queries.Any())
            {
                // No request is sent. The success result carries only the reporting currency, and
                // item1 is not null.
                return MultiParamResultExtensions.SuccessResult<WidgetProcessedData>(new WidgetProcessedData
                {
                    // the reporting currency rides every result
                    CurrencyCode = requestParams.CurrencyCode
                });
            }

            var dic = new Dictionary<string, long>();

            foreach (var query in requestParams.Queries)
            {
                // The count for a query is the product of its fields' value counts. Example:
                // fields with 3 and 4 values give 12. A query without fields counts 0, which keeps
                // Aggregate away from an empty sequence.
                long count = query.FieldsToSend.Count == 0 ? 0 : query.FieldsToSend.Select<FunctionDataField, long>(f => f.Values.Count).Aggregate((x1, x2) => x1 * x2);
                // Dictionary.Add throws when two queries share a ClientKey.
                dic.Add(query.ClientKey, count);
            }
            // The request is serialised here and its client list becomes keyToAddress. Its own
            // scope replaces the Tab default.
            var result = await GetFunctionData(context, widget, JsonUtils.Serialize(requestParams, true, false, false), returnRawString,
                requestParams.ToClientList(), analytics, dic, requestParams.Scope);
            // the reporting currency rides the result so callers caching the pane can detect input changes
            if (result.item1 != null)
            {
                result.item1.CurrencyCode = requestParams.CurrencyCode;
            }
            return result;
        }

        /// <summary>
        /// Opens a performance record for this fetch. It returns the last refresh summary's
        /// function aggregate and a started summary. The summary is null when no value-count map
        /// was given, and the aggregate is null when there is no manager or no last summary.
        /// </summary>
        private (FunctionPerformanceSummaryAggregate aggregateDict,
            FunctionPerformanceSummary performance) StartFunctionDataPerformance(ICallContext context, Widget function, Dictionary<string, long> clientKeyToNumOfValuesSentMap)
        {
            FunctionPerformanceSummaryAggregate aggregateDict =
                _controlObjects.PerformanceManager?.GetLastSummary(context)?.Refresh?.FunctionRefreshSummary;
            FunctionPerformanceSummary performance = null;

            if (clientKeyToNumOfValuesSentMap != null)
            {
                // Name and Id tolerate a null widget, with Id falling back to 0.
                performance = new FunctionPerformanceSummary
                {
                    Name = function?.SchemaName,
                    Id = function?.SchemaId ?? 0,
                    Kind = function?.Kind
                };
                performance.Start();
                // The started record is added to the aggregate immediately, so it is listed even
                // while still running.
                aggregateDict?.AddOrUpdate(performance);
            }

            return (aggregateDict, performance);
        }

        private void StopFunctionDataPerformance((FunctionPerformanceSummaryAggregate aggregateDict,
            FunctionPerformanceSummary performance) performanceParams, Dictionary<string, long> clientKeyToNumOfValuesSentMap, CacheKey serverCacheKey,
            (WidgetProcessedData item1, MultiParamResultHttp item2) result)
        {
            // Stopping is delegated to the data-processing provider for the add-in manager, which
            // receives the record pair, the value counts, the cache key and the result.
            FunctionsDataProcessingProvider.GetFunctionsDataProcessing(_controlObjects.AddinManager).StopFunctionDataPerformance(
                performanceParams, clientKeyToNumOfValuesSentMap, serverCacheKey, result);
        }

        /// <summary>
        /// Builds a drill-down body from the global filters, the date-picker reference date when
        /// one is set, and the reporting currency. It then adds filters and aggregators in one of
        /// two shapes, depending on the table kind.
        /// </summary>
        private FunctionsDrillDownModel CreateDrillDownPayload(ICallContext context, Widget schema, List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters)
        {
            long? frameDateFilterReferenceDate = null;
            if (_controlObjects.DatePickerManager.IsDatePickerValueExists(context))
            {
                frameDateFilterReferenceDate = _controlObjects.DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context);
            }

            var body = new FunctionsDrillDownModel
            {
                global_filters = globalFilters.ToServerGlobalFilterObject(),
                frame_date_filter_reference_date = frameDateFilterReferenceDate,
                // the reporting currency the widget's drill-down is viewed in (absent = vault base)
                currency_code = _controlObjects.AddinManager?.GetReportingCurrencyOrNull(context)
            };
            if (schema.Config.IsNewTable())
            {
                // For a new table, filters go to table_filters, and agg_type takes each drill
                // dimension's first aggregator.
                body.table_filters = filter.ToServerFilterObjects(drilldownFilters, false);
                body.agg_type = drilldownFilters.Select(a => a.FirstAggregator()).ToList();
            }
            else
            {
                // For other widgets, the V4 converter returns the function filters and the
                // aggregator list as one pair.
                var inputs = filter.ToServerFilterObjectsV4(drilldownFilters, false);
                body.function_filters = inputs.Item1;
                body.agg_type = inputs.Item2;
            }
            return body;
        }

        /// <summary>
        /// Runs a synchronous retry loop on a pool thread, one attempt per second up to the
        /// per-second retry count. The loop stops when ended is set or an attempt succeeds. A
        /// failed final result adds one DrillDown card.
        /// </summary>
        public async Task<(DrillDownModel item1, MultiParamResultHttp item2)> GetFunctionDrillDownData(ICallContext context, Widget schema, Val valuesColumn, List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters, AnalyticsData analytics)
        {
            string sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            bool gotSuccess = false;
            var result = MultiParamResultExtensions.SuccessResult<DrillDownModel>();
            // Set on cancellation or on an exception. The continue predicate then stops further
            // attempts.
            var ended = false;
            var traceIdHolder = new TraceIdHolder();

            await Task.Run(() =>
            {
                var zero = DateUtils.Zero;
                var maxRetries = _maxRetriesForSecond;
                var sleepPeriodCallback = new Retry.SleepPeriodCallback(attempt => TimeSpan.FromSeconds(1));
                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        // The payload is rebuilt each attempt, so a date picker or currency change
                        // between attempts is picked up.
                        var body = CreateDrillDownPayload(context, schema, filter, globalFilters, drilldownFilters);

                        // A new table uses the table drill endpoint, and any other widget uses the
                        // function drill-down endpoint. Both are keyed by the schema id.
                        var url = AnalyticsHelper.BuildUrl(analytics, schema.Config.IsNewTable()
                              ? AppContext.Urls.GetTableDownData(schema.SchemaId)
                              : AppContext.Urls.GetFunctionDrillDownData(schema.SchemaId));
                        var requestObj = AppContext.RequestSettings;
                        var cloned = requestObj.Clone();

                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            cloned.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        //Log file stuff
                        var jsonRequest = new RestRequestEx(url, Method.PUT, cloned);
                        traceIdHolder.TraceId = jsonRequest.TraceId;
                        jsonRequest.AddParameter(Utils.APPLICATION_JSON, JsonUtils.Serialize(body, true, false, false), ParameterType.RequestBody);
                        if (schema.Config.IsNewTable())
                        {
                            LogPayload(context, body, $"extable_drilldown_req_{schema.SafeSchemaId()}.json");
                        }
                        else
                        {
                            LogPayload(context, body, $"func_drilldown_req_{schema.SafeSchemaId()}.json");
                        }
                        var response = AppContext.RestClient.Execute(jsonRequest);
                        // The attempt's success is whatever AfterResponse returns. The body is
                        // parsed as an extended table or as a function array, according to the
                        // table kind.
                        return response.AfterResponse(content =>
                        {
                            gotSuccess = true;
                            result.item2 = MultiParamResultHttp.CreateSuccess();
                            if (schema.Config.IsNewTable())
                            {
                                result.item1 = BuildModelForExTable(context, content, schema, valuesColumn);
                            }
                            else
                            {
                                result.item1 = BuildModelForFunction(context, content, schema, valuesColumn);
                            }
                        }, res =>
                        {
                            result.item2 = res;
                        });
                    }
                    catch (Exception e)
                    {
                        // An exception becomes the result and ends the loop at once, with no
                        // further tries.
                        result.item2 = e.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(e, "GetFunctionDrillDownData");
                        ended = true;
                    }
                    return false;
                }, zero, maxRetries, idx =>
                {
                    return !ended;
                },
                sleepPeriodCallback, tries =>
                {
                    result.item2.NumOfTries = tries;
                }
                );

                return;
            }
            );

            ReportAuthOutcome(gotSuccess, result.item2, sessionIdAtSend);

            // Any remaining failure, including a cancelled call that left an earlier failure in
            // place, adds one DrillDown card.
            if (!result.item2.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.DrillDown, context.FilePath, schema.SafeIdName(), result.item2)
                {
                    Resolver = _controlObjects.DataErrorsTester.GetByName("GenericAPIError")
                });
            }
            return result;
        }

        public async Task<(DrillDownModel item1, MultiParamResultHttp item2)> GetFunctionDrillDownDataWithPagination(ICallContext context, Widget schema, Val valuesColumn, List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters, AnalyticsData analytics)
        {
            // Starts as a success with no model. It is returned unchanged only when the last page
            // never produced one.
            var result = MultiParamResultExtensions.SuccessResult<DrillDownModel>();
            try
            {
                var url = AnalyticsHelper.BuildUrl(analytics, AppContext.Urls.GetFunctionDrillDownDataWithPagination(schema.SchemaId, 1));
                var dictionary = new ConcurrentDictionary<int, DrillDownPaginationModel>();
                var tasksList = new List<Task<(DrillDownPaginationModel item1, MultiParamResultHttp item2)>>();
                // Page 1 is fetched first to learn TotalPages. Pages 2 to N then run in parallel,
                // each storing its decoded page in the shared dictionary keyed by page number.
                var page1 = await GetFunctionDrillDownDataForSpecificPage(context, url, 1, schema, filter,
                    globalFilters, drilldownFilters, dictionary, analytics);
                var firstPage = page1.Item1;
                // A missing or failed first page returns its result. The page call has already
                // added the card, so none is added here.
                if (firstPage == null || !page1.Item2.Success)
                {
                    result.item2 = page1.Item2;
                    return result;
                }
                // Example: with TotalPages 3, tasks are started for pages 2 and 3; with TotalPages
                // 1, the loop does not run.
                for (int i = 2; i <= firstPage.TotalPages; i++)
                {
                    url = AnalyticsHelper.BuildUrl(analytics, AppContext.Urls.GetFunctionDrillDownDataWithPagination(schema.SchemaId, i));
                    var url1 = url;
                    // Per-iteration copies are made so each task captures its own URL and page
                    // number instead of the loop variable.
                    var i1 = i;
                    var task = Task.Run(() => GetFunctionDrillDownDataForSpecificPage(context, url1, i1, schema, filter,
                    globalFilters, drilldownFilters, dictionary, analytics));
                    tasksList.Add(task);
                }
                // This blocks until every page task ends.
                Task.WaitAll(tasksList.ToArray());
                // A failed later page fails the whole drill-down; its failure card was already
                // added by the page call.
                var failedPage = tasksList.Select(t => t.Result.item2).FirstOrDefault(r => !r.Success);
                if (failedPage != null)
                {
                    result.item2 = failedPage;
                    return result;
                }
                var keys = dictionary.Keys.ToList();
                // Keys are sorted so rows are concatenated in page order whatever order the tasks
                // finished in.
                keys.Sort();
                var objectsList = new List<object>();
                foreach (var key in keys)
                {
                    if (!dictionary.TryGetValue(key, out var paginationModel)) continue;
                    // A page whose table version differs from page 1 restarts the whole pagination
                    // recursively. The partial rows are discarded.
                    if (firstPage.TableVersion != paginationModel.TableVersion)
                    {
                        LogHelper.Warn($"{GetType().Name}.{nameof(GetFunctionDrillDownData)} - table version in page {key} have changed from {firstPage.TableVersion} to {paginationModel.TableVersion}. Restarting process");
                        return await GetFunctionDrillDownDataWithPagination(context, schema, valuesColumn, filter, globalFilters, drilldownFilters, analytics);
                    }
                    // Pages before the last only add their rows. The last page, or any page with
                    // null objects, goes on to build the model from the rows gathered so far.
                    if (key < firstPage.TotalPages)
                    {
                        if (paginationModel?.Objects != null)
                        {
                            objectsList.AddRange(paginationModel.Objects);
                            continue;
                        }
                    }
                    // The model is built from this page's trailing metadata element, the earlier
                    // rows and this page's rows.
                    result.item1 = BuildModelForFunctionLastItemInPagination(context, paginationModel, schema, valuesColumn, objectsList);
                }
                return result;
            }
            catch (Exception e)
            {
                // An exception becomes the result, and the check below then adds a DrillDown card
                // for it.
                result.item2 = e.ToMultiParamResultHttp();
                ExceptionUtils.LogExceptionError(e, nameof(GetFunctionDrillDownDataWithPagination));
            }
            if (!result.item2.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.DrillDown, context.FilePath, schema.SafeIdName(), result.item2)
                {
                    Resolver = _controlObjects.DataErrorsTester.GetByName("GenericAPIError")
                });
            }
            return result;
        }

        public async Task<(DrillDownReportData item1, MultiParamResultHttp item2)> GetFunctionDrillDownReportData(ICallContext context, Widget schema, List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters, AnalyticsData analytics)
        {
            string sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            bool gotSuccess = false;
            // Both the polling interval and the try count come from the local drill-down
            // configuration.
            var config = _controlObjects.API.ConfigurationProvider.GetLocalConfig().DrillDownApi;
            var ended = false;
            var serverCacheKey = new CacheKey();
            var traceIdHolder = new TraceIdHolder();
            // The tuple is built directly rather than through SuccessResult, so item1 stays null
            // until a body is parsed.
            var result = (item1: (DrillDownReportData)null, item2: MultiParamResultHttp.CreateSuccess());

            await Task.Run(() =>
            {
                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        var body = CreateDrillDownPayload(context, schema, filter, globalFilters, drilldownFilters);

                        // The CSV export URL carries the shared cache key, which is passed to
                        // AfterResponse on each attempt.
                        var url = AppContext.Urls.GetFunctionDrillDownExportToCsv(schema.SchemaId, serverCacheKey.cache_key);
                        var requestObj = AppContext.RequestSettings;
                        var cloned = requestObj.Clone();
                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            cloned.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }
                        var request = new RestRequestEx(url, Method.PUT, cloned) { TraceId = traceIdHolder.TraceId };
                        request.AddParameter(Utils.APPLICATION_JSON, JsonUtils.Serialize(body, true, false, false), ParameterType.RequestBody);
                        LogPayload(context, body, $"func_drilldown_csv_req_{schema.SafeSchemaId()}.json");
                        var response = AppContext.RestClient.Execute(request);
                        // AfterResponse receives a success callback, a failure callback, two nulls
                        // and the cache key.
                        return response.AfterResponse(content =>
                        {
                            gotSuccess = true;
                            result.item2 = MultiParamResultHttp.CreateSuccess();
                            // A body that cannot be deserialised turns this success into an error
                            // result. No card is added by this method in either case.
                            try
                            {
                                LogPayload(context, content, $"func_drilldown_csv_res_{schema.SafeSchemaId()}.json");
                                var data = JsonUtils.Deserialize<DrillDownReportData>(content);
                                result.item1 = data;
                            }
                            catch (Exception ex)
                            {
                                result.item2 = ex.ToMultiParamResultHttp();
                                ExceptionUtils.LogExceptionError(ex, $"AfterResponse->{nameof(GetFunctionDrillDownReportData)}");
                            }
                        }, res =>
                        {
                            result.item2 = res;
                        }, null, null, serverCacheKey);
                    }
                    catch (Exception e)
                    {
                        ended = true;
                        result.item2 = e.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(e, GetType().Name + "." + nameof(GetFunctionDrillDownReportData));
                    }
                    // The polling interval is passed in the second argument position here, rather
                    // than through a sleep callback as in the other drill calls.
                    return false;
                }, TimeSpan.FromSeconds(config.PollingIntervalInSeconds),
                config.TryCount, idx =>
                {
                    return !ended;
                },
                null, tries =>
                {
                    // Each finish logs the final HTTP code and the number of tries.
                    LogHelper.Info($"{GetType().Name}.{nameof(GetFunctionDrillDownReportData)} - result = {result.item2.HttpCode}, num of tries = {tries}");
                });

                return;
            }
            );

            ReportAuthOutcome(gotSuccess, result.item2, sessionIdAtSend);
            return result;
        }

        /// <summary>
        /// Fetches one page of a paginated drill-down with the same one-second retry loop. On
        /// success, the decoded page is stored under its page number. A final failure adds a
        /// DrillDown card for that page.
        /// </summary>
        private async Task<(DrillDownPaginationModel item1, MultiParamResultHttp item2)> GetFunctionDrillDownDataForSpecificPage(ICallContext context, string urlWithPage, int page, Widget schema, List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters, ConcurrentDictionary<int, DrillDownPaginationModel> dictionary = null, AnalyticsData analytics = null)
        {
            string sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            bool gotSuccess = false;
            var result = MultiParamResultExtensions.SuccessResult<DrillDownPaginationModel>();
            var ended = false;
            var traceIdHolder = new TraceIdHolder();

            await Task.Run(() =>
            {
                var zero = DateUtils.Zero;
                var maxRetries = _maxRetriesForSecond;
                var sleepPeriodCallback = new Retry.SleepPeriodCallback(attempt => TimeSpan.FromSeconds(1));
                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }
                        long? frameDateFilterReferenceDate = null;
                        if (_controlObjects.DatePickerManager.IsDatePickerValueExists(context))
                        {
                            frameDateFilterReferenceDate = _controlObjects.DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context);
                        }
                        // Unlike CreateDrillDownPayload, this body always fills function_filters
                        // through ToServerFilterObjects, with agg_type taken from each dimension's
                        // first aggregator, whatever the table kind.
                        var body = new FunctionsDrillDownModel
                        {
                            global_filters = globalFilters.ToServerGlobalFilterObject(),
                            agg_type = drilldownFilters.Select(a => a.FirstAggregator()).ToList(),
                            function_filters = filter.ToServerFilterObjects(drilldownFilters, false),
                            frame_date_filter_reference_date = frameDateFilterReferenceDate,
                            // the reporting currency the drill-down is viewed in (absent = vault base)
                            currency_code = _controlObjects.AddinManager?.GetReportingCurrencyOrNull(context)
                        };
                        var requestObj = AppContext.RequestSettings;
                        var cloned = requestObj.Clone();
                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            cloned.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        //Log file stuff
                        var jsonRequest = new RestRequestEx(urlWithPage, Method.PUT, cloned);
                        traceIdHolder.TraceId = jsonRequest.TraceId;
                        jsonRequest.AddParameter(Utils.APPLICATION_JSON, JsonUtils.Serialize(body, true, false, false), ParameterType.RequestBody);
                        LogPayload(context, body, $"func_drilldown_req_page{page}_{schema.SafeSchemaId()}.json");

                        var response = AppContext.RestClient.Execute(jsonRequest);
                        return response.AfterResponse(content =>
                        {
                            gotSuccess = true;
                            var resultData = JsonUtils.Deserialize<DrillDownPaginationModel>(content);
                            resultData?.DoDecode();
                            result.item1 = resultData;
                            result.item2 = MultiParamResultHttp.CreateSuccess();
                            // TryAdd keeps the first model stored for a page number and ignores
                            // later ones.
                            dictionary?.TryAdd(page, resultData);
                            LogPayload(context, content, $"func_res_page{page}_{schema.SafeSchemaId()}.json");
                        }, res =>
                        {
                            result.item2 = res;
                        });

                    }
                    catch (Exception e)
                    {
                        result.item2 = e.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(e, "GetFunctionDrillDownDataWithPagination");
                        ended = true;
                    }
                    return false;
                }, zero, maxRetries, idx =>
                {
                    return !ended;
                },
                sleepPeriodCallback, tries =>
                {
                    result.item2.NumOfTries = tries;
                }
                );

                return;
            }
            );

            ReportAuthOutcome(gotSuccess, result.item2, sessionIdAtSend);

            if (!result.item2.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.DrillDown, context.FilePath, schema.SafeIdName(), result.item2)
                {
                    Resolver = _controlObjects.DataErrorsTester.GetByName("GenericAPIError")
                });
            }

            return result;
        }

        private DrillDownModel BuildModelForFunction(ICallContext context, string content, Widget schema, Val valuesColumn)
        {
            LogHelper.Info($"BuildModelForFunction -> {schema.SafeSchemaId()}");
            LogPayload(context, content, $"func_drilldown_res_{schema.SafeSchemaId()}.json");
            // JArray.Parse requires the body to be a JSON array: row objects followed by a
            // trailing metadata element.
            return BuildModelForFunction(context, JArray.Parse(content), schema, valuesColumn);
        }

        private DrillDownModel BuildModelForFunction(ICallContext context, JArray objects, Widget schema, Val valuesColumn)
        {
            // An empty array yields no model, and the caller sees null as item1.
            if (!objects.Any())
            {
                LogHelper.Warn($"{GetType().Name}.{nameof(BuildModelForFunction)} - no records");
                return null;
            }
            if (objects.Last() == null)
            {
                LogHelper.Error($"No schema {schema.SafeSchemaId()} function drilldown -> last = null");
                return null;
            }
            // A single element carrying both a column count and a row count is read as an error
            // report. An empty model is returned that carries the error data.
            if (objects.Count == 1)
            {
                try
                {
                    var drillDownErrorData = objects.Last().ToObject<DrillDownErrorData>();
                    if (drillDownErrorData != null)
                    {
                        if (drillDownErrorData.ColsCount != null && drillDownErrorData.RowsCount != null)
                        {
                            LogHelper.Info("Drilldown got error");
                            return new DrillDownModel
                            {
                                ErrorData = drillDownErrorData,
                                IsEmpty = true,
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionWarn(ex, "Drilldown -> could not deserialize error data");
                }
            }
            LogHelper.Info("Total Drilldown collected " + objects.Count + " rows");

            // The last element holds the model's metadata, such as fields and value field; the
            // rows come before it.
            var model = objects.Last().ToObject<DrillDownModel>();
            if (model == null)
            {
                LogHelper.Error($"Error in function {schema.SafeSchemaId()} drilldown -> unrecognized model at last element.");
                return null;
            }
            // The value field named by the response may rename the requested values column.
            var fieldValues = ResolveDrillDownValuesColumn(valuesColumn, model.ValueField);
            model.ValuesColumn = fieldValues;
            model.TemplateId = schema.TemplateIdOrZero;
            if (!(model.Fields?.IsNullOrEmpty() ?? true))
            {
                model.Fields.ForEach(a => a.DoDecode());
            }
            if (!(model.EmptyFields?.IsNullOrEmpty() ?? true))
            {
                model.EmptyFields.ForEach(a => a.DoDecode());
            }


            // The metadata element is removed from the caller's array itself, so only rows remain.
            // Example: 4 elements leave 3 rows; 1 element leaves none and the model is marked
            // empty.
            objects.RemoveAt(objects.Count - 1);
            if (objects.Count == 0)
            {
                model.IsEmpty = true;
            }
            else
            {
                model.DT = context.ToDataTableForDrillDown(objects, model.Fields, fieldValues.Name, fieldValues.Type, fieldValues.Aggregator);
            }

            // Called after each table build, so large parsed arrays can be released straight away.
            GCHelper.CleanUp();

            return model;
        }

        private DrillDownModel BuildModelForFunctionLastItemInPagination(ICallContext context, DrillDownPaginationModel data, Widget schema, Val valuesColumn, List<object> objects)
        {
            LogHelper.Info($"BuildModelForFunction -> {schema.SafeSchemaId()}");
            // The last object must be a JToken, or no model is built.
            if (!(data?.Objects?.Last() is JToken last))
            {
                LogHelper.Error($"No schema {schema.SafeSchemaId()} function drilldown -> last = null");
                return null;
            }
            var model = last.ToObject<DrillDownModel>();
            if (model == null)
            {
                LogHelper.Error($"Error in function {schema.SafeSchemaId()} drilldown -> unrecognized model at last element.");
                return null;
            }
            // Here the value field comes from the page envelope, not from the metadata element.
            var fieldValues = ResolveDrillDownValuesColumn(valuesColumn, data?.ValueField);
            model.ValuesColumn = fieldValues;
            model.TemplateId = schema.TemplateIdOrZero;
            if (!(model.Fields?.IsNullOrEmpty() ?? true))
            {
                model.Fields.ForEach(a => a.DoDecode());
            }
            if (!(model.EmptyFields?.IsNullOrEmpty() ?? true))
            {
                model.EmptyFields.ForEach(a => a.DoDecode());
            }

            // The metadata element is removed from the page's own list before its rows are merged.
            data.Objects.RemoveAt(data.Objects.Count - 1);
            // Earlier pages' rows come first, then this page's rows, and all are read as JTokens.
            var theObjects = objects.Union(data.Objects).Cast<JToken>().ToList();
            if (theObjects.Count == 0)
            {
                model.IsEmpty = true;
            }
            else
            {
                model.DT = context.ToDataTableForDrillDown(new JArray(theObjects), model.Fields, fieldValues.Name, fieldValues.Type, fieldValues.Aggregator);
            }

            GCHelper.CleanUp();

            return model;
        }

        private DrillDownModel BuildModelForExTable(ICallContext context, string content, Widget schema, Val valuesColumn)
        {
            LogHelper.Info($"BuildModelForExTable -> {schema.SafeSchemaId()}");

            // For an extended table, the whole body is the model's metadata. The rows sit under
            // its data property.
            var model = JsonUtils.Deserialize<DrillDownModel>(content);
            var fieldValues = ResolveDrillDownValuesColumn(valuesColumn, model.ValueField);
            model.ValuesColumn = fieldValues;
            model.TemplateId = schema.TemplateIdOrZero;
            if (!(model.Fields?.IsNullOrEmpty() ?? true))
            {
                model.Fields.ForEach(a => a.DoDecode());
            }
            if (!(model.EmptyFields?.IsNullOrEmpty() ?? true))
            {
                model.EmptyFields.ForEach(a => a.DoDecode());
            }

            LogPayload(context, content, $"extable_drilldown_res_{schema.SafeSchemaId()}.json");
            dynamic obj = JsonConvert.DeserializeObject(content);
            // A body without data returns null even though its metadata was parsed.
            if (obj.data == null)
            {
                return null;
            }
            JArray objects = null;
            string jsonText = obj.data.ToString();
            if (!jsonText.IsNullOrWhiteSpace())
            {
                // The data text is parsed as an array only when it is non-blank; otherwise the
                // model is marked empty.
                objects = JArray.Parse(jsonText);
            }
            if (objects == null || objects.Count == 0)
            {
                model.IsEmpty = true;
            }
            else
            {
                model.DT = context.ToDataTableForDrillDown(objects, model.Fields, fieldValues.Name, fieldValues.Type, fieldValues.Aggregator);
            }

            GCHelper.CleanUp();

            return model;
        }

        public async Task<(WidgetSchemas item1, MultiParamResultHttp item2)> GetFunctions(ICallContext context)
        {
            // A non-empty cache is returned as a success with no server call.
            var result = GetFunctionsFromCache();
            if (!result.IsNullOrEmpty())
            {
                return MultiParamResultExtensions.SuccessResult(result);
            }

            var response = await this.GetByParam1<WidgetSchemas>(AppContext.Urls.AllFunctions, null, context);
            if (response.Data != null)
            {
                // Templates are bound before caching, so cached schemas already carry them.
                response.Data.BindTemplates(_controlObjects.TemplatesAPI);
                // The bag is emptied before refilling, so a refresh replaces the catalogue instead
                // of appending to it.
                DeleteFunctionsCache();
                _functionsCache.AddRange(response.Data);
            }
            return response;
        }

        public async Task<(WidgetSchemas item1, MultiParamResultHttp item2)> GetFunctions(ICallContext context, List<int> ids)
        {
            // Catalogue lookups by id go straight to the server and never touch the cache.
            var response = await this.GetByParam1<WidgetSchemas>(AppContext.Urls.FunctionsByIds(ids), null, context);
            response.Data?.BindTemplates(_controlObjects.TemplatesAPI);
            return response;
        }

        public async Task<(WidgetSchemas item1, MultiParamResultHttp item2)> GetMetrics(ICallContext context)
        {
            // Any cached metric answers the call, with a new WidgetSchemas built from the bag.
            if (_metricsCache.Any())
            {
                LogHelper.Info("Cache -> GetMetrics cache hit");
                return MultiParamResultExtensions.SuccessResult(new WidgetSchemas(_metricsCache));
            }

            var response = await GetMetricsFromCatalog(AppContext.Urls.AllMetrics, context);
            // Only a successful, non-empty catalogue is cached, so an empty one is fetched again
            // on the next call.
            if (response.item2.Success && response.item1.Any())
            {
                DeleteMetricsCache();
                _metricsCache.AddRange(response.item1);
            }
            return response;
        }

        public Task<(WidgetSchemas item1, MultiParamResultHttp item2)> GetMetrics(ICallContext context, List<int> ids)
        {
            return GetMetricsFromCatalog(AppContext.Urls.MetricsByIds(ids), context);
        }

        /// <summary>
        /// The metrics catalogue (all, or by ids) fetched without touching the cache. Callers tolerate
        /// empty results.
        /// </summary>
        public Task<(WidgetSchemas item1, MultiParamResultHttp item2)> GetMetricsQuietly(ICallContext context, List<int> ids = null)
            => this.GetByParam1<WidgetSchemas>(
                ids == null ? AppContext.Urls.AllMetrics : AppContext.Urls.MetricsByIds(ids), null, context, 2,
                content => MetricCatalog.ParseSchemas(content),
                DataErrorType.MetricCatalog, "GenericAPIError", null, true, false);

        /// <summary>
        /// Same parser and card type as GetMetricsQuietly, but passes null instead of 2 and true
        /// instead of false as its last argument.
        /// </summary>
        private Task<(WidgetSchemas item1, MultiParamResultHttp item2)> GetMetricsFromCatalog(string url, ICallContext context)
            => this.GetByParam1<WidgetSchemas>(url, null, context, null,
                content => MetricCatalog.ParseSchemas(content),
                DataErrorType.MetricCatalog, "GenericAPIError", null, true, true);

        public void DeleteMetricsCache()
        {
            _metricsCache.ClearConcurrentBag();
        }

        public WidgetSchemas GetFunctionsFromCache()
        {
            if (!_functionsCache.Any())
            {
                return null;
            }

            LogHelper.Info("Cache -> GetFunctions cache hit");
            // A new WidgetSchemas is built from the bag on each hit.
            return new WidgetSchemas(_functionsCache);
        }

        public void DeleteFunctionsCache()
        {
            _functionsCache.ClearConcurrentBag();
        }

        public string GetFunctionsDataEndpoint(ICallContext context, int id)
        {
            // Builds the V2 data URL for the given id with an empty cache key.
            return AppContext.Urls.FunctionDataV2(id, "");
        }

        public void DeleteAllCache()
        {
            // Empties both catalogues. The next GetFunctions and GetMetrics calls then fetch from
            // the server.
            DeleteFunctionsCache();
            DeleteMetricsCache();
        }

        /// <summary>
        /// The metric drill-down request for one level: the current frame - the date picker value,
        /// the query and the global filters - with only the level changed.
        /// </summary>
        public MetricDrillDownRequest BuildMetricDrillDownRequest(ICallContext context, string level,
            FunctionDataQuery query, FilterValuesList globalFilters, string format = null)
        {
            // The date-picker reference is taken only when a manager exists and holds a value;
            // otherwise it stays null.
            long? frameDateFilterReferenceDate = null;
            if (_controlObjects.DatePickerManager != null
                && _controlObjects.DatePickerManager.IsDatePickerValueExists(context))
            {
                frameDateFilterReferenceDate = _controlObjects.DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context);
            }
            var request = MetricDrillDownRequest.From(query, level, globalFilters?.ToServerGlobalFilterObject(),
                frameDateFilterReferenceDate,
                // the reporting currency the drilled rows are viewed in (absent = vault base)
                _controlObjects.AddinManager?.GetReportingCurrencyOrNull(context));
            // The format is null for a row drill and "csv" for the report export.
            request.Format = format;
            return request;
        }

        public async Task<(List<DrillDownModel> item1, MultiParamResultHttp item2)> GetMetricDrillDownData(
            ICallContext context, Widget metric, string level, FunctionDataQuery query, FilterValuesList globalFilters, AnalyticsData analytics, IReadOnlyCollection<WidgetSchema> operandSchemas = null)
        {
            // Replaced on each usable body, so the models returned are those of the last body
            // read.
            var models = new List<DrillDownModel>();
            var request = BuildMetricDrillDownRequest(context, level, query, globalFilters);
            var routes = WidgetDataRouting.For(WidgetKind.Metric, AppContext.Urls);

            // Holds a refusal that BuildModelsForMetric raised for a body the server returned with
            // success.
            MetricDrillDownFailedException readFailed = null;
            // The drill URL is rebuilt from the cache key on each attempt. The log name includes
            // the normalised level. Polling uses the readiness interval and cap.
            var result = await PutMetricDrillWithReadiness(context, metric, request, analytics,
                cacheKey => routes.DrillDownUrl(metric.SafeSchemaId(), cacheKey), $"metric_drilldown_{MetricDrillLevel.Normalize(level)}",
                content =>
                {
                    // reset each attempt so a later usable body is not shadowed by an earlier failure
                    readFailed = null;
                    try
                    {
                        models = BuildModelsForMetric(context, content, metric, operandSchemas);
                    }
                    catch (MetricDrillDownFailedException ex)
                    {
                        models = new List<DrillDownModel>();
                        readFailed = ex;
                    }
                }, ReadinessPollInterval, ReadinessMaxAttempts);

            // A cancelled call returns at once, with no card and no conversion of a refusal.
            if (context.Cts.IsCancellationRequested)
            {
                return (models, result);
            }
            // A generic refusal keeps its message and HTTP result off the card.
            var readFailedGeneric = readFailed != null && MetricDrillDownResponse.IsGenericFailure(readFailed.Code);
            if (result.Success && readFailed != null)
            {
                // the server put a refusal inside a 200: report it as a failed drill
                LogHelper.Warn($"{nameof(GetMetricDrillDownData)} -> metric {metric.SafeSchemaId()} {MetricDrillLevel.Normalize(level)} drill failed: error_code={readFailed.Code ?? "-"}");
                // A refusal inside a 200 becomes a failed result with HTTP code OK, marker data
                // and the refusal's code. Example: code X with a catalogue entry carries its
                // header and description as the message.
                result = new MetricDrillFailedResult
                {
                    Success = false,
                    Data = "metric_drill_failed_inside_200",
                    HttpCode = HttpStatusCode.OK,
                    ErrorMsgHttp = readFailedGeneric ? null : readFailed.Message,
                    Url = routes.DrillDownUrl(metric.SafeSchemaId(), string.Empty),
                    ErrorCode = readFailed.Code
                };
            }
            if (!result.Success)
            {
                // The code comes from the refusal when there is one, otherwise from the failed
                // HTTP result. It selects the card's resolver.
                var errorCode = readFailed != null ? readFailed.Code : MetricDataRoutes.ErrorCodeOf(result);
                _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.DrillDown, context.FilePath,
                    metric.SafeIdName(), readFailedGeneric ? null : result)
                {
                    Subject = metric.SchemaName,
                    Resolver = _controlObjects.DataErrorsTester.GetByName(DrillResolverNameFor(errorCode))
                });
            }
            return (models, result);
        }

        public async Task<(DrillDownReportData item1, MultiParamResultHttp item2)> GetMetricDrillDownReportData(
            ICallContext context, Widget metric, string level, FunctionDataQuery query, FilterValuesList globalFilters, AnalyticsData analytics)
        {
            DrillDownReportData report = null;
            var request = BuildMetricDrillDownRequest(context, level, query, globalFilters, format: "csv");
            var routes = WidgetDataRouting.For(WidgetKind.Metric, AppContext.Urls);
            // Any missing link in the configuration chain falls back to one-second polling and the
            // per-second retry count.
            var config = _controlObjects.API?.ConfigurationProvider?.GetLocalConfig()?.DrillDownApi;
            // The report is deserialised inside onContent, so a body that cannot be read becomes
            // the failed result through the catch in PutMetricDrillWithReadiness.
            var result = await PutMetricDrillWithReadiness(context, metric, request, analytics,
                cacheKey => routes.DrillDownExportUrl(metric.SafeSchemaId(), cacheKey), $"metric_drilldown_csv_{MetricDrillLevel.Normalize(level)}",
                content => report = JsonUtils.Deserialize<DrillDownReportData>(content),
                pollingInterval: TimeSpan.FromSeconds(config?.PollingIntervalInSeconds ?? DefaultDrillPollingIntervalSeconds),
                tryCount: config?.TryCount ?? _maxRetriesForSecond);
            return (report, result);
        }

        /// <summary>
        /// One metric drill request, retried until the server answers with a usable body or the
        /// try count runs out. A cancelled request returns the last result as it is; a wait that
        /// never got a body settles as the last transient failure, or else as a "not ready" timeout.
        /// </summary>
        private async Task<MultiParamResultHttp> PutMetricDrillWithReadiness(
            ICallContext context, Widget metric, MetricDrillDownRequest payload,
            AnalyticsData analytics, Func<string, string> urlFor,
            string logName, Action<string> onContent,
            TimeSpan pollingInterval, int tryCount)
        {
            string sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            bool gotSuccess = false;
            var ended = false;
            var serverCacheKey = new CacheKey();
            var traceIdHolder = new TraceIdHolder();
            var result = MultiParamResultHttp.CreateSuccess();
            // Keeps the result handed to AfterResponse's third callback. It stands in for the
            // final result when no attempt got a body.
            MultiParamResultHttp lastTransient = null;
            // The payload is serialised once and the same text is sent on every attempt.
            var body = JsonUtils.Serialize(payload, true, false, false);
            await Task.Run(() =>
            {
                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }
                        // A null cache key is sent as an empty string. Analytics parameters are
                        // added only when analytics are given.
                        var url = urlFor(serverCacheKey.cache_key ?? string.Empty);
                        if (analytics != null)
                        {
                            url = AnalyticsHelper.BuildUrl(analytics, url);
                        }
                        var requestObj = AppContext.RequestSettings;
                        var cloned = requestObj.Clone();
                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            cloned.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }
                        var jsonRequest = new RestRequestEx(url, Method.PUT, cloned) { TraceId = traceIdHolder.TraceId };
                        traceIdHolder.TraceId = jsonRequest.TraceId;
                        jsonRequest.AddParameter(Utils.APPLICATION_JSON, body, ParameterType.RequestBody);
                        LogPayload(context, payload, $"{logName}_req_{metric.SafeSchemaId()}.json");
                        var response = AppContext.RestClient.Execute(jsonRequest);
                        // Unlike the function data call, false is passed as AfterResponse's last
                        // argument.
                        return response.AfterResponse(content =>
                        {
                            gotSuccess = true;
                            try
                            {
                                LogPayload(context, content, $"{logName}_res_{metric.SafeSchemaId()}.json");
                                onContent(content);
                            }
                            catch (Exception ex)
                            {
                                // An exception from onContent, including the unusable-body
                                // exception, replaces the result, while gotSuccess stays true.
                                result = ex.ToMultiParamResultHttp();
                                LogHelper.Error($"{nameof(PutMetricDrillWithReadiness)} -> the {logName} body could not be read: {ex.GetType().Name} StackTrace={ex.StackTrace}");
                                LogHelper.Debug($"{nameof(PutMetricDrillWithReadiness)} -> the {logName} body could not be read: {ex}");
                            }
                        }, res =>
                        {
                            result = res;
                        }, res =>
                        {
                            lastTransient = res;
                        }, null, serverCacheKey, false);
                    }
                    catch (Exception ex)
                    {
                        // An exception while sending ends the loop and becomes the result.
                        ended = true;
                        result = ex.ToMultiParamResultHttp();
                        LogHelper.Error($"{nameof(PutMetricDrillWithReadiness)} -> {logName} failed: {ex.GetType().Name} StackTrace={ex.StackTrace}");
                        LogHelper.Debug($"{nameof(PutMetricDrillWithReadiness)} -> {logName} failed: {ex}");
                    }
                    return false;
                }, pollingInterval, tryCount,
                idx => !ended,
                null,
                tries =>
                {
                    LogHelper.Info($"{nameof(PutMetricDrillWithReadiness)} -> {logName} result = {result.HttpCode}, num of tries = {tries}");
                });
            });
            ReportAuthOutcome(gotSuccess, result, sessionIdAtSend);
            // After cancellation, neither the transient result nor the timeout below is applied.
            if (context.Cts.IsCancellationRequested)
            {
                // cancelled: no settle - the caller gets the result as it stands
                return result;
            }
            // Example: every attempt reached the third callback and none took the success path.
            // The result is still the initial success, so the last third-callback result is
            // returned instead.
            if (!gotSuccess && result.Success && lastTransient != null)
            {
                result = lastTransient;
            }
            // With no body and nothing else recorded, the outcome is a 408 carrying the drill URL.
            if (!gotSuccess && result.Success)
            {
                // the try count ran out with no drill body
                result = MultiParamResultHttp.Create(false, null, HttpStatusCode.RequestTimeout, "The metric drill-down was not ready in time.",
                    urlFor(serverCacheKey.cache_key ?? string.Empty));
            }
            return result;
        }

        /// <summary>
        /// Turns a metric drill-down body into one model per operand. The values column of each
        /// operand is the column of the metric's value field when the body has one. A failed operand
        /// becomes an empty model marked as failed and is reported; when the body holds a single
        /// operand that stands for the whole metric, its failure fails the whole drill instead.
        /// </summary>
        public List<DrillDownModel> BuildModelsForMetric(ICallContext context, string content, Widget metric,
            IReadOnlyCollection<WidgetSchema> operandSchemas = null)
        {
            // The body is split into operands. Zero operands throws, with the parser's reason
            // logged.
            var operands = MetricDrillDownResponse.Parse(content, out string unusable);
            if (operands.Count == 0)
            {
                LogHelper.Warn($"{nameof(BuildModelsForMetric)} -> metric {metric.SafeSchemaId()} drill body unusable: {unusable ?? "no operands"}");
                throw new InvalidOperationException(UnusableMetricDrillBodyMessage);
            }
            // a single operand naming the metric itself stands for the whole metric
            var wholeMetric = operands.Count == 1 && operands[0].OperandMetricId.HasValue
                && operands[0].OperandMetricId == metric.SafeSchemaId();
            // A single operand, either without an id or naming the metric itself, fails the whole
            // drill by throwing. With several operands, each failure only empties its own model.
            var failureFailsDrill = operands.Count == 1 && (!operands[0].OperandMetricId.HasValue || wholeMetric);
            var models = new List<DrillDownModel>();
            foreach (var operand in operands)
            {
                // The value field id decides which body column becomes the values column.
                var valueFieldId = ValueFieldIdOf(metric, operand, operandSchemas);
                var fieldName = MetricDrillDownResponse.ValueColumnOf(operand.Body, valueFieldId);
                // The fallback column name "value" on a body of more than one element is logged as
                // an unresolved value column.
                if (fieldName == "value" && operand.Body?.Count > 1)
                {
                    LogHelper.Warn($"{nameof(BuildModelsForMetric)} -> metric {metric.SafeSchemaId()} operand {operand.OperandMetricId} has no resolvable value column: valueFieldId={(valueFieldId.HasValue ? valueFieldId.ToString() : "-")}");
                }
                // Every operand's values column is a float column summed with SUM. Its id is 0.
                var valuesColumn = new Val(0, fieldName, FLOAT_TYPE) { Aggregator = "SUM" };
                if (operand.Unusable != null)
                {
                    LogHelper.Warn($"{nameof(BuildModelsForMetric)} -> metric {metric.SafeSchemaId()} operand {operand.OperandMetricId} entry unusable: {operand.Unusable}");
                }
                // An operand fails when it has an error object, an error code, or an unusable
                // entry.
                var failed = operand.Error != null || operand.ErrorCode != null || operand.Unusable != null;
                // The error object's code is used when present; otherwise the bare error code is
                // used.
                var status = operand.Error != null ? operand.Error.Code : operand.ErrorCode;
                var generic = MetricDrillDownResponse.IsGenericFailure(status);
                var detail = MetricErrorCatalog.Get(status);
                if (failed && failureFailsDrill)
                {
                    // A generic code throws with a null message, so the caller shows no detail
                    // text.
                    throw new MetricDrillDownFailedException(status, generic ? null : detail.Header + ": " + detail.Description);
                }
                DrillDownModel model;
                if (failed)
                {
                    model = new DrillDownModel
                    {
                        IsEmpty = true,
                        Fields = new AxisList(),
                        EmptyFields = new AxisList(),
                        ValuesColumn = valuesColumn,
                        OperandFailed = true,
                        OperandFailure = generic ? null : detail.Header
                    };
                    // The failed model is returned, and a DrillDown card is added for the operand.
                    AddOperandFailure(context, metric, operand, status, generic);
                }
                else
                {
                    // An empty or missing body gives a null model from the builder, which is
                    // replaced by an empty model with the same values column.
                    model = BuildModelForFunction(context, operand.Body ?? new JArray(), metric, valuesColumn)
                        ?? new DrillDownModel { IsEmpty = true, Fields = new AxisList(), EmptyFields = new AxisList(), ValuesColumn = valuesColumn };
                }
                // Operands other than the whole metric are tagged with their id, tab name and the
                // drilled metric, so they can be shown as separate tabs.
                if (operand.OperandMetricId.HasValue && !wholeMetric)
                {
                    model.OperandMetricId = operand.OperandMetricId;
                    model.TabName = OperandTabName(operand);
                    model.DrilledMetricId = metric.SafeSchemaId();
                    model.DrilledMetricName = metric.SchemaName;
                }
                models.Add(model);
            }
            return models;
        }

        /// <summary>The value field id for an operand's drill body: the metric's own for the whole
        /// metric, else the operand's schema when given, else the cached metrics catalogue.</summary>
        private int? ValueFieldIdOf(Widget metric, MetricDrillDownOperand operand, IReadOnlyCollection<WidgetSchema> operandSchemas)
        {
            // An operand without an id, or naming the metric itself, uses the metric's own value
            // field.
            if (operand.OperandMetricId == null || operand.OperandMetricId == metric.SafeSchemaId())
            {
                return metric.Schema?.MetricValueFieldId;
            }
            // A caller-provided operand schema is used only when it has a value field id;
            // otherwise the cached catalogue is tried.
            var fromScope = operandSchemas?.FirstOrDefault(s => s?.Id == operand.OperandMetricId
                && s.MetricValueFieldId != null)?.MetricValueFieldId;
            if (fromScope != null)
            {
                return fromScope;
            }
            // With an empty metrics cache, this yields null.
            return _metricsCache.FirstOrDefault(m => m.Id == operand.OperandMetricId)?.MetricValueFieldId;
        }

        /// <summary>
        /// The resolver that explains a failed metric drill: the catalog's resolver for a known code,
        /// the generic one otherwise.
        /// </summary>
        private static string DrillResolverNameFor(string code)
        {
            // A generic code resolves to GenericAPIError, and any other code to the catalogue
            // entry's resolver.
            return MetricDrillDownResponse.IsGenericFailure(code)
                ? "GenericAPIError"
                : MetricErrorCatalog.Get(code).ResolverName;
        }

        /// <summary>
        /// Logs and reports an operand that could not be drawn; nothing is recorded for a cancelled request.
        /// </summary>
        private void AddOperandFailure(ICallContext context, Widget metric, MetricDrillDownOperand operand, string code, bool generic)
        {
            // A cancelled drill records no operand failure.
            if (context.Cts.IsCancellationRequested)
            {
                return;
            }
            LogHelper.Warn($"{nameof(BuildModelsForMetric)} -> metric {metric.SafeSchemaId()} operand {operand.OperandMetricId} not drawn: error_code={code ?? "-"} truncated={operand.Truncated}");
            if (operand.Error?.Message != null)
            {
                LogHelper.Debug($"{nameof(BuildModelsForMetric)} -> operand {operand.OperandMetricId} error: {operand.Error.Message}");
            }
            // The id joins the metric's id-name with the operand id, so each operand has its own
            // card.
            var id = $"{metric.SafeIdName()}_operand_{operand.OperandMetricId}";
            // A generic failure carries no code and no HTTP result. Any other failure carries its
            // code with empty sheet and address.
            var err = generic
                ? new DataError(DataErrorType.DrillDown, context.FilePath, id, (MultiParamResultHttp)null, null)
                : new DataError(DataErrorType.DrillDown, context.FilePath, id, string.Empty, string.Empty, code);
            // the error names the operand the same way its tab does
            err.Subject = OperandTabName(operand);
            err.Resolver = _controlObjects.DataErrorsTester.GetByName(DrillResolverNameFor(code));
            _controlObjects.DataErrorsAPI.Add(err);
        }

        /// <summary>
        /// The name printed for a metric operand: its own name, else the cached metric of the same id,
        /// "Metric {id}" otherwise. Never null.
        /// </summary>
        private string OperandTabName(MetricDrillDownOperand operand)
        {
            // A non-blank operand name from the body wins.
            if (!operand.OperandName.IsNullOrWhiteSpace())
            {
                return operand.OperandName;
            }
            var metric = _metricsCache.FirstOrDefault(m => m.Id == operand.OperandMetricId);
            // Example: operand 12 with no name and no cached metric 12 gives "Metric 12". A cached
            // metric named "Revenue" gives "Revenue".
            return metric == null || metric.Name.IsNullOrWhiteSpace() ? $"Metric {operand.OperandMetricId}" : metric.Name;
        }


    }
}
