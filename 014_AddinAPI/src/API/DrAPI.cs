/*
 * Talks to the add-in's server over REST. It downloads report, drill-down and version files,
 * fetches widget, function and table schemas and filter values, looks documents up, uploads files
 * through document syncers, polls for changes and forwards analytics. Most calls wrap one request
 * in Task.Run plus Retry, build it from AppContext.Urls and a per-attempt settings clone, keep one
 * trace id across attempts, and fill a captured result tuple from AfterResponse callbacks. Schema
 * and filter-value results are held in two in-memory caches that the Delete and Clear methods
 * empty. Failed schema and filter calls are also recorded in _controlObjects.DataErrorsAPI.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using AddinAPI.Analytics;
using AddinAPI.Urls;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Analytics;
using AddinInterfaces.Interfaces.RestSharp;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Defaults;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Filters.CloudFilters;
using AddinInterfaces.Models.Lookups;
using AddinInterfaces.Models.Purchase;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.Models;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Cache;
using Talvezo.DotNet.Utils.Compression;
using Talvezo.DotNet.Utils.Date;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.Utils.RestSharp;
using Talvezo.DotNet.WinUtils;
using ExcelDna.Integration.CustomUI;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using WELRAREX.Syncers;
using LormeVio;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using SyncInterfaces.Models.Dto;
using DataError = AddinInterfaces.Models.Errors.DataError;
using JavaScriptSerializer = System.Web.Script.Serialization.JavaScriptSerializer;

#endregion

namespace AddinAPI.API
{
    /// <summary>
    /// Inherits AppContext, _controlObjects, Rest, the retry counts and the GetByParam1 and
    /// PostPutGenericWithResult helpers from APIBase. One instance holds both caches, so every
    /// caller sharing the instance sees the same cached schemas and filter values.
    /// </summary>
    public class DrAPI : APIBase, IDRApi
    {
        /// <summary>
        /// Builds the table-specific URLs: the new-table schema endpoint in GetWidgetSchema and the
        /// clone endpoint in CloneTableWidget.
        /// </summary>
        private readonly TableUrls _tableUrls;
        public bool IncludeTotals { get; set; } = true;

       

        /// <summary>
        /// Request context passed only by AddinPolling to ExecuteTaskAsyncEx; it sets
        /// OverrideLogCalls to false and nothing else.
        /// </summary>
        public IRestClientContextInfo _defaultDisableCallCalls = new RestClientContextInfo
        {
            OverrideLogCalls = false
        };



        /// <summary>
        /// Built in the constructor from the app context; SendTrackAnalytics forwards to it.
        /// </summary>
        private readonly IAnalyticsHandler _analyticsHandler;
        /// <summary>
        /// Schemas keyed only by widget id, filled by GetWidgetSchema and CloneTableWidget, and
        /// emptied by DeleteAllCache or per id by ClearWidgetSchemaCache. Entries are written from
        /// inside Task.Run on pool threads, which a concurrent dictionary tolerates.
        /// </summary>
        private readonly ConcurrentDictionary<int, WidgetSchema> _widgetSchemaCache = new();
        /// <summary>
        /// Filter values keyed by filter.CacheKey followed by globalFilters.CacheKey, so one filter
        /// has one entry per global-filter combination. DeleteFilterMemoryCache drops entries by
        /// key prefix, and DeleteAllFilterMemoryCache or DeleteAllCache drop them all.
        /// </summary>
        private readonly ConcurrentDictionary<string, FilterValues> _widgetFilterCache = new();

        /// <summary>
        /// Stores the table URL builder and creates the analytics handler and a default
        /// SyncConfigurationProvider. ConfigurationProvider can be replaced afterwards through its
        /// setter, and ExportAsValues reads its local config at call time.
        /// </summary>
        public DrAPI(IAppContext appContext, ControlObjects controlObjects, TableUrls tableUrls) : base(appContext,
            controlObjects)
        {
            _tableUrls = tableUrls;
            
            _analyticsHandler = new AnalyticsFacade(appContext);
            ConfigurationProvider= new SyncConfigurationProvider();
        }
        
        /// <summary>
        /// Read by ExportAsValues for the local config handed to DrDocumentSyncerWithRetry; a
        /// replacement assigned here applies to later exports.
        /// </summary>
        public ISyncConfigurationProvider ConfigurationProvider { get; set; }
        
        /// <summary>
        /// The three public download methods differ only in the URL they pass to the private
        /// GetReportExcel overload; the downloaded file is written to targetFile.
        /// </summary>
        public async Task<(DownloadedFileData result, MultiParamResultHttp res)> GetDrillDownCsv(string targetFile, int fileId,
            CancellationToken cts)
        {
            var getReportApi = AppContext.Urls.GetDrillDownCsv(fileId);
            return await this.GetReportExcel(targetFile, fileId, cts, getReportApi);
        }
        
        public async Task<(DownloadedFileData result, MultiParamResultHttp res)> GetReportExcel(string targetFile, int fileId,
            CancellationToken cts)
        {
            var getReportApi = AppContext.Urls.GetReportExcel(fileId);
            return await this.GetReportExcel(targetFile, fileId, cts, getReportApi);
        }

        /// <summary>
        /// Uses the same GetReportExcel URL builder as the report download, so for a given fileId
        /// both methods fetch from the same endpoint.
        /// </summary>
        public async Task<(DownloadedFileData result, MultiParamResultHttp res)> GetBudgetExcel(string targetFile, int fileId, CancellationToken cts)
        {
            var getReportApi = AppContext.Urls.GetReportExcel(fileId);
            return await this.GetReportExcel(targetFile, fileId, cts, getReportApi);
        }

        /// <summary>
        /// Downloads the bytes at getReportApi and writes them to targetFile, retrying through
        /// Retry.DoWithRetry with DateUtils.Seconds5 and _defaultRetries. A true return from the
        /// attempt lambda means the file was saved; false marks the attempt as failed. Cancellation
        /// sets ended, and the predicate passed to Retry returns !ended, which is how a cancelled
        /// token reaches the loop.
        /// </summary>
        private async Task<(DownloadedFileData result, MultiParamResultHttp res)> GetReportExcel(string targetFile, int fileId,
            CancellationToken cts, string getReportApi)
        {
            // Starts as success with no file. Item1 is set only after a successful write, and
            // Item2 is changed only by the catch blocks.
            var result = (default(DownloadedFileData), MultiParamResultHttp.CreateSuccess());
            // Captured by the attempt lambda and read by the stop predicate; it is set only when
            // cancellation is seen.
            var ended = false;

            await Task.Run(() =>
            {
                Retry.DoWithRetry
                (
                    () =>
                    {
                        // There are two catch levels. The inner one keeps the existing Item2
                        // object and flips it to failed with the logged message. The outer one
                        // replaces Item2 with a result built from the exception.
                        try
                        {
                            if (cts.IsCancellationRequested)
                            {
                                ended = true;
                                return false;
                            }

                            try
                            {
                                var content = AppContext.RestClient.DownloadData(
                                    new RestRequestEx(getReportApi, Method.GET, AppContext.RequestSettings));

                                // A null download counts as a failed attempt and records no error
                                // message.
                                if (content == null)
                                {
                                    return false;
                                }

                                LogHelper.Info($"GetReportExcel -> saving to {targetFile}");

                                // Any existing file must be removed first. If it cannot be
                                // deleted, the attempt fails and is logged, and nothing is
                                // written.
                                if (!targetFile.SafeDeleteFile())
                                {
                                    LogHelper.Error($"{GetType().Name}.GetReportExcel - file path: {targetFile} already exists and could not be deleted");

                                    return false;
                                }

                                File.WriteAllBytes(targetFile, content);

                                result.Item1 = new DownloadedFileData { Path = targetFile };

                                return true;
                            }
                            catch (Exception ex)
                            {
                                result.Item2.ErrorMsgHttp = ExceptionUtils.LogExceptionError(ex, "GetReportExcel - Error saving file");
                                result.Item2.Success = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            result.Item2 = ex.ToMultiParamResultHttp();
                            ExceptionUtils.LogExceptionError(ex, "GetReportExcel");
                        }

                        return false;
                    },
                    DateUtils.Seconds5, _defaultRetries, _ => !ended);
            });
            
            return result;
        }

        /// <summary>
        /// Returns the schema for widgetId, either from _widgetSchemaCache or from the server. The
        /// cache key is only the id, so a hit returns the stored schema whatever isFunction or
        /// isNewTable say. On a miss the request is retried like the downloads, and a final failure
        /// is added to DataErrorsAPI with the GenericAPIError resolver.
        /// </summary>
        public async Task<(WidgetSchema res1, MultiParamResultHttp res2)> GetWidgetSchema(ICallContext context, int widgetId,
            string widgetKey, bool isFunction, bool isNewTable)
        {
            // Starts as WidgetError and is switched inside the attempt to Table or Function, so
            // the error recorded after the loop carries the kind of URL that was last chosen.
            var dataErrorType = DataErrorType.WidgetError;

            var result = (default(WidgetSchema), MultiParamResultHttp.CreateSuccess());
            if (_widgetSchemaCache.ContainsKey(widgetId))
            {
                LogHelper.Info($"Cache -> GetWidgetSchema {widgetId} cache hit");
                return (_widgetSchemaCache[widgetId], MultiParamResultHttp.CreateSuccess());
            }

            var ended = false;

            await Task.Run(() =>
            {
                // Created once per call, outside the retry lambda. The first attempt stores its
                // request TraceId here, and each later attempt copies it into
                // RestRequestTraceFormat, so every attempt of one call carries the same trace id.
                var traceIdHolder = new TraceIdHolder();

                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        // A missing RestClient ends the retries the same way cancellation does.
                        if (context.Cts.IsCancellationRequested || AppContext.RestClient == null)
                        {
                            ended = true;
                            return false;
                        }

                        var getWidgetSchemaApi = AppContext.Urls.GetWidgetSchema(widgetId);
                        var addFilters = true;

                        // isNewTable is checked first, so with both flags true the table schema
                        // URL is used and filters stay enabled.
                        if (isNewTable)
                        {
                            getWidgetSchemaApi = _tableUrls.ExcelTableSchema(widgetId);
                            dataErrorType = DataErrorType.Table;
                        }
                        else if (isFunction)
                        {
                            getWidgetSchemaApi = AppContext.Urls.FunctionSchema(widgetId);
                            // Function schemas are initialised with addFilters false in FromJson.
                            addFilters = false;
                            dataErrorType = DataErrorType.Function;
                        }

                        // The trace format goes onto the clone rather than onto
                        // AppContext.RequestSettings, which the other requests also read.
                        var restRequestSettings = AppContext.RequestSettings.Clone();

                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            restRequestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        var request1 = new RestRequestEx(getWidgetSchemaApi, Method.GET, restRequestSettings);
                        traceIdHolder.TraceId = request1.TraceId;

                        var response1 = AppContext.RestClient.Execute(request1);

                        // The first callback runs on a successful response and the second receives
                        // the failure result. The bool that AfterResponse returns becomes the
                        // attempt's result.
                        return response1.AfterResponse(content =>
                            {
                                result.Item2 = MultiParamResultHttp.CreateSuccess();
                                result.Item1 = FromJson(widgetKey, content, addFilters);

                                // Only the first schema stored for an id is kept; a later fetch
                                // for the same id does not replace it until the entry is cleared.
                                if (!_widgetSchemaCache.ContainsKey(widgetId))
                                {
                                    _widgetSchemaCache[widgetId] = result.Item1;
                                }
                            }, res => { result.Item2 = res; }, null
                        );
                    }
                    catch (Exception ex)
                    {
                        result.Item2 = ex.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(ex, "GetWidgetSchema");
                    }

                    return false;
                }, DateUtils.Seconds5, _defaultRetries, _ => !ended);
            });

            // The recorded error text is the id and key joined by a space: widget 42 with key
            // Sales gives "42 Sales".
            if (!result.Item2.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(dataErrorType, 
                    context.FilePath, $"{widgetId} {widgetKey}", result.Item2)
                {
                    Resolver = _controlObjects.DataErrorsTester.GetByName("GenericAPIError")
                });
            }

            return result;
        }

        /// <summary>
        /// POSTs to the clone endpoint for widgetId with suffix and parses the returned schema with
        /// filters enabled. Unlike the other calls, it uses the async retry helper with
        /// DateUtils.Seconds1, the call's cancellation token and _defaultRetries. The new schema is
        /// cached under its own Id, not under widgetId.
        /// </summary>
        public async Task<(WidgetSchema res1, MultiParamResultHttp res2)> CloneTableWidget(ICallContext context, int widgetId,
            string widgetKey, string suffix)
        {
            LogHelper.Info($"CloneTableWidget {widgetId}");

            var result = (default(WidgetSchema), MultiParamResultHttp.CreateSuccess());
            var dataErrorType = DataErrorType.WidgetError;

            await Task.Run(async () =>
            {
                var traceIdHolder = new TraceIdHolder();

                await Retry.DoWithRetryAsync(async () =>
                {
                    try
                    {
                        var cloneTableApi = _tableUrls.CloneExcelTable(widgetId, suffix);
                        // dataErrorType becomes Table only after CloneExcelTable returns, so an
                        // exception while building the URL leaves it as WidgetError.
                        dataErrorType = DataErrorType.Table;

                        var addFilters = true;

                        var restRequestSettings = AppContext.RequestSettings.Clone();

                        // Same trace-id carry-over across attempts as in GetWidgetSchema.
                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            restRequestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        var request1 = new RestRequestEx(cloneTableApi, Method.POST, restRequestSettings);
                        traceIdHolder.TraceId = request1.TraceId;

                        // This context turns RetryOnBadGateWay off for the POST. The only other
                        // context passed in this class is _defaultDisableCallCalls, in
                        // AddinPolling.
                        var ctx = new RestClientContextInfo
                        {
                            RetryOnBadGateWay = false
                        };
                        // The call's token is passed into the request itself, whereas the
                        // synchronous loops elsewhere only check their token at the start of each
                        // attempt.
                        var response1 = await Rest.ExecuteTaskAsyncEx(request1, context.Cts.Token, ctx);

                        return response1.AfterResponse(content =>
                            {
                                result.Item2 = MultiParamResultHttp.CreateSuccess();
                                result.Item1 = FromJson(widgetKey, content, addFilters);

                                // A null parse result is not cached, and an Id already in the
                                // cache keeps its existing entry.
                                if (result.Item1 != null && !_widgetSchemaCache.ContainsKey(result.Item1.Id))
                                {
                                    _widgetSchemaCache[result.Item1.Id] = result.Item1;
                                }
                            }, res => { result.Item2 = res; }, null
                        );
                    }
                    catch (Exception ex)
                    {
                        result.Item2 = ex.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(ex, "GetWidgetSchema");
                    }

                    // There is no ended flag here: the token passed to DoWithRetryAsync carries
                    // cancellation, and the last callback copies the attempt count into
                    // NumOfTries.
                    return false;
                }, DateUtils.Seconds1, context.Cts.Token, _defaultRetries, null, null,
                    tries => { result.Item2.NumOfTries = tries; });
            });

            if (!result.Item2.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(dataErrorType, context.FilePath, $"{widgetId} {widgetKey}", result.Item2)
                {
                    Resolver = _controlObjects.DataErrorsTester.GetByName("GenericAPIError")
                });
            }

            return result;
        }

        /// <summary>
        /// Deserializes a schema and prepares it. A null deserialization returns null before any
        /// other step. TemplatesResolver is assigned first, so it is already set when DoDecode and
        /// InitSchema run.
        /// </summary>
        private WidgetSchema FromJson(string widgetKey, string json, bool addFilters)
        {
            var wid = json.Deserialize<WidgetSchema>();

            if (wid == null)
            {
                return null;
            }

            wid.TemplatesResolver = _controlObjects.TemplatesAPI;
            wid.DoDecode();
            wid.InitSchema(widgetKey, addFilters);

            return wid;
        }

        /// <summary>
        /// Returns the values a filter can take. New-formula widgets ask the function endpoint for
        /// the filter's field by name; everything else asks the widget filter-field endpoint with
        /// the global filters in the body. A final failure is recorded as a Filter data error under
        /// widget.SafeIdName(), with no Resolver, unlike schema errors.
        /// </summary>
        public async Task<(FilterValues res, MultiParamResultHttp res2)> GetWidgetFilterValues(ICallContext context, Widget widget, FilterBase filter,
            FilterValuesList globalFilters, bool useCache)
        {
            var result = (default(FilterValues), new MultiParamResultHttp());

            // For example, filter key "F1" and global-filter key "G2" give "F1G2", so the same
            // filter under different global filters gets a separate entry.
            var k = filter.CacheKey + globalFilters.CacheKey;

            // With useCache false the lookup is skipped. A fresh result below is stored only when
            // the key is absent, so an existing entry is kept as it was.
            if (_widgetFilterCache.ContainsKey(k) & useCache)
            {
                return (_widgetFilterCache[k], MultiParamResultHttp.CreateSuccess());
            }

            var ended = false;

            {
                // Each branch starts from a success result with no values; callbacks and catch
                // blocks overwrite Item2 on failure.
                result = new ValueTuple<FilterValues, MultiParamResultHttp>(null, MultiParamResultHttp.CreateSuccess());

                if (widget != null && widget.Config.IsNewFormula())
                {
                    // The same CacheKey object is read for the URL on every attempt and handed to
                    // AfterResponse as its last argument. Whatever cache_key it holds after one
                    // response is therefore what the next attempt sends.
                    var serverCacheKey = new CacheKey();
                    var traceIdHolder = new TraceIdHolder();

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

                                var getFunctionFilterValuesApi = AppContext.Urls.GetFunctionFilterFieldsValuesV2(widget.SafeSchemaId(),
                                    serverCacheKey.cache_key);

                                var restRequestSettings = AppContext.RequestSettings.Clone();

                                if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                                {
                                    restRequestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                                }

                                var request1 = new RestRequestEx(getFunctionFilterValuesApi, Method.PUT, restRequestSettings);

                                // The body names only this filter, as {"fields":[name]}, and the
                                // response is read by taking its first entry.
                                request1.AddParameter(GeneralUtils.APPLICATION_JSON, new JavaScriptSerializer().Serialize(
                                    new
                                    {
                                        fields = new List<string> {filter.Name}
                                    })
                                    , ParameterType.RequestBody);
                                request1.TraceId = traceIdHolder.TraceId;

                                var response = AppContext.RestClient.Execute(request1);

                                return response.AfterResponse(content =>
                                    {
                                        result.Item2 = MultiParamResultHttp.CreateSuccess();
                                        try
                                        {
                                            // container[0] is the entry for the requested field,
                                            // and its Values list is passed as both value
                                            // arguments of FilterValues. A null or empty list
                                            // makes the indexing throw, and the inner catch turns
                                            // that into a failed Item2.
                                            var container =
                                                content.Deserialize<List<FunctionFilterValuesResponse>>();

                                            result.Item1 = new FilterValues(widget, filter, container[0].Values, null, container[0].Values);

                                            if (!_widgetFilterCache.ContainsKey(k))
                                            {
                                                _widgetFilterCache[k] = result.Item1;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            result.Item2 = ex.ToMultiParamResultHttp();
                                            ExceptionUtils.LogExceptionError(ex, "AfterResponse->GetWidgetFilterValues");
                                        }
                                    },
                                    res => { result.Item2 = res; }, null, null, serverCacheKey);
                            }
                            catch (Exception ex)
                            {
                                result.Item2 = ex.ToMultiParamResultHttp();
                                ExceptionUtils.LogExceptionError(ex, "GetWidgetFilterValues");
                            }

                            // No wait before the first attempt (DateUtils.Zero),
                            // _maxRetriesForSecond as the retry count, and a delay function that
                            // gives one second for every attempt.
                            return false;
                        }, DateUtils.Zero, _maxRetriesForSecond, _ => !ended, _ => TimeSpan.FromSeconds(1));
                    });
                }
                else
                {
                    // A null widget, or one whose config is not a new formula, lands here. The
                    // values come from the filter id plus the server form of the global filters,
                    // and widget is only passed along into FilterValues.
                    await Task.Run(() =>
                    {
                        var traceIdHolder = new TraceIdHolder();

                        Retry.DoWithRetry(() =>
                        {
                            try
                            {
                                if (context.Cts.IsCancellationRequested)
                                {
                                    ended = true;

                                    return false;
                                }

                                var restRequestSettings = AppContext.RequestSettings.Clone();

                                if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                                {
                                    restRequestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                                }

                                var request1 = new RestRequestEx(AppContext.Urls.GetWidgetFilterField(filter.Id), Method.PUT, restRequestSettings);

                                request1.AddParameter(GeneralUtils.APPLICATION_JSON, new JavaScriptSerializer().Serialize(
                                        new
                                        {
                                            global_filters = globalFilters.ToServerGlobalFilterObject2()
                                        })
                                    , ParameterType.RequestBody);

                                traceIdHolder.TraceId = request1.TraceId;

                                var response = AppContext.RestClient.Execute(request1);

                                return response.AfterResponse(content =>
                                    {
                                        result.Item2 = MultiParamResultHttp.CreateSuccess();
                                        // The response is a plain list of strings, passed as both
                                        // value arguments of FilterValues.
                                        var container = content.Deserialize<List<string>>();

                                        result.Item1 = new FilterValues(widget, filter, container, null, container);

                                        if (!_widgetFilterCache.ContainsKey(k))
                                        {
                                            _widgetFilterCache[k] = result.Item1;
                                        }
                                    },
                                    res => { result.Item2 = res; });
                            }
                            catch (Exception ex)
                            {
                                result.Item2 = ex.ToMultiParamResultHttp();
                                ExceptionUtils.LogExceptionError(ex, "GetWidgetFilterValues");
                            }

                            // Delays grow with the attempt number: attempt 1 waits 1 second and
                            // attempt 3 waits 3 seconds, with _widgetLongTimeRetries as the retry
                            // count.
                            return false;
                        }, DateUtils.Zero, _widgetLongTimeRetries, _ => !ended,
                            attempt => TimeSpan.FromSeconds(attempt));
                    });
                }
            }

            if (!result.Item2.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.Filter, context.FilePath, widget.SafeIdName(), result.Item2));
            }

            return result;
        }

        /// <summary>
        /// Fetches drill-down rows for widget id and turns them into a DataTable. The PUT body
        /// carries the server form of the global filters, empty columns and values lists, and rows
        /// built from filter and drilldownFilter. AnalyticsHelper.BuildUrl folds the analytics data
        /// into the URL. The response is read twice: once as a DrillDownModel and once as raw JSON
        /// for its data array.
        /// </summary>
        public async Task<(DrillDownModel res1, MultiParamResultHttp res2)> GetWidgetDrillDownData(ICallContext context, int id,
            int templateId, Val valuesColumn,
            List<FilterValues> filter, FilterValuesList globalFilters, DrillDownDimensions drilldownFilter,
            AnalyticsData analytics)
        {
            var result = (default(DrillDownModel), MultiParamResultHttp.CreateSuccess());
            var ended = false;

            await Task.Run(() =>
            {
                var traceIdHolder = new TraceIdHolder();

                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        var restRequestSettings = AppContext.RequestSettings.Clone();

                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            restRequestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        var request =
                            new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, AppContext.Urls.GetWidgetDrillDownData(id)), Method.PUT,
                                restRequestSettings);
                        request.AddParameter(GeneralUtils.APPLICATION_JSON, new JavaScriptSerializer().Serialize(
                                new
                                {
                                    global_filters = globalFilters.ToServerGlobalFilterObject(),
                                    columns = new List<string>(),
                                    values = new List<string>(),
                                    rows = filter.ToServerFilterObject(drilldownFilter)
                                })
                            , ParameterType.RequestBody);

                        traceIdHolder.TraceId = request.TraceId;

                        var response = AppContext.RestClient.Execute(request);

                        return response.AfterResponse(content =>
                            {
                                result.Item2 = MultiParamResultHttp.CreateSuccess();
                                result.Item1 = content.Deserialize<DrillDownModel>();
                                result.Item1.ValuesColumn = valuesColumn;
                                result.Item1.TemplateId = templateId;
                                if (result.Item1 != null)
                                {
                                    // Field names are decoded in place before the fields are used
                                    // to build the table.
                                    if (!result.Item1.Fields.IsNullOrEmpty())
                                    {
                                        result.Item1.Fields.ForEach(a => a.DoDecode());
                                    }

                                    if (!result.Item1.EmptyFields.IsNullOrEmpty())
                                    {
                                        result.Item1.EmptyFields.ForEach(a => a.DoDecode());
                                    }
                                }

                                var deserializedData = JsonConvert.DeserializeObject(content);

                                JArray resA = null;
                                // The whole body is parsed again untyped and its "data" property
                                // is read through dynamic, then parsed as a JSON array. A blank
                                // value leaves resA null.
                                string strValue = ((dynamic) deserializedData)["data"].ToString();

                                if (!strValue.IsNullOrWhiteSpace())
                                {
                                    resA = JArray.Parse(strValue);
                                }

                                // Null or zero-length data marks the model IsEmpty and returns
                                // before any DataTable is built, so DT stays unset for empty
                                // results.
                                if (resA == null || (result.Item1 != null && resA.Count == 0))
                                {
                                    (result.Item1).IsEmpty = true;
                                    return;
                                }

                                if (result.Item1 != null)
                                {
                                    // Rows become a DataTable using the decoded Fields and the
                                    // value column's name, type and aggregator.
                                    result.Item1.DT = DataProcessingExtensions.ToDataTableForDrillDown(context, resA, result.Item1.Fields,
                                        valuesColumn.Name, valuesColumn.Type, valuesColumn.Aggregator);
                                }
                            },
                            res => { result.Item2 = res; });
                    }
                    catch (Exception ex)
                    {
                        result.Item2 = ex.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(ex, "GetWidgetDrillDownData");
                        // Unlike the other retry loops, an exception here also sets ended. After
                        // any thrown error the predicate passed to Retry returns false, the same
                        // signal that cancellation gives.
                        ended = true;
                    }

                    return false;
                }, DateUtils.Zero, _widgetLongTimeRetries, _ => !ended,
                    attempt => TimeSpan.FromSeconds(attempt));
            });

            return result;
        }

        /// <summary>
        /// Looks a document up by title within a location by POSTing document_title and
        /// location_uuid. When the response lists any documents, it decodes the list, initialises
        /// tags on the first entry and returns it. An empty list leaves Item1 null with a success
        /// Item2, and both failure callbacks of AfterResponse store their result in Item2.
        /// </summary>
        public async Task<(CreateDocumentResponse res1, MultiParamResultHttp res2)> CheckDocumentByUuid(ICallContext context, string fileNameOnly,
            string locationGuid)
        {
            var result = (default(CreateDocumentResponse), MultiParamResultHttp.CreateSuccess());
            var ended = false;
            // The trace holder is created outside Task.Run here, but it is still one per call and
            // shared by all attempts.
            var traceIdHolder = new TraceIdHolder();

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

                        var restRequestSettings = AppContext.RequestSettings.Clone();

                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            restRequestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        var request = new RestRequestEx(AppContext.Urls.CheckDocumentByLocationUuid, Method.POST,
                            restRequestSettings);

                        request.AddParameter(GeneralUtils.APPLICATION_JSON, new JavaScriptSerializer().Serialize(
                                new
                                {
                                    document_title = fileNameOnly,
                                    location_uuid = locationGuid
                                })
                            , ParameterType.RequestBody);

                        traceIdHolder.TraceId = request.TraceId;

                        var response = AppContext.RestClient.Execute(request);

                        return response.AfterResponse(content =>
                            {
                                result.Item2 = MultiParamResultHttp.CreateSuccess();
                                var res = content.Deserialize<CreateDocumentResponseListResponse>();

                                if (res != null && res.documents.Any())
                                {
                                    res.DoDecode();
                                    res.documents[0].InitTags();
                                    result.Item1 = res.documents[0];
                                }
                            },
                            res =>
                            {
                                result.Item2 = res;
                            },
                            res =>
                            {
                                result.Item2 = res;
                            });
                    }
                    catch (Exception ex)
                    {
                        result.Item2 = ex.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(ex, $"CheckDocument {fileNameOnly}, locationGuid={locationGuid}");
                    }

                    return false;
                }, DateUtils.Seconds5, _defaultRetries, _ => !ended);
            });

            return result;
        }

        /// <summary>
        /// Chooses between a location-based and an id-based lookup. With a sync config that has a
        /// FolderID, the location lookup is tried first. It is accepted only when it returns HTTP
        /// OK with both document and document_version set, and then the document is flagged
        /// location_based. Any other outcome, including an OK with a missing part, falls through to
        /// CheckDocument.
        /// </summary>
        public async Task<(CreateDocumentResponse res1, MultiParamResultHttp res2)> GetDocumentData(ICallContext context, string fileNameOnly,
            string fileGuid, string versionGuid, SyncFileConfig syncFileConfig, AnalyticsData analytics)
        {
            if (syncFileConfig != null && !syncFileConfig.FolderID.IsNullOrWhiteSpace())
            {
                var (response, res) = await CheckDocumentByUuid(context, fileNameOnly, syncFileConfig.FolderID);
                if (res.HttpCode == HttpStatusCode.OK)
                {
                    if (response?.document != null && response.document_version != null)
                    {
                        response.document.location_based = true;
                        return (response, res);
                    }
                }
            }

            return await CheckDocument(context, fileNameOnly, fileGuid, versionGuid, analytics);
        }

        /// <summary>
        /// Looks a document up by file name in the URL plus document_uuid and document_version_uuid
        /// in the body, with analytics folded into the URL. The first listed document is decoded,
        /// gets its tags initialised, and has location_based set to false when it carries a
        /// document.
        /// </summary>
        public async Task<(CreateDocumentResponse res1, MultiParamResultHttp res2)> CheckDocument(ICallContext context, string fileNameOnly,
            string fileGuid, string versionGuid, AnalyticsData analytics)
        {
            var result = (default(CreateDocumentResponse), MultiParamResultHttp.CreateSuccess());
            var ended = false;
            var traceIdHolder = new TraceIdHolder();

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

                            var restRequestSettings = AppContext.RequestSettings.Clone();
                            
                            if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                            {
                                restRequestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                            }

                            var request = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, AppContext.Urls.CheckDocument(fileNameOnly)), Method.POST, restRequestSettings);
                            request.AddParameter(GeneralUtils.APPLICATION_JSON, new JavaScriptSerializer()
                                    .Serialize(new
                                    {
                                        document_uuid = fileGuid,
                                        document_version_uuid = versionGuid
                                    })
                                , ParameterType.RequestBody);

                            traceIdHolder.TraceId = request.TraceId;

                            var response = AppContext.RestClient.Execute(request);

                            return response.AfterResponse(content =>
                                {
                                    result.Item2 = MultiParamResultHttp.CreateSuccess();
                                    var res = content.Deserialize<CreateDocumentResponseListResponse>();

                                    if (res != null && res.documents.Any())
                                    {
                                        res.DoDecode();
                                        if (res.documents[0].document != null)
                                        {
                                            res.documents[0].document.location_based = false;
                                        }

                                        res.documents[0].InitTags();
                                        result.Item1 = res.documents[0];
                                    }
                                },
                                res => { result.Item2 = res; },
                                res => { result.Item2 = res; });
                        }
                        catch (Exception ex)
                        {
                            result.Item2 = ex.ToMultiParamResultHttp();
                            ExceptionUtils.LogExceptionError(ex,
                                $"CheckDocument {fileNameOnly}, fileGuid={fileGuid} versionGuid={versionGuid}");
                        }

                        return false;
                    }, DateUtils.Seconds5, _defaultRetries, _ => !ended);
            });

            return result;
        }

        /// <summary>
        /// Creates a new document from localPath through a DRDocumentSyncer rather than a direct
        /// request. InitSync must succeed before Sync runs; a failed init skips Sync and reports
        /// failure. On success, RawResult, filled through CreateDocumentResponseParseResult, is
        /// cast to CreateDocumentResponse. Item2 is built from the syncer's last HTTP code and
        /// error whatever the outcome.
        /// </summary>
        public async Task<(CreateDocumentResponse res1, MultiParamResultHttp res2)> CreateFileBox(string localPath, string documentVersionGuid,
            string documentName, List<TagConf> tagsConfig, TagsValues tags, bool showInDashboard,
            int? parent, string password, string scenario, string useType, AnalyticsData analytics,
            CancellationToken cts)
        {
            var result = (default(CreateDocumentResponse), MultiParamResultHttp.CreateSuccess());

            await Task.Run(() =>
            {
                var syncItemRequest = new SyncItemRequest { FilePath = localPath };

                syncItemRequest.Init();

                var documentSyncer = new DRDocumentSyncer
                {
                    AppContext = AppContext,
                    FileSyncRequest = syncItemRequest,
                    ExcelPhysicalSupply = new ExcelInfo { AppContext = AppContext },

                    Tags = tags,
                    Parent = parent,
                    TagConfigs = tagsConfig,
                    DocumentVersionGuid = documentVersionGuid,
                    DocumentName = documentName,
                    ShowInDashboard = showInDashboard,
                    Url = AppContext.Urls.CreateFileBox(Path.GetFileName(localPath), localPath,
                        Path.GetFileNameWithoutExtension(localPath), documentName),
                    Method = Method.POST,
                    Analytics = analytics,
                    Password = password,
                    Scenario = scenario,
                    UseType = useType,
                    Cts = cts
                };
                // The parser is assigned after construction because an object initializer cannot
                // refer to the instance it is creating.
                documentSyncer.ResultParser = documentSyncer.CreateDocumentResponseParseResult;
                var success = documentSyncer.InitSync();

                if (success)
                {
                    success = documentSyncer.Sync();

                    if (success)
                    {
                        result.Item1 = (CreateDocumentResponse)documentSyncer.RawResult;
                    }
                }

                result.Item2 = MultiParamResultHttp.Create(success, null,
                    documentSyncer.LastHttpStatusCode,
                    documentSyncer.LastError);
            });

            return result;
        }


        /// <summary>
        /// Uploads localPath to the export-as-values endpoint for the context's document and writes
        /// the returned bytes to outPath. When the document exists (id above zero) and a password
        /// is given, the password is set first; a failure there returns that result without
        /// uploading. The syncer takes its local config from ConfigurationProvider.
        /// </summary>
        public async Task<(DownloadedFileData res1, MultiParamResultHttp res2)> ExportAsValues(ICallContext context, string localPath, string outPath,
            string password, AnalyticsData analytics, CancellationToken cts)
        {
            var documentId = context.File.DocumentId;

            LogHelper.Info($"ExportAsValues to document {documentId} - size={((double)FilesUtils.GetFileSize(localPath)).GetFormattedSize()}");

            var result = (default(DownloadedFileData), MultiParamResultHttp.CreateSuccess());

            if (documentId > 0 && !password.IsNullOrWhiteSpace())
            {
                //set pass accordingly
                var (_, res2) = await SetDocumentPassword(context, new DocumentPassword
                {
                    DocId = documentId,
                    Password = password
                }, analytics);

                if (!res2.Success)
                {
                    LogHelper.Error($"Failed to set filebox pass. docId={documentId}");
                    result.Item2 = res2;
                    return result;
                }
            }

            await Task.Run(() =>
            {
                var syncItemRequest = new SyncItemRequest { FilePath = localPath };
                syncItemRequest.Init();

                var clientLocalConfig = ConfigurationProvider.GetLocalConfig();
                var documentSyncer = new DrDocumentSyncerWithRetry(clientLocalConfig)
                {
                    AppContext = AppContext,
                    FileSyncRequest = syncItemRequest,
                    ExcelPhysicalSupply = new ExcelInfo { AppContext = AppContext },

                    DocumentVersionGuid = context.File.DocumentVersionGuid,
                    DocumentId = documentId,
                    Password = password,
                    Url = AppContext.Urls.ExportAsValuesV2(documentId.ToString()),
                    Method = Method.POST,
                    CurrentVersionId = context.File.DocumentVersionId,
                    Analytics = analytics,
                    GetContentAsString = true
                };
                // Byte results go through BytesResultParser, so the RawResult read below is cast
                // to a byte array.
                documentSyncer.BytesResultParser = documentSyncer.ExportAsValuesParseResult;
                
                documentSyncer.InitSync();
                var success = documentSyncer.Sync();
                
                if (success)
                {
                    var content = (byte[])documentSyncer.RawResult;
                    File.WriteAllBytes(outPath, content);
                    result.Item1 = new DownloadedFileData { Path = outPath };
                }

                result.Item2 = MultiParamResultHttp.Create(success, null,
                    documentSyncer.LastHttpStatusCode,
                    documentSyncer.LastError);
                
                // FinalizeSync runs after the result is built, whether Sync succeeded or not.
                documentSyncer.FinalizeSync();
            });

            return result;
        }

        /// <summary>
        /// Adds a new version to an existing document. The optional password step works as in
        /// ExportAsValues. A DRDocumentSyncer then POSTs localPath to the sub-version URL with the
        /// tags, dashboard flag, scenario and current version id, and a successful sync yields the
        /// CreateDocumentResponse from RawResult. Item2 comes from the syncer's last HTTP code and
        /// error, and FinalizeSync runs once the result is built.
        /// </summary>
        public async Task<(CreateDocumentResponse res1, MultiParamResultHttp res2)> UploadFile(ICallContext context,
            string localPath, int documentId, string documentVersionGuid, TagsValues tags,
            bool showInDashboard, int? currentVersionId, string password, string scenario, AnalyticsData analytics,
            CancellationToken cts)
        {
            LogHelper.Info($"UploadFile to document {documentId} - size={((double)FilesUtils.GetFileSize(localPath)).GetFormattedSize()}");

            var result = (default(CreateDocumentResponse), MultiParamResultHttp.CreateSuccess());

            if (documentId > 0 && !password.IsNullOrWhiteSpace())
            {
                //set pass accordingly
                var (_, res2) = await SetDocumentPassword(context, new DocumentPassword
                {
                    DocId = documentId,
                    Password = password
                }, analytics);

                if (!res2.Success)
                {
                    LogHelper.Error($"Failed to set filebox pass. docId={documentId}");
                    result.Item2 = res2;
                    return result;
                }
            }

            await Task.Run(() =>
            {
                var syncItemRequest = new SyncItemRequest { FilePath = localPath };
                syncItemRequest.Init();
                
                var documentSyncer = new DRDocumentSyncer
                {
                    AppContext = AppContext,
                    FileSyncRequest = syncItemRequest,
                    ExcelPhysicalSupply = new ExcelInfo { AppContext = AppContext },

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
                documentSyncer.ResultParser = documentSyncer.CreateDocumentResponseParseResult;

                documentSyncer.InitSync();
                var success = documentSyncer.Sync();

                if (success)
                {
                    result.Item1 = (CreateDocumentResponse)documentSyncer.RawResult;
                }

                result.Item2 = MultiParamResultHttp.Create(success, null,
                    documentSyncer.LastHttpStatusCode,
                    documentSyncer.LastError);
                
                documentSyncer.FinalizeSync();
            });

            return result;
        }

        
        
        /// <summary>
        /// Empties both caches; ClearWidgetSchemaCache and the two filter-cache methods below clear
        /// narrower parts.
        /// </summary>
        public void DeleteAllCache()
        {
            _widgetSchemaCache.Clear();
            _widgetFilterCache.Clear();
        }

        /// <summary>
        /// Asks for the latest version of documentId, optionally narrowed by timeTagValue and cycle
        /// in the URL, through the shared GET helper.
        /// </summary>
        public async Task<(DocumentLite res1, MultiParamResultHttp res2)> GetLatestVersionForDocument(ICallContext context, int documentId,
            long? timeTagValue, string cycle, AnalyticsData analytics)
        {
            var getDocumentLatestApi = this.AppContext.Urls.GetLatestForDocument(documentId, timeTagValue, cycle);
            return await GetByParam1<DocumentLite>(getDocumentLatestApi, analytics, context);
        }

        /// <summary>
        /// Downloads a version file to targetFile, with valuesOnly switching to the values-only
        /// URL. It retries like GetReportExcel but with a fixed count of 2 instead of
        /// _defaultRetries.
        /// </summary>
        public async Task<(DownloadedFileData, MultiParamResultHttp)> GetVersion(int versionId, string targetFile, CancellationToken cts,
            bool valuesOnly = false)
        {
            var result = (default(DownloadedFileData), MultiParamResultHttp.CreateSuccess());
            var ended = false;

            await Task.Run(() =>
            {
                Retry.DoWithRetry(() =>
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
                            var getVersionAPi = valuesOnly ? AppContext.Urls.GetVersionValuesOnly(versionId) : AppContext.Urls.GetVersion(versionId);
                            
                            var content = AppContext.RestClient.DownloadData(new RestRequestEx(getVersionAPi, Method.GET, AppContext.RequestSettings));

                            if (content == null)
                            {
                                return false;
                            }

                            LogHelper.Info($"GetVersion -> saving to {targetFile}");
                            
                            // File.WriteAllBytes creates or overwrites the file, so here a failed
                            // delete does not stop the write, unlike in GetReportExcel.
                            targetFile.SafeDeleteFile();
                            
                            File.WriteAllBytes(targetFile, content);

                            result.Item1 = new DownloadedFileData { Path = targetFile };

                            return true;
                        }
                        catch (Exception ex)
                        {
                            result.Item2.ErrorMsgHttp = ExceptionUtils.LogExceptionError(ex, "Error saving file");
                            result.Item2.Success = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Item2 = ex.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(ex, "GetVersion");
                    }

                    return false;
                }, DateUtils.Seconds5, 2, _ => !ended);
            });

            return result;
        }

        /// <summary>
        /// Single-shot poll with no retry loop. It posts the ids of the given widgets, functions
        /// and document versions and returns the server's decoded PollingResponseAddin. With no
        /// Urls or a cancelled token it returns an empty success result without sending anything.
        /// Exceptions are logged and turned into Item2.
        /// </summary>
        public async Task<(PollingResponseAddin res1, MultiParamResultHttp res2)> AddinPolling(List<int> widgetIds, List<int> functionIds, List<int> versionIds, CancellationToken cts)
        {
            var result = (default(PollingResponseAddin), MultiParamResultHttp.CreateSuccess());
            
            try
            {
                if (AppContext.Urls == null || cts.IsCancellationRequested)
                {
                    return result;
                }
                
                // Settings are used as they are, without a clone, since no trace format is set on
                // them.
                var restRequestSettings = AppContext.RequestSettings;
                
                var request = new RestRequestEx(AppContext.Urls.AddinPolling, Method.POST, restRequestSettings);
                // RestSharp's Timeout property counts milliseconds, so
                // DateUtils.MillisecondsIn5Sec is used rather than a seconds value.
                request.Timeout = DateUtils.MillisecondsIn5Sec;

                request.AddParameter(GeneralUtils.APPLICATION_JSON, new JavaScriptSerializer().Serialize(new
                {
                    function_ids = functionIds,
                    widget_ids = widgetIds,
                    document_version_ids = versionIds
                }), ParameterType.RequestBody);

                // RestClient is cast to RestClientEx for ExecuteTaskAsyncEx. If it is another
                // type, the as-cast yields null and the call throws, which the catch below turns
                // into a failed Item2.
                var response = await (AppContext.RestClient as RestClientEx).ExecuteTaskAsyncEx(request, cts, _defaultDisableCallCalls);
                
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // Decompress receives the response and the content string by ref, and the
                    // string it leaves behind is what gets deserialized.
                    var decompress = response.Content;
                    CompressUtils.Decompress(response, ref decompress);
                
                    result.Item1 = decompress.Deserialize<PollingResponseAddin>();
                    result.Item1?.DoDecode();
                }
                else
                {
                    // Any status other than 200 OK is a failure carrying the status code and
                    // RestSharp's error message, and Item1 stays null.
                    result.Item2 = MultiParamResultHttp.Create(false, null, response.StatusCode, response.ErrorMessage);
                }

            }

            catch (Exception ex)
            {
                result.Item2 = ex.ToMultiParamResultHttp();

                ExceptionUtils.LogExceptionError(ex, "AddinPolling");
            }

            return result;
        }

        /// <summary>
        /// Removes every filter-cache entry whose key starts with the key built from the filter's
        /// IsGlobal and Id. All global-filter combinations stored for that filter go together,
        /// provided filter.CacheKey begins with that generated key.
        /// </summary>
        public void DeleteFilterMemoryCache(FilterBase filter)
        {
            var key = FilterBase.GenerateCacheKey(filter.IsGlobal, filter.Id);

            LogHelper.Info("Try to delete cache from filter " + key);

            _widgetFilterCache.RemoveStartsWith(key);
        }

        /// <summary>
        /// TryRemove does nothing for ids that are not cached.
        /// </summary>
        public void ClearWidgetSchemaCache(int id)
        {
            _widgetSchemaCache.TryRemove(id, out _);
        }

        /// <summary>
        /// Sets a document password with a PUT of docPass to the document's password URL through
        /// the shared PostPutGenericWithResult helper; ExportAsValues and UploadFile call it before
        /// syncing.
        /// </summary>
        public async Task<(DocumentPassword res1, MultiParamResultHttp res2)> SetDocumentPassword(ICallContext context,
            DocumentPassword docPass, AnalyticsData analytics)
        {
            var result= await PostPutGenericWithResult<DocumentPassword, DocumentPassword>(context, docPass, AppContext.Urls.GetDocumentPassword(docPass.DocId), analytics, Method.PUT);

            return result;
        }

        /// <summary>
        /// Any exception from the handler is logged and swallowed, so tracking does not fail the
        /// caller. The null-conditional operators keep the log line itself from throwing on a null
        /// analytics object or handler.
        /// </summary>
        public void SendTrackAnalytics(AnalyticsData analytics, CancellationToken cts)
        {
            try
            {
                _analyticsHandler.SendTrackAnalytics(analytics, cts);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.SendTrackAnalytics - Error sending analytics for action={analytics?.Action} from handler={_analyticsHandler?.GetType().Name}");
            }
        }

        public void DeleteAllFilterMemoryCache()
        {
            LogHelper.Info("DeleteAllFilterMemoryCache");
            _widgetFilterCache.Clear();
        }

        /// <summary>
        /// Fetches the document list without versions for lookups. On an exception it returns
        /// default for both parts, so Item2 is then not a result built from the error.
        /// </summary>
        public async Task<(LookupFilesModel, MultiParamResultHttp)> GetDocumentV2Task(ICallContext context)
        {
            var res = (default(LookupFilesModel), default(MultiParamResultHttp));
            try
            {
                var api = AppContext.Urls.GetDocumentsV2WithoutVersions;
                return await GetByParam1<LookupFilesModel>(api, null, context);
            }
            catch (Exception e)
            {
                LogHelper.Error($"GetDocumentV2Task for Connect Lookups - {e.Message}");
            }

            return res;
        }

        /// <summary>
        /// PUTs the request to the filebox tags URL and returns only ScenarioCycleValues. A null
        /// response or any exception gives null, and the HTTP result is discarded.
        /// </summary>
        public async Task<CycleValues> GetScenarioCycleTags(ICallContext context, CycleTagRequest request)
        {
            try
            {
                var url = AppContext.Urls.GetFileboxTags;
                var (resValue, _) = await this.PostPutGenericWithResult<CycleTagResponse, CycleTagRequest>(context, request, url, null, Method.PUT);
                
                return resValue?.ScenarioCycleValues;
            }
            catch (Exception e)
            {
                LogHelper.Error($"GetScenarioCycleTags - {e.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Reads the server version through the GET helper, passing DataErrorType.Login as the
        /// error kind. It returns null when the helper yields no model or throws.
        /// </summary>
        public async Task<ServerVersionModel> GetServerVersion(ICallContext context)
        {
            ServerVersionModel res = null;
            
            var getServerVersionApi = AppContext.Urls.ServerVersion;
            
            try
            {
                var (serverVersion, _) = await GetByParam1<ServerVersionModel>(getServerVersionApi, null, context, null, null, DataErrorType.Login);
                
                res = serverVersion;
            }
            catch (Exception e)
            {
                LogHelper.Error($"{getServerVersionApi} Failed! - {e.Message}");
            }
            
            return res;
        }
    }
}
