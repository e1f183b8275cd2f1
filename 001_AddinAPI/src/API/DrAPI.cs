/*
 * Wraps the server's REST endpoints for widgets, saved tables, documents, versions and filters,
 * and turns each reply into a model plus a MultiParamResultHttp that carries success, the HTTP
 * code and the error text. Most calls follow one pattern: Task.Run moves the blocking work off the
 * caller's thread, DoWithRetry or DoWithRetryAsync repeats a request lambda, and the lambda's
 * nested OnSuccess and OnTimeout handlers write into a result tuple captured from the outer
 * method. Widget schemas and filter values are memoised in two concurrent dictionaries that
 * callers can clear. Uploads and exports go through document syncer objects, which must be
 * initialised with InitSync before Sync. Lookup helpers at the end delegate to GetByParam1 or
 * PostPutGenericWithResult from the base class and return null, not an exception, on failure.
 */
using AddinAPI.Analytics;
using AddinAPI.Urls;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Analytics;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using AddinInterfaces.Models.Filebox;
using AddinInterfaces.Models.Lookups;
using AddinInterfaces.Models.Tables;
using Talvezo.DotNet.ServerModels;
using static DotNetUtils.Retry;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.WinUtils;
using WELRAREX.Syncers;
using LormeVio;
using LormeVio.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable CheckNamespace

namespace AddinAPI.API
{
    /// <summary>
    /// Instances hold per-instance caches, so callers that want schema and filter results reused
    /// across calls must share one instance. Handlers passed to AfterResponse fill in the outcome,
    /// and afterwards ReportAuthOutcome receives whether any attempt succeeded and the session id
    /// captured before sending.
    /// </summary>
    public class DrAPI : APIBase, IDRApi
    {
        /// <summary>
        /// Supplies the URLs for saved database tables: the table schema endpoint in
        /// GetWidgetSchema and the clone endpoint in CloneTableWidget. The other endpoints come
        /// from AppContext.Urls.
        /// </summary>
        private readonly TableUrls _tableUrls;
        private readonly IAnalyticsHandler _analyticsHandler;
        private readonly AnalyticsFacade _analyticsFacade;
        /// <summary>
        /// Schema cache keyed by id and schema source together. The same number can then name a
        /// widget, a database table and a function, each with its own entry. An entry is written
        /// only after a successful response, and TryAdd keeps the first entry stored for a key.
        /// </summary>
        private readonly ConcurrentDictionary<(int WidgetId, AddinInterfaces.Models.Widgets.SchemaSource Source), WidgetSchema> _widgetSchemaCache = new ConcurrentDictionary<(int WidgetId, AddinInterfaces.Models.Widgets.SchemaSource Source), WidgetSchema>();
        /// <summary>
        /// Filter value cache keyed by the filter's cache key followed by the global filters' cache
        /// key. DeleteFilterMemoryCache removes entries by prefix, which relies on the filter's own
        /// key coming first.
        /// </summary>
        private readonly ConcurrentDictionary<string, FilterValues> _widgetFilterCache = new ConcurrentDictionary<string, FilterValues>();
        public bool IncludeTotals { get; set; } = true;
        /// <summary>
        /// Request context handed to the polling and heartbeat calls. OverrideLogCalls is false
        /// here, and the field is public so it can be replaced from outside.
        /// </summary>
        public IRestClientContextInfo _defaultDisableCallCalls = new RestClientContextInfo() {OverrideLogCalls = false};

        /// <summary>
        /// The same AnalyticsFacade instance serves as the analytics handler for SendTrackAnalytics
        /// and as the session source for AnalyticsSessionId. ConfigurationProvider starts as a
        /// SyncConfigurationProvider, and ExportAsValues reads its local config.
        /// </summary>
        public DrAPI(IAppContext appContext, ControlObjects controlObjects, TableUrls tableUrls) : base(appContext, controlObjects)
        {
            _tableUrls = tableUrls;
            _analyticsFacade = new AnalyticsFacade(appContext);
            _analyticsHandler = _analyticsFacade;
            ConfigurationProvider = new SyncConfigurationProvider();
        }

        /// <summary>
        /// Returns null when there is no signed-in user id above zero or when the facade reports
        /// analytics disabled. A missing user id becomes 0 through GetValueOrDefault and also gives
        /// null. Otherwise Identify is called on every read before the current session id is
        /// returned, and that id may itself be null.
        /// </summary>
        public string AnalyticsSessionId
        {
            get
            {
                var userId = AppContext?.ConfigSettings?.UserId;
                if (userId.GetValueOrDefault() <= 0) return null;
                if (!_analyticsFacade.MixpanelEnabled) return null;
                _analyticsFacade.Identify();
                return _analyticsFacade.Session?.CurrentSessionId;
            }
        }

        /// <summary>
        /// Settable so callers can supply a different provider. The provider's GetLocalConfig
        /// result configures the retrying syncer in ExportAsValues.
        /// </summary>
        public ISyncConfigurationProvider ConfigurationProvider { get; set; }

        /// <summary>
        /// Builds the drill-down CSV URL for the file id and reuses the shared download routine, so
        /// it gets the same delete, write and retry behaviour as the Excel downloads.
        /// </summary>
        public async Task<(DownloadedFileData Path, MultiParamResultHttp Result)> GetDrillDownCsv(string targetFile, int fileId, CancellationToken cts)
        {
            var getReportApi = AppContext.Urls.GetDrillDownCsv(fileId);
            return await GetReportExcel(targetFile, fileId, cts, getReportApi);
        }

        public async Task<(DownloadedFileData Path, MultiParamResultHttp Result)> GetReportExcel(string targetFile, int fileId, CancellationToken cts)
        {
            var getReportApi = AppContext.Urls.GetReportExcel(fileId);
            return await GetReportExcel(targetFile, fileId, cts, getReportApi);
        }

        /// <summary>
        /// Builds its URL with Urls.GetReportExcel and shares the private download routine below.
        /// </summary>
        public async Task<(DownloadedFileData Path, MultiParamResultHttp Result)> GetBudgetExcel(string targetFile, int fileId, CancellationToken cts)
        {
            var getReportApi = AppContext.Urls.GetReportExcel(fileId);
            return await GetReportExcel(targetFile, fileId, cts, getReportApi);
        }

        /// <summary>
        /// Downloads the bytes at getReportApi and writes them to targetFile. Returns the written
        /// path, or a null path with a result describing the last failure. Null data, a failed
        /// delete of an existing file, or a save exception each make the lambda return false, so
        /// the retry helper can try again. A cancellation seen at the start of an attempt sets
        /// ended instead.
        /// </summary>
        private async Task<(DownloadedFileData Path, MultiParamResultHttp Result)> GetReportExcel(string targetFile, int fileId, CancellationToken cts, string getReportApi)
        {
            // The tuple is a local captured by the lambda, so assignments made inside the retries
            // are what the method returns. It starts as success, so a run that is cancelled before
            // any request is made still reports success with a null path.
            var result = (Path: (DownloadedFileData) null, Result: MultiParamResultHttp.CreateSuccess());
            // Set only when cancellation is observed. The predicate passed to DoWithRetry returns
            // its negation, so the retry helper is told to stop once the token is cancelled.
            var ended = false;
            await Task.Run(() =>
            {
                DoWithRetry(() =>
                {
                    try
                    {
                        if (cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        try
                        {
                            var data = AppContext.RestClient.DownloadData(new RestRequestEx(getReportApi, Method.GET, AppContext.RequestSettings));
                            if (data == null) return false;
                            LogHelper.Info("GetReportExcel -> saving to " + targetFile);
                            // The old file is removed before writing. If an existing file cannot
                            // be deleted, the attempt fails and is logged rather than the new
                            // bytes being written, and the attempt can be retried.
                            var deleted = targetFile.SafeDeleteFile();
                            if (!deleted)
                            {
                                LogHelper.Error($"{GetType().Name}.GetReportExcel - file path: {targetFile} already exists and could not be deleted");
                                return false;
                            }
                            File.WriteAllBytes(targetFile, data);
                            result.Path = new DownloadedFileData() {Path = targetFile};
                            return true;
                        }
                        catch (Exception e)
                        {
                            // A failure while saving marks the result unsuccessful but keeps the
                            // HTTP code already on it. The outer catch below replaces the whole
                            // result instead.
                            result.Result.ErrorMsgHttp = e.LogExceptionError("GetReportExcel - Error saving file");
                            result.Result.Success = false;
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions outside the save block, such as the cancellation check or URL
                        // use, replace the result with one built from the exception.
                        result.Result = e.ToMultiParamResultHttp();
                        e.LogExceptionError("GetReportExcel");
                    }

                    return false;
                }, DateUtils.Seconds5, _defaultRetries, _ => !ended);
            });
            return result;
        }

        /// <summary>
        /// Get the widget schema (dimensions & measures)
        /// Use a cache to save requests to server
        /// </summary>
        /// <param name="context"></param>
        /// <param name="widgetId"></param>
        /// <param name="widgetKey"></param>
        /// <param name="kind">Selects which server endpoint serves the schema.</param>
        /// <returns></returns>
        public async Task<(WidgetSchema widgetSchema, MultiParamResultHttp result)> GetWidgetSchema(ICallContext context, int widgetId, string widgetKey, WidgetKind kind)
        {
            // WidgetSchemaRouting maps the widget kind to one of the schema sources. That source
            // picks the endpoint, whether filters are added to the schema, the DataErrorType to
            // record, and the cache key.
            var source = WidgetSchemaRouting.SourceFor(kind);
            // An unclassified kind has no schema source.
            if (source == AddinInterfaces.Models.Widgets.SchemaSource.None)
            {
                LogHelper.Debug($"GetWidgetSchema {widgetId} kind={kind} has no schema source; skipped");
                return (null, MultiParamResultHttp.CreateSuccess());
            }

            // Cache is keyed by (id, source) so a widget id cannot collide with a table id.
            var cacheKey = (widgetId, source);
            // A cache hit returns the stored schema with a fresh success result. No request is
            // made and ReportAuthOutcome is not called.
            if (_widgetSchemaCache.TryGetValue(cacheKey, out var cached))
            {
                LogHelper.Info($"Cache -> GetWidgetSchema {widgetId} cache hit");
                return (cached, MultiParamResultHttp.CreateSuccess());
            }

            // Captured before any request is sent, so ReportAuthOutcome gets the session that was
            // current at send time even if it changes during the retries.
            var sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            var gotSuccess = false;
            var result = (widgetSchema: (WidgetSchema) null, result: MultiParamResultHttp.CreateSuccess());
            var ended = false;
            // Starts as the generic schema failure and is narrowed inside the attempt once the
            // source is known. The value left after the retries is the type recorded in
            // DataErrorsAPI.
            var dataErrorType = DataErrorType.WidgetSchemaFailed;
            await Task.Run(() =>
            {
                void OnTimeout(MultiParamResultHttp res) => result.result = res;
                // Carries the first request's trace id across attempts. Later attempts set it as
                // RestRequestTraceFormat on a cloned settings object, so retries of one logical
                // call share a trace id and the shared AppContext.RequestSettings is not modified.
                var traceIdHolder = new TraceIdHolder();
                DoWithRetry(() =>
                {
                    try
                    {
                        // A missing RestClient is handled like cancellation. It ends the retries
                        // and leaves the result as it was, which is success with a null schema if
                        // no earlier attempt failed.
                        if (context.Cts.IsCancellationRequested || AppContext.RestClient == null)
                        {
                            ended = true;
                            return false;
                        }

                        var url = AppContext.Urls.GetWidgetSchema(widgetId);
                        var addFilters = true;
                        // Example: a DbTable source with id 42 requests the table schema URL for
                        // 42 and records WidgetTableSchemaFailed on failure. A FunctionTable
                        // source uses the function schema endpoint with addFilters false. Any
                        // other source keeps the widget schema URL with filters.
                        if (source == AddinInterfaces.Models.Widgets.SchemaSource.DbTable)
                        {
                            url = _tableUrls.ExcelTableSchema(widgetId);
                            dataErrorType = DataErrorType.WidgetTableSchemaFailed;
                        }
                        else if (source == AddinInterfaces.Models.Widgets.SchemaSource.FunctionTable)
                        {
                            // Function widgets are served by the function schema endpoint, without filters.
                            url = AppContext.Urls.FunctionSchema(widgetId);
                            addFilters = false;
                            dataErrorType = DataErrorType.FunctionSchemaFailed;
                        }

                        var requestSettings = AppContext.RequestSettings.Clone();
                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            requestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        var request = new RestRequestEx(url, Method.GET, requestSettings);
                        traceIdHolder.TraceId = request.TraceId;
                        var res = AppContext.RestClient.Execute(request);

                        void OnSuccess(string content)
                        {
                            gotSuccess = true;
                            result.result = MultiParamResultHttp.CreateSuccess();
                            result.widgetSchema = FromJson(widgetKey, content, addFilters);
                            // Only a successful response reaches this point. A null schema from
                            // FromJson is still added under the key, and a later call with the
                            // same id and source then returns null without asking the server
                            // again.
                            _widgetSchemaCache.TryAdd(cacheKey, result.widgetSchema);
                        }

                        // AfterResponse calls OnSuccess or OnTimeout depending on the response.
                        // Its bool return is handed back to DoWithRetry to decide whether this
                        // attempt counts as done.
                        return res.AfterResponse(OnSuccess, OnTimeout);
                    }
                    catch (Exception e)
                    {
                        result.result = e.ToMultiParamResultHttp();
                        e.LogExceptionError("GetWidgetSchema");
                    }

                    return false;
                }, DateUtils.Seconds5, _defaultRetries, _ =>
                {
                    return !ended;
                });
            });
            ReportAuthOutcome(gotSuccess, result.result, sessionIdAtSend);
            if (!result.result.Success)
            {
                // Every unsuccessful outcome, cancellation included if an earlier attempt had
                // failed, is recorded against the calling file with a resolver named
                // "GenericAPIError". The error text combines the widget id and key, for example
                // "42 Revenue".
                _controlObjects.DataErrorsAPI.Add(new DataError(dataErrorType, context.FilePath, $"{widgetId} {widgetKey}", result.result)
                {
                    Resolver = _controlObjects.DataErrorsTester.GetByName("GenericAPIError")
                });
            }

            // Record a deleted schema only from the function schema endpoint and only for a true "not found".
            if (source == AddinInterfaces.Models.Widgets.SchemaSource.FunctionTable && result.result.HttpCode == HttpStatusCode.NotFound)
            {
                // FunctionsAPI reads the error code from the failed response. Only the two codes
                // checked below are treated as a deleted schema; any other 404 body is left as an
                // ordinary failure.
                var errorCode = FunctionsAPI.GetErrorCodeFromBody(result.result);
                if (errorCode == "function_not_found" || errorCode == "schema_unavailable")
                {
                    var info = new DeletedSchemaInfo
                    {
                        SchemaId = widgetId,
                        SchemaName = FunctionsAPI.ParseSchemaNameFrom404Body(result.result.Content),
                        ErrorCode = errorCode
                    };
                    // Deleted schemas are grouped by file path, and each file's map is created on
                    // first use. Assigning through the indexer replaces any earlier entry for the
                    // same widget key, so only the latest info is kept.
                    OrphanSchemaCache.KnownDeletedSchemas
                        .GetOrAdd(context.FilePath, _ => new ConcurrentDictionary<string, DeletedSchemaInfo>())
                        [widgetKey] = info;
                }
            }

            return result;
        }

        /// <summary>
        /// Clone a saved-table schema into a new table.
        /// </summary>
        public async Task<(WidgetSchema widgetSchema, MultiParamResultHttp result)> CloneTableWidget(ICallContext context, int widgetId, string widgetKey, string suffix)
        {
            // Sends a POST that clones the saved table with the given suffix and parses the
            // returned schema. Unlike GetWidgetSchema, it never reads the cache first, and it
            // always targets the DbTable source.
            var sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            var gotSuccess = false;
            LogHelper.Info($"CloneTableWidget {widgetId}");
            var result = (widgetSchema: (WidgetSchema) null, result: MultiParamResultHttp.CreateSuccess());
            var dataErrorType = DataErrorType.WidgetSchemaFailed;
            await Task.Run(async () =>
            {
                void OnTimeout(MultiParamResultHttp res) => result.result = res;
                var traceIdHolder = new TraceIdHolder();
                // The async retry helper gets the call's cancellation token directly, with no
                // ended flag. The last callback stores the number of tries made into
                // result.result.NumOfTries, so callers can see how many attempts were used.
                await DoWithRetryAsync(async () =>
                {
                    try
                    {
                        var url = _tableUrls.CloneExcelTable(widgetId, suffix);
                        dataErrorType = DataErrorType.WidgetTableSchemaFailed;
                        var requestSettings = AppContext.RequestSettings;
                        var requestSettings1 = requestSettings.Clone();
                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            requestSettings1.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        var request = new RestRequestEx(url, Method.POST, requestSettings1);
                        traceIdHolder.TraceId = request.TraceId;
                        // Clone is a write: do not retry on a bad gateway, a retry could create a duplicate.
                        var clientContextInfo = new RestClientContextInfo { RetryOnBadGateWay = false };
                        // Sent through the base class's Rest client with the call's token and a
                        // context that turns off bad-gateway retry. The other methods use
                        // AppContext.RestClient.Execute synchronously.
                        var res = await Rest.ExecuteTaskAsyncEx(request, context.Cts.Token, clientContextInfo);

                        void OnSuccess(string content)
                        {
                            gotSuccess = true;
                            result.result = MultiParamResultHttp.CreateSuccess();
                            result.widgetSchema = FromJson(widgetKey, content, true);
                            // Stored under the clone's own id from the response, not under the
                            // widget id passed in (the source table's). TryAdd keeps an existing
                            // entry for that key. A null schema has no id and is not cached.
                            if (result.widgetSchema != null) _widgetSchemaCache.TryAdd((result.widgetSchema.Id, AddinInterfaces.Models.Widgets.SchemaSource.DbTable), result.widgetSchema);
                        }

                        return res.AfterResponse(OnSuccess, OnTimeout);
                    }
                    catch (Exception e)
                    {
                        result.result = e.ToMultiParamResultHttp();
                        e.LogExceptionError("GetWidgetSchema");
                    }

                    return false;
                }, DateUtils.Seconds1, context.Cts.Token, _defaultRetries, null, null, tries => result.result.NumOfTries = tries);
            });
            // A failed clone is recorded as WidgetTableSchemaFailed. dataErrorType is reassigned
            // at the start of every attempt, so by this point it has that value.
            ReportAuthOutcome(gotSuccess, result.result, sessionIdAtSend);
            if (!result.result.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(dataErrorType, context.FilePath, $"{widgetId} {widgetKey}", result.result)
                {
                    Resolver = _controlObjects.DataErrorsTester.GetByName("GenericAPIError")
                });
            }

            return result;
        }

        /// <summary>
        /// Returns null when the JSON deserialises to null. Otherwise the templates resolver is
        /// attached before DoDecode and InitSchema run, so both calls run with it already set. The
        /// widget key and addFilters flag go on to InitSchema.
        /// </summary>
        private WidgetSchema FromJson(string widgetKey, string json, bool addFilters)
        {
            var widgetSchema = JsonUtils.Deserialize<WidgetSchema>(json);
            if (widgetSchema == null) return null;
            widgetSchema.TemplatesResolver = _controlObjects.TemplatesAPI;
            widgetSchema.DoDecode();
            widgetSchema.InitSchema(widgetKey, addFilters);
            return widgetSchema;
        }

        /// <summary>
        /// Loads the values a filter can take for a widget. Formula widgets, identified by
        /// IsNewFormula on the widget config, use the function filter endpoint with a server cache
        /// key; all other widgets use the plain filter field endpoint. Successful results are
        /// stored in the filter cache. With useCache false, a stored entry is ignored, but the one
        /// already there is not overwritten afterwards.
        /// </summary>
        public async Task<(FilterValues, MultiParamResultHttp)> GetWidgetFilterValues(ICallContext context, Widget widget, FilterBase filter, FilterValuesList globalFilters, bool useCache)
        {
            // Example: a filter key "F" with global key "G" gives "FG". The same filter under
            // different global selections therefore gets separate entries.
            var k = filter.CacheKey + globalFilters.CacheKey;
            if (_widgetFilterCache.ContainsKey(k) & useCache)
            {
                return (_widgetFilterCache[k], MultiParamResultHttp.CreateSuccess());
            }

            var sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            var gotSuccess = false;
            var ended = false;
            var result = (filter: (FilterValues) null, result: MultiParamResultHttp.CreateSuccess());
            // A null widget always takes the plain endpoint branch below.
            if (widget != null && widget.Config.IsNewFormula())
            {
                // One CacheKey object is shared by all attempts and handed to AfterResponse. The
                // URL on each retry is built from its current cache_key value, so a value
                // AfterResponse stores there from one reply is sent on the next attempt.
                var serverCacheKey = new CacheKey();
                var traceIdHolder = new TraceIdHolder();
                await Task.Run(() =>
                {
                    DoWithRetry(() =>
                    {
                        try
                        {
                            if (context.Cts.IsCancellationRequested)
                            {
                                ended = true;
                                return false;
                            }

                            // The function endpoint is addressed by the widget's schema id. The
                            // body names only this filter's field and carries no global filters,
                            // even though globalFilters is still part of the cache key.
                            var url = AppContext.Urls.GetFunctionFilterFieldsValuesV2(widget.SafeSchemaId(), serverCacheKey.cache_key);
                            var requestSettings = AppContext.RequestSettings.Clone();
                            if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                            {
                                requestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                            }

                            var request = new RestRequestEx(url, Method.PUT, requestSettings);
                            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                            var payload = new
                            {
                                fields = new List<string>()
                                {
                                    filter.Name
                                }
                            };
                            request.AddParameter(Utils.APPLICATION_JSON, serializer.Serialize(payload), ParameterType.RequestBody);
                            request.TraceId = traceIdHolder.TraceId;
                            var res = AppContext.RestClient.Execute(request);

                            void OnSuccess(string content)
                            {
                                gotSuccess = true;
                                result.result = MultiParamResultHttp.CreateSuccess();
                                try
                                {
                                    var filterValues = JsonUtils.Deserialize<List<FunctionFilterValuesResponse>>(content);
                                    // Only the first response element is used, and its Values list
                                    // serves as both value lists of FilterValues. An empty
                                    // response list throws here and is turned into a failed result
                                    // by the catch below, not into an empty filter.
                                    result.filter = new FilterValues(widget, filter, filterValues[0].Values, null, filterValues[0].Values);

                                    // The entry is written only when the key is absent. With
                                    // concurrent calls, the first result stored for a key stays.
                                    if (!_widgetFilterCache.ContainsKey(k))
                                    {
                                        _widgetFilterCache[k] = result.filter;
                                    }
                                }
                                catch (Exception e)
                                {
                                    result.result = e.ToMultiParamResultHttp();
                                    e.LogExceptionError("AfterResponse->GetWidgetFilterValues");
                                }
                            }

                            void OnTimeout(MultiParamResultHttp res) => result.result = res;
                            return res.AfterResponse(OnSuccess, OnTimeout, null, null, serverCacheKey);
                        }
                        catch (Exception e)
                        {
                            result.result = e.ToMultiParamResultHttp();
                            e.LogExceptionError("GetWidgetFilterValues");
                        }

                        // The formula branch retries on _maxRetriesForSecond with a fixed
                        // one-second wait. The plain branch below uses _widgetLongTimeRetries with
                        // a wait that grows with the attempt: attempt 1 waits 1 second and attempt
                        // 4 waits 4.
                        return false;
                    }, DateUtils.Zero, _maxRetriesForSecond, _ =>
                    {
                        return !ended;
                    }, _ => TimeSpan.FromSeconds(1));
                });
            }
            else
            {
                await Task.Run(() =>
                {
                    void OnTimeout(MultiParamResultHttp res) => result.result = res;
                    var traceIdHolder = new TraceIdHolder();
                    DoWithRetry(() =>
                    {
                        try
                        {
                            if (context.Cts.IsCancellationRequested)
                            {
                                ended = true;
                                return false;
                            }

                            var requestSettings = AppContext.RequestSettings.Clone();
                            if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                            {
                                requestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                            }

                            // The plain endpoint is addressed by the filter id, and the global
                            // filters are sent in the body under "filter". The server can then
                            // narrow the values to the current global selection.
                            var request = new RestRequestEx(AppContext.Urls.GetWidgetFilterField(filter.Id), Method.PUT, requestSettings);
                            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                            request.AddParameter(Utils.APPLICATION_JSON, serializer.Serialize(new {filter = globalFilters.ToServerGlobalFilterObject2()}), ParameterType.RequestBody);
                            traceIdHolder.TraceId = request.TraceId;
                            var res = AppContext.RestClient.Execute(request);

                            void OnSuccess(string content)
                            {
                                gotSuccess = true;
                                result.result = MultiParamResultHttp.CreateSuccess();
                                // The reply is a flat list of strings. It is used for both value
                                // lists of FilterValues, just as in the formula branch.
                                var dummy = JsonUtils.Deserialize<List<string>>(content);
                                result.filter = new FilterValues(widget, filter, dummy, null, dummy);

                                if (!_widgetFilterCache.ContainsKey(k))
                                {
                                    _widgetFilterCache[k] = result.filter;
                                }
                            }

                            return res.AfterResponse(OnSuccess, OnTimeout);
                        }
                        catch (Exception e)
                        {
                            result.result = e.ToMultiParamResultHttp();
                            e.LogExceptionError("GetWidgetFilterValues");
                        }

                        return false;
                    }, DateUtils.Zero, _widgetLongTimeRetries, _ =>
                    {
                        return !ended;
                    }, attempt => TimeSpan.FromSeconds(attempt));
                });
            }

            ReportAuthOutcome(gotSuccess, result.result, sessionIdAtSend);
            if (!result.result.Success)
            {
                // Failures are recorded as WidgetFilterValuesRefreshFailed under the widget's
                // SafeIdName and carry no resolver, unlike the schema calls.
                _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.WidgetFilterValuesRefreshFailed, context.FilePath, widget.SafeIdName(), result.result));
            }

            return result;
        }

        /// <summary>
        /// Get Drill Down data from server
        /// </summary>
        /// <param name="id">The id of the selected widget/table</param>
        /// <param name="templateId">The id of the selected Widget Type (Pivot Table, Budget, Frame, Bar Chart etc...)</param>
        /// <param name="valuesColumn">The config of the values column in the Widget (name and type)</param>
        /// <param name="filter">Widget Filters</param>
        /// <param name="globalFilters">Global Filters</param>
        /// <param name="drilldownFilter">Dimensions selected in Widget (Rows & Columns) or from db for non-widget table</param>
        /// <returns></returns>
        public async Task<(DrillDownModel, MultiParamResultHttp)> GetWidgetDrillDownData(ICallContext context, int id, int templateId, Val valuesColumn, List<FilterValues> filter, FilterValuesList globalFilters, DrillDownDimensions drilldownFilter, AnalyticsData analytics)
        {
            // Fetches drill-down rows for one widget or table cell. The PUT body combines the
            // global filters, the widget filters narrowed by the selected dimensions, and an
            // optional reference date. A successful reply becomes a DrillDownModel whose DataTable
            // is built by the call context. Failures are not added to DataErrorsAPI; the caller
            // only gets them in the returned result.
            var sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            var gotSuccess = false;
            var result = (drillDownModel: (DrillDownModel) null, result: MultiParamResultHttp.CreateSuccess());
            var ended = false;
            await Task.Run(() =>
            {
                void OnTimeout(MultiParamResultHttp res) => result.result = res;
                var traceIdHolder = new TraceIdHolder();
                DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        var requestSettings = AppContext.RequestSettings.Clone();
                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            requestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        // AnalyticsHelper.BuildUrl wraps the drill-down URL for the id with the
                        // analytics data before the request is built.
                        var request = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, AppContext.Urls.GetWidgetDrillDownData(id)), Method.PUT, requestSettings);
                        // The frame date filters use the date picker value as reference date when one is set.
                        long? referenceDateTs = null;
                        if (_controlObjects.DatePickerManager.IsDatePickerValueExists(context))
                        {
                            referenceDateTs = _controlObjects.DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context);
                        }

                        // document_version_ids and cols are always sent as empty lists.
                        // custom_widget_filters comes from the widget filters combined with
                        // drilldownFilter by ToServerFilterObject, with its flag set to true.
                        var payload = new WidgetDrillDownPayload
                        {
                            filters = globalFilters.ToServerGlobalFilterObject(),
                            document_version_ids = new List<string>(),
                            cols = new List<string>(),
                            custom_widget_filters = filter.ToServerFilterObject(drilldownFilter, true),
                            frame_date_filter_reference_date = referenceDateTs
                        };
                        request.AddParameter(Utils.APPLICATION_JSON, payload.Serialize(minified: true), ParameterType.RequestBody);
                        traceIdHolder.TraceId = request.TraceId;
                        
                        var res = AppContext.RestClient.Execute(request);

                        void OnSuccess(string content)
                        {
                            gotSuccess = true;
                            result.result = MultiParamResultHttp.CreateSuccess();
                            // The reply is read twice. This typed pass fills the model's fields
                            // and empty-field lists, which are then decoded. The dynamic parse
                            // below pulls the raw "data" rows.
                            result.drillDownModel = JsonUtils.Deserialize<DrillDownModel>(content);
                            result.drillDownModel.ValuesColumn = valuesColumn;
                            result.drillDownModel.TemplateId = templateId;
                            if (result.drillDownModel != null)
                            {
                                if (!result.drillDownModel.Fields.IsNullOrEmpty())
                                    result.drillDownModel.Fields.ForEach(a => a.DoDecode());
                                if (!result.drillDownModel.EmptyFields.IsNullOrEmpty())
                                    result.drillDownModel.EmptyFields.ForEach(a => a.DoDecode());
                            }
                            
                            // The "data" element is turned into a string and parsed again as a
                            // JArray. An empty or whitespace string leaves values null, and the
                            // model is then marked empty.
                            dynamic a = JsonConvert.DeserializeObject(content);
                            JArray values = null;
                            var json = (string) a["data"].ToString();
                            if (!json.IsNullOrWhiteSpace())
                            {
                                values = JArray.Parse(json);
                            }

                            // With no rows, or zero rows, the model is flagged IsEmpty and no
                            // DataTable is built. The success result set above still stands.
                            if (values == null || (result.drillDownModel != null && values.Count == 0))
                            {
                                result.drillDownModel.IsEmpty = true;
                                return;
                            }

                            if (result.drillDownModel != null)
                            {
                                // The DataTable is built from the rows, the decoded fields and the
                                // values column's name, type and aggregator.
                                // ToDataTableForDrillDown comes from the call context.
                                result.drillDownModel.DT = context.ToDataTableForDrillDown(values, result.drillDownModel.Fields, valuesColumn.Name, valuesColumn.Type, valuesColumn.Aggregator);
                            }
                        }

                        return res.AfterResponse(OnSuccess, OnTimeout);
                    }
                    catch (Exception e)
                    {
                        result.result = e.ToMultiParamResultHttp();
                        e.LogExceptionError("GetWidgetDrillDownData");
                        // Unlike the other retry loops in this class, an exception here also sets
                        // ended, so a thrown error stops the retries instead of starting another
                        // attempt.
                        ended = true;
                    }

                    return false;
                }, DateUtils.Zero, _widgetLongTimeRetries, _ =>
                {
                    return !ended;
                }, attempt => TimeSpan.FromSeconds(attempt));
            });
            ReportAuthOutcome(gotSuccess, result.result, sessionIdAtSend);
            return result;
        }

        /// <summary>
        /// Asks the server for the document registered under a file name at a location UUID. It
        /// returns the first matching document with its tags initialised, or null if none match. A
        /// forbidden reply is routed to OnForbidden, which stores that response as the result.
        /// </summary>
        public async Task<(CreateDocumentResponse document, MultiParamResultHttp result)> CheckDocumentByUuid(ICallContext context, string fileNameOnly, string locationGuid)
        {
            var sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            var gotSuccess = false;
            var result = (document: (CreateDocumentResponse) null, result: MultiParamResultHttp.CreateSuccess());
            var ended = false;
            var traceIdHolder = new TraceIdHolder();
            await Task.Run(() =>
            {
                DoWithRetry(() =>
                {
                    void OnTimeout(MultiParamResultHttp res) => result.result = res;
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        var requestSettings = AppContext.RequestSettings;
                        var requestSettings1 = requestSettings.Clone();
                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            requestSettings1.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        var request = new RestRequestEx(AppContext.Urls.CheckDocumentByLocationUuid, Method.POST, requestSettings1);
                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        request.AddParameter(Utils.APPLICATION_JSON, serializer.Serialize(new
                        {
                            filename = fileNameOnly,
                            layout_uuid = locationGuid
                        }), ParameterType.RequestBody);
                        traceIdHolder.TraceId = request.TraceId;
                        var res = AppContext.RestClient.Execute(request);

                        void OnSuccess(string content)
                        {
                            gotSuccess = true;
                            result.result = MultiParamResultHttp.CreateSuccess();
                            // Only the first entry of the returned list is used. An empty list
                            // still counts as success with a null document.
                            var documents = content.Deserialize<CreateDocumentResponseListResponse>();
                            if (documents != null && documents.documents.Any())
                            {
                                documents.DoDecode();
                                documents.documents[0].InitTags();
                                result.document = documents.documents[0];
                            }
                        }

                        void OnForbidden(MultiParamResultHttp res) => result.result = res;
                        return res.AfterResponse(OnSuccess, OnTimeout, OnForbidden);
                    }
                    catch (Exception e)
                    {
                        result.result = e.ToMultiParamResultHttp();
                        e.LogExceptionError($"CheckDocument {fileNameOnly}, locationGuid={locationGuid}");
                    }

                    return false;
                }, DateUtils.Seconds5, _defaultRetries, i =>
                {
                    return !ended;
                });
            });
            ReportAuthOutcome(gotSuccess, result.result, sessionIdAtSend);
            return result;
        }

        /// <summary>
        /// Tries the location-based lookup first when the sync config has a folder id. Its answer
        /// is used only when the HTTP code is OK and both document and document_version are
        /// present. Otherwise, including when the location lookup fails, it falls back to
        /// CheckDocument with the file and version GUIDs.
        /// </summary>
        public async Task<(CreateDocumentResponse, MultiParamResultHttp)> GetDocumentData(ICallContext context, string fileNameOnly, string fileGuid, string versionGuid, SyncFileConfig syncFileConfig, AnalyticsData analytics)
        {
            if (syncFileConfig != null && !syncFileConfig.FolderID.IsNullOrWhiteSpace())
            {
                var updatedFile = await CheckDocumentByUuid(context, fileNameOnly, syncFileConfig.FolderID);
                var updatedFileGuid = updatedFile.document;
                var res = updatedFile.result;
                // The location match is flagged location_based true. CheckDocument sets the same
                // flag to false, so callers can tell which lookup produced the document.
                if (res.HttpCode == HttpStatusCode.OK && updatedFileGuid?.document != null && updatedFileGuid.document_version != null)
                {
                    // Marks the document as found by its location
                    updatedFileGuid.document.location_based = true;
                    return (updatedFileGuid, res);
                }
            }

            return await CheckDocument(context, fileNameOnly, fileGuid, versionGuid, analytics);
        }

        public async Task<(CreateDocumentResponse document, MultiParamResultHttp result)> CheckDocument(ICallContext context, string fileNameOnly, string fileGuid, string versionGuid, AnalyticsData analytics)
        {
            var sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            var gotSuccess = false;
            var result = (document: (CreateDocumentResponse) null, result: MultiParamResultHttp.CreateSuccess());
            var ended = false;
            var traceIdHolder = new TraceIdHolder();
            await Task.Run(() =>
            {
                DoWithRetry(() =>
                {
                    void OnTimeout(MultiParamResultHttp res) => result.result = res;
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        var requestSettings = AppContext.RequestSettings;
                        var requestSettings1 = requestSettings.Clone();
                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            requestSettings1.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        // The file name goes into the URL and the file and version GUIDs into the
                        // JSON body. AnalyticsHelper.BuildUrl wraps the URL with the analytics
                        // data.
                        var request = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, AppContext.Urls.CheckDocument(fileNameOnly)), Method.POST, requestSettings1);
                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        request.AddParameter(Utils.APPLICATION_JSON, serializer.Serialize(new
                        {
                            fileGuid, versionGuid
                        }), ParameterType.RequestBody);
                        traceIdHolder.TraceId = request.TraceId;
                        var res = AppContext.RestClient.Execute(request);

                        void OnSuccess(string content)
                        {
                            gotSuccess = true;
                            result.result = MultiParamResultHttp.CreateSuccess();
                            var documents = content.Deserialize<CreateDocumentResponseListResponse>();
                            if (documents != null && documents.documents.Any())
                            {
                                documents.DoDecode();
                                // The flag is cleared only when the first entry carries a
                                // document. InitTags runs either way before that entry is
                                // returned.
                                if (documents.documents[0].document != null) documents.documents[0].document.location_based = false;
                                documents.documents[0].InitTags();
                                result.document = documents.documents[0];
                            }
                        }

                        void OnForbidden(MultiParamResultHttp res) => result.result = res;
                        return res.AfterResponse(OnSuccess, OnTimeout, OnForbidden);
                    }
                    catch (Exception e)
                    {
                        result.result = e.ToMultiParamResultHttp();
                        e.LogExceptionError($"CheckDocument {fileNameOnly}, fileGuid={fileGuid} versionGuid={versionGuid}");
                    }

                    return false;
                }, DateUtils.Seconds5, _defaultRetries, i =>
                {
                    return !ended;
                });
            });
            ReportAuthOutcome(gotSuccess, result.result, sessionIdAtSend);
            return result;
        }

        /// <summary>
        /// Creates a new filebox document by uploading the local file through a DRDocumentSyncer.
        /// The syncer carries the tags, parent, password, scenario, use type and kinds. The
        /// response is read only when both InitSync and Sync return true, and the HTTP status and
        /// last error come from the syncer in every case.
        /// </summary>
        public async Task<(CreateDocumentResponse, MultiParamResultHttp)> CreateFileBox(string localPath, string documentVersionGuid, string documentName, List<TagConf> tagsConfig, TagsValues tags, bool showInDashboard, int? parent, string password, string scenario, string useType, IReadOnlyList<string> kinds, AnalyticsData analytics, CancellationToken cts)
        {
            var result = (response: (CreateDocumentResponse) null, result: MultiParamResultHttp.CreateSuccess());
            await Task.Run(() =>
            {
                var item = new SyncItemRequest {FilePath = localPath};
                item.Init();
                var task = new DRDocumentSyncer
                {
                    AppContext = AppContext,
                    FileSyncRequest = item,
                    ExcelPhysicalSupply = new ExcelInfo {AppContext = AppContext, AllowMissingHash = true},
                    Tags = tags,
                    Parent = parent,
                    TagConfigs = tagsConfig,
                    DocumentVersionGuid = documentVersionGuid,
                    DocumentName = documentName,
                    ShowInDashboard = showInDashboard,
                    Url = AppContext.Urls.CreateFileBox(Path.GetFileName(localPath), localPath, Path.GetFileNameWithoutExtension(localPath), documentName),
                    Method = Method.POST,
                    Analytics = analytics,
                    Password = password,
                    Scenario = scenario,
                    UseType = useType,
                    Kinds = kinds,
                    Cts = cts
                };
                // The parser must be assigned before Sync. It turns the server reply into the
                // CreateDocumentResponse that is later read back from RawResult.
                task.ResultParser = task.CreateDocumentResponseParseResult;
                var success = task.InitSync();
                if (success)
                {
                    success = task.Sync();
                    if (success)
                    {
                        result.response = (CreateDocumentResponse) task.RawResult;
                    }
                }

                // The returned result reflects whichever step failed. If InitSync fails, Sync is
                // skipped and success is false with the syncer's last status and error.
                result.result = MultiParamResultHttp.Create(success, null, task.LastHttpStatusCode, task.LastError);
            });
            return result;
        }

        /// <summary>
        /// Exports the document as a values-only file and writes the returned bytes to outPath.
        /// When the context's document id is above zero and a password is given, the password is
        /// set first. A failure there returns that failure without exporting.
        /// </summary>
        public async Task<(DownloadedFileData file, MultiParamResultHttp result)> ExportAsValues(ICallContext context, string localPath, string outPath, string password, AnalyticsData analytics, CancellationToken cts)
        {
            var documentId = context.File.DocumentId;
            LogHelper.Info($"ExportAsValues to document {documentId} - size={NumberUtils.GetFormattedSize(FilesUtils.GetFileSize(localPath))}");
            var result = (file: (DownloadedFileData) null, result: MultiParamResultHttp.CreateSuccess());
            if (documentId > 0)
            {
                if (!string.IsNullOrWhiteSpace(password))
                {
                    var res = await SetDocumentPassword(context, new DocumentPassword() {DocId = documentId, Password = password}, analytics);
                    if (!res.Result.Success)
                    {
                        LogHelper.Error($"Failed to set filebox pass. docId={documentId}");
                        result.result = res.Result;
                        return result;
                    }
                }
            }

            await Task.Run(() =>
            {
                var item = new SyncItemRequest {FilePath = localPath};
                item.Init();
                // The retrying syncer is configured from the provider's local config. It targets
                // the ExportAsValuesV2 endpoint for the document and takes the version GUID and
                // version id from the context's file.
                var task = new DrDocumentSyncerWithRetry(ConfigurationProvider.GetLocalConfig())
                {
                    AppContext = AppContext,
                    FileSyncRequest = item,
                    ExcelPhysicalSupply = new ExcelInfo {AppContext = AppContext, AllowMissingHash = true},
                    DocumentVersionGuid = context.File.DocumentVersionGuid,
                    DocumentId = documentId,
                    Password = password,
                    Url = AppContext.Urls.ExportAsValuesV2(documentId.ToString()),
                    Method = Method.POST,
                    CurrentVersionId = context.File.DocumentVersionId,
                    Analytics = analytics,
                    GetContentAsString = true
                };
                // BytesResultParser, not ResultParser, is used, so RawResult holds the exported
                // file's bytes, which are cast to byte[] below.
                task.BytesResultParser = task.ExportAsValuesParseResult;
                task.InitSync();
                // Success is taken from Sync; InitSync's return value is not checked before it.
                // FinalizeSync runs after the result is built, whatever Sync returned.
                var initSync = task.Sync();
                if (initSync)
                {
                    var values = (byte[]) task.RawResult;
                    File.WriteAllBytes(outPath, values);
                    result.file = new DownloadedFileData() {Path = outPath};
                }
                result.result = MultiParamResultHttp.Create(initSync, null, task.LastHttpStatusCode, task.LastError);
                task.FinalizeSync();
            });
            return result;
        }

        /// <summary>
        /// Uploads a new version of an existing document through a DRDocumentSyncer aimed at the
        /// document's sub-version endpoint. When the id is positive and a password is given, the
        /// password is set first and a failure there stops the upload. The response is parsed into
        /// a CreateDocumentResponse, and FinalizeSync runs after the result is set.
        /// </summary>
        public async Task<(CreateDocumentResponse, MultiParamResultHttp)> UploadFile(ICallContext context, string localPath, int documentId, string documentVersionGuid, TagsValues tags, bool showInDashboard, int? currentVersionId, string password, string scenario, AnalyticsData analytics, CancellationToken cts)
        {
            LogHelper.Info($"UploadFile to document {documentId} - size={NumberUtils.GetFormattedSize(FilesUtils.GetFileSize(localPath))}");
            var result = (response: (CreateDocumentResponse) null, result: MultiParamResultHttp.CreateSuccess());
            if (documentId > 0)
            {
                if (!string.IsNullOrWhiteSpace(password))
                {
                    var res = await SetDocumentPassword(context, new DocumentPassword() {DocId = documentId, Password = password}, analytics);
                    if (!res.Result.Success)
                    {
                        LogHelper.Error($"Failed to set filebox pass. docId={documentId}");
                        result.result = res.Result;
                        return result;
                    }
                }
            }

            await Task.Run(() =>
            {
                var item = new SyncItemRequest {FilePath = localPath};
                item.Init();
                var task = new DRDocumentSyncer
                {
                    AppContext = AppContext,
                    FileSyncRequest = item,
                    ExcelPhysicalSupply = new ExcelInfo {AppContext = AppContext, AllowMissingHash = true},
                    DocumentVersionGuid = documentVersionGuid,
                    DocumentId = documentId,
                    Tags = tags,
                    ShowInDashboard = showInDashboard,
                    Password = password,
                    Url = AppContext.Urls.SubVersionToDocumentNoToken(documentId),
                    Method = Method.POST,
                    CurrentVersionId = currentVersionId,
                    Scenario = scenario,
                    Analytics = analytics
                };
                task.ResultParser = task.CreateDocumentResponseParseResult;
                task.InitSync();
                var initSync = task.Sync();
                if (initSync)
                {
                    result.response = (CreateDocumentResponse) task.RawResult;
                }

                result.result = MultiParamResultHttp.Create(initSync, null, task.LastHttpStatusCode, task.LastError);
                task.FinalizeSync();
            });
            return result;
        }

        /// <summary>
        /// Clears both the schema cache and the filter cache. The next schema and filter calls go
        /// to the server. Orphan schema records are not touched.
        /// </summary>
        public void DeleteAllCache()
        {
            _widgetSchemaCache.Clear();
            _widgetFilterCache.Clear();
        }

        /// <summary>
        /// A single GetByParam1 call. Its failures are classed as WidgetListFailed, and
        /// timeTagValue and cycle only affect the URL.
        /// </summary>
        public async Task<(DocumentLite, MultiParamResultHttp)> GetLatestVersionForDocument(ICallContext context, int documentId, long? timeTagValue, string cycle, AnalyticsData analytics)
        {
            return await GetByParam1<DocumentLite>(AppContext.Urls.GetLatestForDocument(documentId, timeTagValue, cycle), analytics,
                context, default, null, DataErrorType.WidgetListFailed);
        }

        /// <summary>
        /// Downloads a stored version, or its values-only form when valuesOnly is set, and writes
        /// it to targetFile. Unlike the report download, the delete result is ignored, so a file
        /// that could not be removed is still overwritten by WriteAllBytes. Write errors go to the
        /// inner catch.
        /// </summary>
        public async Task<(DownloadedFileData File, MultiParamResultHttp Result)> GetVersion(int versionId, string targetFile, CancellationToken cts, bool valuesOnly = false)
        {
            var result = (File: (DownloadedFileData) null, Result: MultiParamResultHttp.CreateSuccess());
            var ended = false;
            await Task.Run(() =>
            {
                DoWithRetry(() =>
                {
                    try
                    {
                        if (cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        try
                        {
                            var url = valuesOnly ? AppContext.Urls.GetVersionValuesOnly(versionId) : AppContext.Urls.GetVersion(versionId);
                            var data = AppContext.RestClient.DownloadData(new RestRequestEx(url, Method.GET, AppContext.RequestSettings));
                            if (data == null) return false;
                            LogHelper.Info("GetVersion -> saving to " + targetFile);
                            targetFile.SafeDeleteFile();
                            File.WriteAllBytes(targetFile, data);
                            result.File = new DownloadedFileData() {Path = targetFile};
                            return true;
                        }
                        catch (Exception e)
                        {
                            result.Result.ErrorMsgHttp = e.LogExceptionError("Error saving file");
                            result.Result.Success = false;
                        }
                    }
                    catch (Exception e)
                    {
                        result.Result = e.ToMultiParamResultHttp();
                        e.LogExceptionError("GetVersion");
                    }

                    // The retry count is the literal 2 here, not _defaultRetries, with the same
                    // cancellation predicate as the other downloads.
                    return false;
                }, DateUtils.Seconds5, 2, idx => !ended);
            });

            return result;
        }

        /// <summary>
        /// Sends one polling request for the given function, widget and version ids. It is not
        /// retried and has a 5 second timeout. Missing URLs or a cancelled token return success
        /// with null data, without sending.
        /// </summary>
        public async Task<(PollingResponseAddin, MultiParamResultHttp)> AddinPolling(List<int> widgetIds, List<int> functionIds, List<int> versionIds, CancellationToken cts)
        {
            var (addinData, result) = (addinData: (PollingResponseAddin) null, result: MultiParamResultHttp.CreateSuccess());
            try
            {
                if (AppContext.Urls == null || cts.IsCancellationRequested)
                    return (addinData, result);

                var request = new RestRequestEx(AppContext.Urls.AddinPolling, Method.POST, AppContext.RequestSettings) {Timeout = DateUtils.MillisecondsIn5Sec};
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                request.AddParameter(Utils.APPLICATION_JSON, serializer.Serialize(new {function_ids = functionIds, widget_ids = widgetIds, version_ids = versionIds}), ParameterType.RequestBody);
                // AppContext.RestClient is cast to RestClientEx for the async call, which takes
                // the token and the logging context from _defaultDisableCallCalls.
                var res = await (AppContext.RestClient as RestClientEx).ExecuteTaskAsyncEx(request, cts, _defaultDisableCallCalls);
                if (res.StatusCode == HttpStatusCode.OK)
                {
                    var json = res.Content;
                    // The body is passed to Decompress by reference before parsing, so the JSON
                    // read below is whatever Decompress leaves in json.
                    res.Decompress(ref json);
                    addinData = JsonUtils.Deserialize<PollingResponseAddin>(json);
                    addinData?.DoDecode();
                }
                else
                {
                    // Any status other than 200 becomes a failed result with that status and the
                    // transport error message, and the data stays null.
                    result = MultiParamResultHttp.Create(false, null, res.StatusCode, res.ErrorMessage);
                }
            }
            catch (Exception e)
            {
                result = e.ToMultiParamResultHttp();
                e.LogExceptionError("AddinPolling");
            }

            return (addinData, result);
        }

        /// <summary>
        /// Keepalive ping for the versions the user still has open.
        /// Returns the raw response body.
        /// </summary>
        public async Task<(string Body, MultiParamResultHttp Result)> AddinHeartbeat(List<int> versionIds, CancellationToken cts)
        {
            // Unlike AddinPolling, a missing URL set or a cancelled token here returns a failed
            // result with status 0 and a fixed message. Exceptions are logged as warnings rather
            // than errors.
            var (body, result) = (body: (string) null, result: MultiParamResultHttp.CreateSuccess());
            try
            {
                if (AppContext.Urls == null || cts.IsCancellationRequested)
                    return (body, MultiParamResultHttp.Create(false, null, 0, "not signed in or cancelled"));

                var request = new RestRequestEx(AppContext.Urls.AddinHeartbeat, Method.POST, AppContext.RequestSettings) {Timeout = DateUtils.MillisecondsIn5Sec};
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                request.AddParameter(Utils.APPLICATION_JSON, serializer.Serialize(new {version_ids = versionIds}), ParameterType.RequestBody);
                var res = await (AppContext.RestClient as RestClientEx).ExecuteTaskAsyncEx(request, cts, _defaultDisableCallCalls);
                if (res.StatusCode == HttpStatusCode.OK)
                {
                    var json = res.Content;
                    res.Decompress(ref json);
                    body = json;
                }
                else
                {
                    result = MultiParamResultHttp.Create(false, null, res.StatusCode, res.ErrorMessage);
                }
            }
            catch (Exception e)
            {
                result = e.ToMultiParamResultHttp();
                e.LogExceptionWarn("AddinHeartbeat");
            }

            return (body, result);
        }

        /// <summary>
        /// Removes every cached filter value entry whose key starts with the filter's own cache
        /// key. Because entry keys put the filter key before the global key, every global selection
        /// cached for that filter is dropped together. The key is rebuilt from IsGlobal and Id by
        /// GenerateCacheKey.
        /// </summary>
        public void DeleteFilterMemoryCache(FilterBase filter)
        {
            var filterCacheKey = FilterBase.GenerateCacheKey(filter.IsGlobal, filter.Id);
            LogHelper.Info("Try to delete cache from filter " + filterCacheKey);
            _widgetFilterCache.RemoveStartsWith(filterCacheKey);
        }

        /// <summary>
        /// Removes the id under all three sources that can hold schemas. Example: id 42 drops (42,
        /// WidgetSchema), (42, DbTable) and (42, FunctionTable). A clone is cached under its own
        /// new id, so clearing the source table's id leaves the clone's entry in place.
        /// </summary>
        public void ClearWidgetSchemaCache(int id)
        {
            _widgetSchemaCache.TryRemove((id, AddinInterfaces.Models.Widgets.SchemaSource.WidgetSchema), out _);
            _widgetSchemaCache.TryRemove((id, AddinInterfaces.Models.Widgets.SchemaSource.DbTable), out _);
            _widgetSchemaCache.TryRemove((id, AddinInterfaces.Models.Widgets.SchemaSource.FunctionTable), out _);
        }

        /// <summary>
        /// A PUT of the password model to the document's password URL. UploadFile and
        /// ExportAsValues call it before uploading, and stop on its failure.
        /// </summary>
        public async Task<(DocumentPassword Data, MultiParamResultHttp Result)> SetDocumentPassword(ICallContext context, DocumentPassword docPass, AnalyticsData analytics)
        {
            return await PostPutGenericWithResult<DocumentPassword, DocumentPassword>(context, docPass, AppContext.Urls.GetDocumentPassword(docPass.DocId), analytics, Method.PUT);
        }

        /// <summary>
        /// Exceptions from the handler are logged with the action and handler type and not
        /// rethrown, so a failed analytics send never reaches the caller.
        /// </summary>
        public void SendTrackAnalytics(AnalyticsData analytics, CancellationToken cts)
        {
            try
            {
                _analyticsHandler.SendTrackAnalytics(analytics, cts);
            }
            catch (Exception e)
            {
                e.LogExceptionError($"{GetType().Name}.SendTrackAnalytics - Error sending analytics for action={analytics?.Action} from handler={_analyticsHandler?.GetType().Name}");
            }
        }

        /// <summary>
        /// Clears only the filter value cache; cached schemas stay.
        /// </summary>
        public void DeleteAllFilterMemoryCache()
        {
            LogHelper.Info("DeleteAllFilterMemoryCache");
            _widgetFilterCache.Clear();
        }

        /// <summary>
        /// Returns the GetByParam1 result as is. When an exception escapes, both the file and the
        /// result come back null, so callers must allow a null MultiParamResultHttp.
        /// </summary>
        public async Task<(LookupFilesModel File, MultiParamResultHttp Result)> GetDocumentV2Task(ICallContext context)
        {
            var res = (File: (LookupFilesModel) null, Result: (MultiParamResultHttp) null);
            try
            {
                var url = AppContext.Urls.GetDocumentsV2WithoutVersions;
                return await GetByParam1<LookupFilesModel>(url, null, context, default, null, DataErrorType.WidgetListFailed);
            }
            catch (Exception e)
            {
                LogHelper.Error("GetDocumentV2Task for Connect Lookups - " + e.Message);
            }

            return res;
        }

        /// <summary>
        /// Gets the scenario cycle values for the given document tags request.
        /// </summary>
        public async Task<CycleValues> GetScenarioCycleTags(ICallContext context, CycleTagRequest request)
        {
            try
            {
                var url = AppContext.Urls.GetFileboxTags;
                // A PUT to the filebox tags URL with no analytics data. Only ScenarioCycleValues
                // is taken from the reply, and it is null when the reply has no data.
                var res = await PostPutGenericWithResult<CycleTagResponse, CycleTagRequest>(context, request, url, null, Method.PUT);
                return res.Data?.ScenarioCycleValues;
            }
            catch (Exception e)
            {
                LogHelper.Error("GetScenarioCycleTags - " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns Data whether or not the request succeeded. Only an exception gives a guaranteed
        /// null.
        /// </summary>
        public async Task<TagConfs> GetDocumentVersionTags(ICallContext context)
        {
            try
            {
                var url = AppContext.Urls.GetDocumentVersionTags;
                var result = await GetByParam1<TagConfs>(url, null, context, default, null, DataErrorType.WidgetListFailed);
                return result.Data;
            }
            catch (Exception e)
            {
                LogHelper.Error("GetDocumentVersionTags - " + e.GetType().Name);
            }

            return null;
        }

        /// <summary>
        /// Like GetDocumentVersionTags, this returns the data without checking the success flag and
        /// logs only the exception type.
        /// </summary>
        public async Task<DocumentMiniList> GetFileboxTree(ICallContext context)
        {
            try
            {
                var url = AppContext.Urls.GetDocumentsMini;
                var result = await GetByParam1<DocumentMiniList>(url, null, context, default, null, DataErrorType.WidgetListFailed);
                return result.Data;
            }
            catch (Exception e)
            {
                LogHelper.Error("GetFileboxTree - " + e.GetType().Name);
            }

            return null;
        }

        /// <summary>
        /// Returns the catalog only when the request succeeded, and null on failure or exception.
        /// </summary>
        public async Task<ExTableCatalog> GetAvailableTables(ICallContext context)
        {
            try
            {
                var result = await GetByParam1<ExTableCatalog>(AppContext.Urls.ExTablesCatalog, null, context, default, null, DataErrorType.WidgetListFailed);
                return result.Result.Success ? result.Data : null;
            }
            catch (Exception e)
            {
                LogHelper.Error("GetAvailableTables - " + e.GetType().Name);
            }

            return null;
        }

        /// <summary>
        /// Same shape as GetAvailableTables: data only on success, null otherwise.
        /// </summary>
        public async Task<TemplateCatalog> GetTemplates(ICallContext context)
        {
            try
            {
                var result = await GetByParam1<TemplateCatalog>(AppContext.Urls.Templates, null, context, default, null, DataErrorType.WidgetListFailed);
                return result.Result.Success ? result.Data : null;
            }
            catch (Exception e)
            {
                LogHelper.Error("GetTemplates - " + e.GetType().Name);
            }

            return null;
        }

        public async Task<ExTableCatalogItem> CreateExTable(ICallContext context, ExTableCreateRequest request)
        {
            if (request == null) return null;
            try
            {
                // A POST of the create request. The extra arguments true, false and 1 are passed
                // unchanged to PostPutGenericWithResult.
                var res = await PostPutGenericWithResult<ExTableCatalogItem, ExTableCreateRequest>(context, request, AppContext.Urls.ExTablesCreate, null, Method.POST, true, false, 1);
                // A reply without a positive id counts as a failure even when the request itself
                // succeeded. The caller gets null rather than a table without a usable id.
                if (!res.Result.Success || res.Data == null || res.Data.Id <= 0)
                {
                    LogHelper.Error($"{nameof(CreateExTable)} failed for template {request.Template} " +
                                    $"(success={res.Result.Success}, id={res.Data?.Id})");
                    return null;
                }

                LogHelper.Info($"{nameof(CreateExTable)} created ExTable id={res.Data.Id} on template {request.Template}");
                return res.Data;
            }
            catch (Exception e)
            {
                LogHelper.Error("CreateExTable - " + e.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// The filters of the hidden dashboard, or null when it could not be resolved.
        /// </summary>
        public async Task<List<AvailableFilter>> GetAvailableFilters(ICallContext context)
            => (await GetHiddenDashboard(context))?.Filters;

        /// <summary>
        /// The dashboard whose filters seed the filter panel. Null on any failure.
        /// </summary>
        public async Task<HiddenDashboard> GetHiddenDashboard(ICallContext context)
        {
            try
            {
                // A failed request is logged as a warning with its HTTP code and returns null.
                // GetAvailableFilters then also returns null.
                var result = await GetByParam1<HiddenDashboard>(AppContext.Urls.HiddenDashboard, null, context, default, null, DataErrorType.WidgetListFailed);
                if (!result.Result.Success)
                {
                    LogHelper.Warn($"{nameof(GetHiddenDashboard)} failed (status={result.Result.HttpCode})");
                    return null;
                }

                // Log the resolved dashboard and the identity it was resolved for.
                var settings = AppContext?.ConfigSettings;
                LogHelper.Info($"{nameof(GetHiddenDashboard)} resolved {result.Data?.ToLogString()} "
                               + $"for userId={settings?.UserId}, orgId={settings?.OrganizationId}, "
                               + $"role={settings?.Role}, isSupportUser={settings?.IsSupportUser}, "
                               + $"originalRole={settings?.OriginalUserRole}");
                return result.Data;
            }
            catch (Exception e)
            {
                LogHelper.Error($"{nameof(GetHiddenDashboard)} - {e.GetType().Name}");
                return null;
            }
        }

        /// <summary>
        /// Create one global filter on a dashboard and return it with its server-assigned id.
        /// Never throws: a failed create yields a result with a null filter and the transport status.
        /// </summary>
        public async Task<GlobalFilterCreateResult> CreateGlobalFilter(ICallContext context, int dashboardId, GlobalFilterCreateRequest request)
        {
            // A null request or a dashboard id of zero or less returns an empty result, with no
            // filter and no status, and no request is sent.
            if (request == null || dashboardId <= 0)
            {
                return new GlobalFilterCreateResult();
            }

            try
            {
                var result = await PostPutGenericWithResult<CreatedGlobalFilter, GlobalFilterCreateRequest>(
                    context, request, AppContext.Urls.CreateGlobalFilter(dashboardId),
                    null, Method.POST, true, false, 1);
                // The status is set only for a failed request. Example: a rejected create with
                // code 409 gives HttpStatus 409 and a null Filter, while a success gives
                // HttpStatus null.
                var status = result.Result != null && !result.Result.Success
                    ? (int?) result.Result.HttpCode
                    : null;
                // A successful request whose body has no positive id is still treated as a
                // failure. The result then has a null filter and, because the request itself
                // succeeded, a null status.
                if (!result.Result.Success || result.Data == null || result.Data.Id <= 0)
                {
                    LogHelper.Error($"{nameof(CreateGlobalFilter)} failed on dashboard {dashboardId} " +
                                    $"(success={result.Result.Success}, status={status?.ToString() ?? "none"}, " +
                                    $"id={result.Data?.Id})");
                    return new GlobalFilterCreateResult {HttpStatus = status};
                }

                LogHelper.Info($"{nameof(CreateGlobalFilter)} created filter id={result.Data.Id} on dashboard {dashboardId}");
                return new GlobalFilterCreateResult {Filter = result.Data, HttpStatus = status};
            }
            catch (Exception e)
            {
                LogHelper.Error($"{nameof(CreateGlobalFilter)} - {e.GetType().Name}");
                return new GlobalFilterCreateResult();
            }
        }

        /// <summary>
        /// Gets the server version model, or null when it could not be retrieved.
        /// </summary>
        public async Task<ServerVersionModel> GetServerVersion(ICallContext context)
        {
            // Stays null if the call throws. Otherwise it takes whatever Data the call returned,
            // whether or not the request succeeded.
            ServerVersionModel res = null;
            string getServerVersionApi = AppContext.Urls.ServerVersion;
            try
            {
                // Failures of this call are classed as UpdateAddinVersionRequired rather than
                // WidgetListFailed, unlike the other lookups.
                var result = await GetByParam1<ServerVersionModel>(getServerVersionApi, null, context, default, null, DataErrorType.UpdateAddinVersionRequired);
                res = result.Data;
            }
            catch (Exception e)
            {
                LogHelper.Error(getServerVersionApi + " Failed! - " + e.Message);
            }

            return res;
        }
    }
}
