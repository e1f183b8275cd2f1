/*
 * Sends the add-in's function requests to the server and turns the responses into local models.
 * Requests cover function data, drill-down rows (in one call, split across pages, or as a report
 * export) and the list of function schemas. Each network method builds a PUT request, retries it
 * through the Retry helper, and keeps the first attempt's trace id so later attempts carry the
 * same id. It also logs the request and response payloads. When a call still fails, the method
 * files a DataError with _controlObjects.DataErrorsAPI and attaches a resolver looked up by name
 * from DataErrorsTester. The function schema list is kept in an in-memory bag that is filled on a
 * miss and cleared on demand.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AddinInterfaces;
using AddinInterfaces.Functions;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Date;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.Utils.RestSharp;
using Talvezo.DotNet.WinUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using SyncInterfaces.Interfaces;
using WidgetBaseInfo = AddinInterfaces.Models.Widgets.WidgetBaseInfo;
using static Talvezo.DotNet.Utils.GeneralUtils;

namespace AddinAPI.API
{
    /// <summary>
    /// Implements IFunctionsAPI on top of APIBase. AppContext supplies URLs, request settings and
    /// the REST client, and _controlObjects supplies error reporting, performance tracking and
    /// template binding.
    /// </summary>
    public class FunctionsAPI : APIBase, IFunctionsAPI
    {
        /// <summary>
        /// Holds the schemas from the last full function list fetch. GetFunctions fills it,
        /// GetFunctionsFromCache reads it, and DeleteFunctionsCache and DeleteAllCache empty it.
        /// </summary>
        private readonly ConcurrentBag<WidgetSchema> _functionsCache = new ConcurrentBag<WidgetSchema>();

        public FunctionsAPI(IAppContext appContext, ControlObjects controlObjects) : base(appContext, controlObjects)
        {
        }

        /// <summary>
        /// Sends the serialized request body to the function data endpoint with retries and
        /// converts a successful response into WidgetProcessedData. It then reports the overall
        /// failure, plus every client and server error in the processed data, and finally closes
        /// the performance entry. The result tuple starts as a success and is overwritten by the
        /// response callbacks.
        /// </summary>
        public async Task<(WidgetProcessedData, MultiParamResultHttp)> GetFunctionData(ICallContext context, Widget function, string requestParams, bool returnRawString, Dictionary<string, string> keyToAddress, AnalyticsData analytics, Dictionary<string, int> clientKeyToNumOfValuesSentMap)
        {
            // The same CacheKey instance goes into the URL on every attempt, is handed to
            // AfterResponse, and is read again when performance is stopped.
            var serverCacheKey = new CacheKey();
            // Starts timing before the first attempt, so retries and their one-second waits count
            // toward the measured duration.
            ValueTuple<FunctionPerformanceSummaryAggregate, FunctionPerformanceSummary> performanceParams = StartFunctionDataPerformance(context, function, clientKeyToNumOfValuesSentMap);
            var result = MultiParamResultExtensions.SuccessResult<WidgetProcessedData>();
            // Shared by every retry attempt. The first request's generated trace id is stored
            // here, so later attempts reuse it instead of starting a new trace.
            var traceIdHolder = new TraceIdHolder();
            await Retry.DoWithRetryAsync(async () =>
            {
                var success = false;
                // The URL is rebuilt inside the lambda so each attempt reads the current
                // serverCacheKey.cache_key.
                var url = AppContext.Urls.FunctionDataV2(WidgetHelpers.SafeSchemaId(function), serverCacheKey.cache_key);
                // The settings are cloned so that overriding the trace format for this call does
                // not change the shared AppContext.RequestSettings.
                var newRequestSettings = AppContext.RequestSettings.Clone();

                if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                {
                    newRequestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                }
                // AnalyticsHelper wraps the endpoint URL with the analytics data before the
                // request is built.
                var request = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, url), Method.PUT, newRequestSettings);
                LogPayload(context, requestParams, $"func_req_{WidgetHelpers.SafeSchemaId(function)}.json");
                request.AddParameter(APPLICATION_JSON, requestParams, ParameterType.RequestBody);
                traceIdHolder.TraceId = request.TraceId;
                // The call context's cancellation token is passed in, so cancelling the context
                // aborts the in-flight request.
                var response = await Rest.ExecuteTaskAsyncEx(request, context.Cts.Token);

                LogHelper.Info($"Getting data for function id={WidgetHelpers.SafeSchemaId(function)} name={WidgetHelpers.SafeSchemaName(function)}");
                // On success the content callback builds the result. Both failure callbacks store
                // the failed MultiParamResultHttp in result.Item2, which is what the checks after
                // the retry loop read. The returned flag goes back to the retry helper as this
                // attempt's outcome.
                success = response.AfterResponse(content =>
                {
                    result.Item2 = MultiParamResultHttp.CreateSuccess();
                    // The response is deserialized and DoDecode is run on it before processing, so
                    // BuildFunctionData works on decoded values.
                    var data = JsonUtils.Deserialize<FunctionDataResponse>(content);
                    data.DoDecode();
                    // keyToAddress maps client keys to cell addresses. BuildFunctionData uses it
                    // to place each query's values, and the raw JSON is kept alongside in
                    // QueryJsonRawText.
                    result.Item1 = DataProcessingExtensions.BuildFunctionData(context, function, data, keyToAddress);
                    result.Item1.QueryJsonRawText = content;
                    success = true;

                    LogPayload(context, content, $"func_res_{WidgetHelpers.SafeSchemaId(function)}.json");
                }, res => result.Item2 = res, res => result.Item2 = res, null, serverCacheKey, true);
                return success;
            }, DateUtils.Zero, context.Cts.Token, _maxRetriesForSecond, idx => true,
                attempt => TimeSpan.FromSeconds(1), tries => result.Item2.NumOfTries = tries);

            // Runs once, after all retries are done. It records a single API error whose resolver
            // comes from the response's status code and body.
            if (!result.Item2.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.API, context.FilePath, WidgetHelpers.SafeIdName(function), result.Item2, null)
                {
                    Resolver = GetResolver(result.Item2)
                });
            }

            if (result.Item1 != null)
            {
                // Each key yields one DataError built from its first entry's sheet, address and
                // message. For example, key "q1" with first message "bad range" gives the text "q1
                // bad range". Errors beyond the first entry for a key are not reported.
                foreach (var kvp in result.Item1.NewFunctionClientErrors)
                {
                    var msg = kvp.Key + " " + string.Join(",", kvp.Value.FirstOrEmpty().Message);

                    _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.ClientError, context.FilePath, WidgetHelpers.SafeIdName(function), kvp.Value.FirstOrEmpty().SheetName, kvp.Value.FirstOrEmpty().Address, msg)
                    {
                        Resolver = _controlObjects.DataErrorsTester.GetByName("QueryData")
                    });
                }
                // Follows the same pattern as the client errors but marks them as server errors
                // with a different resolver name.
                foreach (var kvp in result.Item1.NewFunctionServerErrors)
                {
                    var msg = kvp.Key + " " + string.Join(",", kvp.Value.FirstOrEmpty().Message);
                    _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.ServerError, context.FilePath, WidgetHelpers.SafeIdName(function), kvp.Value.FirstOrEmpty().SheetName, kvp.Value.FirstOrEmpty().Address, msg)
                    {
                        Resolver = _controlObjects.DataErrorsTester.GetByName("QueryServerError")
                    });
                }
            }

            // Passes the whole result, success or failure, so the performance entry opened at the
            // start is always closed before returning.
            StopFunctionDataPerformance(performanceParams, clientKeyToNumOfValuesSentMap, serverCacheKey, result);
            return result;
        }

        /// <summary>
        /// Picks the error resolver for a failed function data call. Every path defaults to
        /// "GenericAPIError". The only exception is a 400 response whose body parses as a
        /// FunctionsModel and whose query "0" has "DateAgg" as its first key, which gets
        /// "FunctionAggregation".
        /// </summary>
        private IDataErrorResolver GetResolver(MultiParamResultHttp response)
        {
            IDataErrorResolver defaultValue = _controlObjects.DataErrorsTester.GetByName("GenericAPIError");
            // An empty body has nothing to inspect, so the default is returned without attempting
            // to parse.
            if (string.IsNullOrEmpty(response.Content))
            {
                return defaultValue;
            }

            if (response.HttpCode == HttpStatusCode.BadRequest)
            {
                try
                {
                    // Any parse failure is caught below and falls back to the default. That
                    // includes First() throwing on an empty query dictionary.
                    var cont = JsonConvert.DeserializeObject<FunctionsModel>(response.Content);
                    if (cont != null
                        && cont.Queries != null
                        && cont.Queries.TryGetValue("0", out Dictionary<string, List<string>> queryResult)
                        && queryResult.First().Key == "DateAgg")
                    {
                        return _controlObjects.DataErrorsTester.GetByName("FunctionAggregation");
                    }
                }
                catch
                {
                    return defaultValue;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Turns a typed request into the JSON-body overload. It computes how many values each
        /// client key sends so the performance entry can record it.
        /// </summary>
        public async Task<(WidgetProcessedData, MultiParamResultHttp)> GetFunctionData(ICallContext context, Widget widget, FunctionDataRequest requestParams, bool returnRawString, AnalyticsData analytics)
        {
            // An empty query list returns a successful empty result without contacting the server
            // or starting performance tracking.
            if (!requestParams.Queries.Any())
            {
                return MultiParamResultExtensions.SuccessResult(new WidgetProcessedData());
            }

            Dictionary<string, int> clientKeyToNumOfValuesSentMap = new Dictionary<string, int>();
            foreach (FunctionDataQuery query in requestParams.Queries)
            {
                // The value count is the product of the value counts of all fields. For example,
                // fields with 2, 3 and 4 values give 2×3×4 = 24. Aggregate has no seed here, so a
                // query with no fields throws InvalidOperationException.
                int numOfValuesSent = query.FieldsToSend.Select(f => f.Values.Count).Aggregate((x1, x2) => x1 * x2);
                // Dictionary.Add throws ArgumentException if two queries share a ClientKey.
                clientKeyToNumOfValuesSentMap.Add(query.ClientKey, numOfValuesSent);
            }
            // The body is serialized with JsonUtils, and ToClientList supplies the key-to-address
            // map used when building the processed data.
            return await GetFunctionData(context, widget, JsonUtils.Serialize(requestParams, true), returnRawString, requestParams.ToClientList(), analytics, clientKeyToNumOfValuesSentMap);
        }

        /// <summary>
        /// Opens a per-call performance record and registers it in the current refresh's aggregate.
        /// Either element of the returned tuple can be null, and StopFunctionDataPerformance
        /// receives the tuple as is.
        /// </summary>
        private ValueTuple<FunctionPerformanceSummaryAggregate, FunctionPerformanceSummary> StartFunctionDataPerformance(ICallContext context, Widget function, Dictionary<string, int> clientKeyToNumOfValuesSentMap)
        {
            // The null-conditional chain gives null when there is no performance manager, no last
            // summary or no refresh summary. In that case the record is created but not
            // registered.
            FunctionPerformanceSummaryAggregate functionPerformance = _controlObjects.PerformanceManager?.GetLastSummary(context)?.Refresh?.FunctionRefreshSummary;
            FunctionPerformanceSummary currPerfData = null;
            // A record is only started when a value-count map is supplied. A missing function
            // produces a record with a null name and id 0.
            if (clientKeyToNumOfValuesSentMap != null)
            {
                currPerfData = new FunctionPerformanceSummary
                {
                    Name = function?.SchemaName,
                    Id = function?.SchemaId ?? 0
                };
                currPerfData.Start();
                functionPerformance?.AddOrUpdate(currPerfData);
            }

            return (functionPerformance, currPerfData);
        }

        /// <summary>
        /// Closes the record from StartFunctionDataPerformance by delegating to the functions data
        /// processing obtained through the add-in manager.
        /// </summary>
        private void StopFunctionDataPerformance(ValueTuple<FunctionPerformanceSummaryAggregate, FunctionPerformanceSummary> performanceParams, Dictionary<string, int> clientKeyToNumOfValuesSentMap, CacheKey serverCacheKey, (WidgetProcessedData, MultiParamResultHttp) result)
        {
            FunctionsDataProcessingProvider.GetFunctionsDataProcessing(_controlObjects.AddinManager)
                .StopFunctionDataPerformance(performanceParams, clientKeyToNumOfValuesSentMap, serverCacheKey, result);
        }



        /// <summary>
        /// Builds the drill-down request body that both the plain drill-down and the report export
        /// share. Global filters are always converted, and the widget config decides which filter
        /// layout is sent.
        /// </summary>
        private FunctionsDrillDownModel CreateDrillDownPayload(Widget schema, List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters)
        {
            var data = new FunctionsDrillDownModel
            {
                global_filters = globalFilters.ToServerGlobalFilterObject(),
            };

            // New-style tables send table_filters, plus agg_type holding each drill-down
            // dimension's first aggregator.
            if (schema.Config.IsNewTable())
            {
                data.table_filters = filter.ToServerFilterObjects(drilldownFilters);
                data.agg_type = drilldownFilters.Select(a => a.FirstAggregator()).ToList();
            }
            else
            {
                // Other widgets use the V4 conversion, which returns function filters and the
                // aggregator list together.
                var (functionFilters, filters) = filter.ToServerFilterObjectsV4(drilldownFilters);
                data.function_filters = functionFilters;
                data.agg_type = filters;
            }

            return data;
        }

        /// <summary>
        /// Fetches drill-down data in one request. The synchronous retry loop runs on the thread
        /// pool, and the response is parsed by the table builder or the function builder depending
        /// on the widget config. A failure after the retries is reported as a DrillDown error.
        /// </summary>
        public async Task<(DrillDownModel, MultiParamResultHttp)> GetFunctionDrillDownData(ICallContext context, Widget schema, Val valuesColumn, List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters, AnalyticsData analytics)
        {
            var result = MultiParamResultExtensions.SuccessResult<DrillDownModel>();
            var ended = false;
            var traceIdHolder = new TraceIdHolder();
            // Task.Run moves the blocking Retry.DoWithRetry and RestClient.Execute off the
            // caller's thread so the method can be awaited.
            await Task.Run(() =>
            {
                Retry.DoWithRetry(() =>
                    {
                        try
                        {
                            // The token is checked at the start of each attempt. Setting ended
                            // feeds the retry predicate idx => !ended, which stops further
                            // attempts after cancellation.
                            if (context.Cts.IsCancellationRequested)
                            {
                                ended = true;
                                return false;
                            }
                            FunctionsDrillDownModel data = CreateDrillDownPayload(schema, filter, globalFilters, drilldownFilters);

                            // New-style tables and functions use different drill-down endpoints.
                            // Both are wrapped with the analytics data.
                            string url = AnalyticsHelper.BuildUrl(analytics, schema.Config.IsNewTable() ? AppContext.Urls.GetTableDownData(schema.SchemaId) : AppContext.Urls.GetFunctionDrillDownData(schema.SchemaId));

                            var newRequestSettings = AppContext.RequestSettings.Clone();

                            if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                            {
                                newRequestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                            }
                            var req = new RestRequestEx(url, Method.PUT, newRequestSettings);
                            traceIdHolder.TraceId = req.TraceId;
                            // This body is serialized with JavaScriptSerializer, unlike the
                            // function data body, which uses JsonUtils.
                            req.AddParameter(APPLICATION_JSON, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data), ParameterType.RequestBody);

                            if (schema.Config.IsNewTable())
                            {
                                LogPayload(context, data, $"extable_drilldown_req_{WidgetHelpers.SafeSchemaId(schema)}.json");
                            }
                            else
                            {
                                LogPayload(context, data, $"func_drilldown_req_{WidgetHelpers.SafeSchemaId(schema)}.json");
                            }
                            // The attempt's outcome is the flag returned by AfterResponse. Only
                            // the success callback fills result.Item1, so a failed attempt leaves
                            // the model null.
                            return AppContext.RestClient.Execute(req).AfterResponse(content =>
                            {
                                result.Item2 = MultiParamResultHttp.CreateSuccess();
                                if (schema.Config.IsNewTable())
                                {
                                    result.Item1 = BuildModelForExTable(context, content, schema, valuesColumn);
                                }
                                else
                                {
                                    result.Item1 = BuildModelForFunction(context, content, schema, valuesColumn);
                                }
                            }, (res) => result.Item2 = res);
                        }
                        catch (Exception e)
                        {
                            // An exception is turned into a failed result, logged, and ends
                            // retrying through ended. The attempt then returns false.
                            result.Item2 = e.ToMultiParamResultHttp();
                            ExceptionUtils.LogExceptionError(e, nameof(GetFunctionDrillDownData));
                            ended = true;
                        }
                        return false;
                    }, DateUtils.Zero, _maxRetriesForSecond, idx => !ended,
                    attempt => TimeSpan.FromSeconds(1), tries => result.Item2.NumOfTries = tries);
            });
            if (!result.Item2.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.DrillDown, context.FilePath, WidgetHelpers.SafeIdName(schema), result.Item2, null)
                {
                    Resolver = _controlObjects.DataErrorsTester.GetByName("GenericAPIError")
                });
            }

            return result;
        }

        /// <summary>
        /// Reads drill-down data page by page. Page 1 is fetched first to learn TotalPages and the
        /// table version, the remaining pages are fetched in parallel, and the pages are stitched
        /// together in page order. The stitching restarts from page 1 if any page reports a
        /// different table version.
        /// </summary>
        public async Task<(DrillDownModel, MultiParamResultHttp)> GetFunctionDrillDownDataWithPagination(ICallContext context, Widget schema, Val valuesColumn, List<FilterValues> filter,
            FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters, AnalyticsData analytics)
        {
            var result = MultiParamResultExtensions.SuccessResult<DrillDownModel>();
            try
            {
                string url1 = AnalyticsHelper.BuildUrl(analytics, AppContext.Urls.GetFunctionDrillDownDataWithPagination(schema.SchemaId, 1));
                // Every successful page fetch also stores its model here, keyed by page number.
                // The stitching step reads from this dictionary.
                var concurrentDictionary = new ConcurrentDictionary<int, DrillDownPaginationModel>();

                List<Task> tasks = new List<Task>();
                var data = await GetFunctionDrillDownDataForSpecificPage(context, url1, 1, schema, filter, globalFilters, drilldownFilters, concurrentDictionary, analytics);
                DrillDownPaginationModel pagination = data.Item1;
                // Without page 1 there is no page count, so its failure is returned as is. That
                // failure was already recorded as a DataError inside the page fetch.
                if (pagination == null || !data.Item2.Success)
                {
                    result.Item2 = data.Item2;
                    return result;
                }

                // With TotalPages = 1 this loop does not run. Page 1 alone is then handled as the
                // last page during stitching.
                for (int i = 2; i <= pagination.TotalPages; i++)
                {
                    string url = AnalyticsHelper.BuildUrl(analytics, AppContext.Urls.GetFunctionDrillDownDataWithPagination(schema.SchemaId, i));
                    // The loop variable is copied because a for-loop variable is shared by all
                    // closures. Without the copy, the deferred lambdas could read a later value of
                    // i.
                    int i1 = i;
                    Task<ValueTuple<DrillDownPaginationModel, MultiParamResultHttp>> task = Task.Run(() => 
                        GetFunctionDrillDownDataForSpecificPage(context, url, i1, schema, filter, globalFilters, drilldownFilters, concurrentDictionary, analytics));
                    tasks.Add(task);
                }

                // Task.WaitAll blocks this thread until every page task finishes. A page that
                // failed after its retries ends the read with that page's failed result.
                Task.WaitAll(tasks.ToArray());
                foreach (var pageTask in tasks.Cast<Task<ValueTuple<DrillDownPaginationModel, MultiParamResultHttp>>>())
                {
                    if (!pageTask.Result.Item2.Success)
                    {
                        result.Item2 = pageTask.Result.Item2;
                        return result;
                    }
                }
                // Page numbers are sorted so rows are added in page order, whatever order the
                // parallel tasks finished in.
                var keys = concurrentDictionary.Keys.ToList();
                keys.Sort();
                List<object> total = new List<object>();
                foreach (var key in keys)
                {
                    if (concurrentDictionary.TryGetValue(key, out var currData))
                    {
                        // A version that differs from page 1's means the table changed mid-read.
                        // The method then calls itself to fetch every page again from the start.
                        if (pagination.TableVersion != currData.TableVersion)
                        {
                            LogHelper.Warn($"{GetType().Name}.{nameof(GetFunctionDrillDownData)} - table version in page {key} have changed from {pagination.TableVersion} to {currData.TableVersion}. Restarting process");
                            return await GetFunctionDrillDownDataWithPagination(context, schema, valuesColumn, filter,
                                globalFilters, drilldownFilters, analytics);
                        }
                        else
                        {
                            // Pages before the last one add all their objects to total. For
                            // example, with TotalPages = 3, pages 1 and 2 are appended and page 3
                            // then builds the final model.
                            if (key < pagination.TotalPages && currData?.Objects != null)
                            {
                                total.AddRange(currData.Objects);
                            }
                            else
                            {
                                // The last page, or any page with no objects, builds the model
                                // from its own objects plus the rows gathered so far in total.
                                result.Item1 = BuildModelForFunctionLastItemInPagination(context, currData, schema,
                                    valuesColumn, total);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from the page tasks, including the one Task.WaitAll throws when a
                // task faults, become a failed result here.
                result.Item2 = e.ToMultiParamResultHttp();
                ExceptionUtils.LogExceptionError(e, nameof(GetFunctionDrillDownDataWithPagination));
            }

            if (!result.Item2.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.DrillDown, context.FilePath, WidgetHelpers.SafeIdName(schema), result.Item2, null)
                {
                    Resolver = _controlObjects.DataErrorsTester.GetByName("GenericAPIError")
                });
            }
            return result;
        }

        /// <summary>
        /// Requests a drill-down report export. The request is polled using interval and attempt
        /// counts from the local DrillDownApi configuration instead of the fixed one-second retry.
        /// This method logs failures but does not file a DataError with DataErrorsAPI.
        /// </summary>
        public async Task<(DrillDownReportData, MultiParamResultHttp)> GetFunctionDrillDownReportData(ICallContext context, Widget schema,
            List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters, AnalyticsData analytics)
        {
            // PollingIntervalInSeconds and TryCount set the delay and the number of attempts
            // passed to the retry helper.
            var config = _controlObjects.API.ConfigurationProvider.GetLocalConfig().DrillDownApi;
            var ended = false;
            var serverCacheKey = new CacheKey();
            var traceIdHolder = new TraceIdHolder();
            (DrillDownReportData, MultiParamResultHttp) result = (null, MultiParamResultHttp.CreateSuccess());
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
                            FunctionsDrillDownModel data = CreateDrillDownPayload(schema, filter, globalFilters, drilldownFilters);

                            // serverCacheKey.cache_key is part of the export URL and is also
                            // handed to AfterResponse for each attempt.
                            string url = AppContext.Urls.GetFunctionDrillDownExportToCsv(schema.SchemaId, serverCacheKey.cache_key);
                            var newRequestSettings = AppContext.RequestSettings.Clone();
                            if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                            {
                                newRequestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                            }
                            var req = new RestRequestEx(url, Method.PUT, newRequestSettings)
                            {
                                TraceId = traceIdHolder.TraceId
                            };
                            req.AddParameter(APPLICATION_JSON, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data), ParameterType.RequestBody);
                            LogPayload(context, data, $"func_drilldown_csv_req_{WidgetHelpers.SafeSchemaId(schema)}.json");

                            // onHttpForbiddenOrTimeout is null, so only the success and failure
                            // callbacks set the status. The final retry callback logs the HTTP
                            // code and try count rather than storing NumOfTries.
                            return AppContext.RestClient.Execute(req).AfterResponse(content =>
                                {
                                    result.Item2 = MultiParamResultHttp.CreateSuccess();
                                    try
                                    {
                                        LogPayload(context, content, $"func_drilldown_csv_res_{WidgetHelpers.SafeSchemaId(schema)}.json");
                                        // A body that does not deserialize turns the success
                                        // status into a failed result, even though the HTTP call
                                        // itself succeeded.
                                        var model = JsonUtils.Deserialize<DrillDownReportData>(content);
                                        result.Item1 = model;
                                    }
                                    catch (Exception e)
                                    {
                                        result.Item2 = e.ToMultiParamResultHttp();
                                        ExceptionUtils.LogExceptionError(e, $"AfterResponse->{nameof(GetFunctionDrillDownReportData)}");
                                    }
                                },
                                (res) => result.Item2 = res,
                                onHttpForbiddenOrTimeout: null, serverCacheKey: serverCacheKey);
                        }
                        catch (Exception e)
                        {
                            // Any other exception stops polling through ended and is returned as a
                            // failed result.
                            ended = true;
                            result.Item2 = e.ToMultiParamResultHttp();
                            ExceptionUtils.LogExceptionError(e, GetType().Name + "." + nameof(GetFunctionDrillDownReportData));
                        }
                        return false;
                    }, TimeSpan.FromSeconds(config.PollingIntervalInSeconds), config.TryCount, idx => !ended,
                    null, tries => LogHelper.Info($"{GetType().Name}.{nameof(GetFunctionDrillDownReportData)} - result = {result.Item2.HttpCode}, num of tries = {tries}"));
            });
            return result;
        }

        /// <summary>
        /// Fetches one drill-down page with retries and returns its decoded model. When a
        /// dictionary is given, the model is also stored in it under the page number.
        /// </summary>
        private async Task<(DrillDownPaginationModel, MultiParamResultHttp)> GetFunctionDrillDownDataForSpecificPage(ICallContext context, string urlWithPage, int page, Widget schema,
            List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilters, ConcurrentDictionary<int, DrillDownPaginationModel> dictionary = null, AnalyticsData analytics = null)
        {
            var result = MultiParamResultExtensions.SuccessResult<DrillDownPaginationModel>();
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
                            // Pages always use function_filters and agg_type from each dimension's
                            // first aggregator, whatever the widget config.
                            var data = new FunctionsDrillDownModel
                            {
                                global_filters = globalFilters.ToServerGlobalFilterObject(),
                                agg_type = drilldownFilters.Select(a => a.FirstAggregator()).ToList()
                            };

                            data.function_filters = filter.ToServerFilterObjects(drilldownFilters);

                            var newRequestSettings = AppContext.RequestSettings.Clone();
                            if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                            {
                                newRequestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                            }

                            var req = new RestRequestEx(urlWithPage, Method.PUT, newRequestSettings);
                            traceIdHolder.TraceId = req.TraceId;
                            req.AddParameter(APPLICATION_JSON, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data), ParameterType.RequestBody);

                            LogPayload(context, data, $"func_drilldown_req_page{page}_{WidgetHelpers.SafeSchemaId(schema)}.json");
                            // The model is decoded before it is stored. TryAdd keeps the first
                            // model stored for a page and ignores a later one for the same number.
                            return AppContext.RestClient.Execute(req).AfterResponse(content =>
                                {
                                    var model = JsonUtils.Deserialize<DrillDownPaginationModel>(content);
                                    model?.DoDecode();
                                    result.Item1 = model;
                                    result.Item2 = MultiParamResultHttp.CreateSuccess();
                                    dictionary?.TryAdd(page, model);
                                    LogPayload(context, content, $"func_res_page{page}_{WidgetHelpers.SafeSchemaId(schema)}.json");
                                },
                                (res) => result.Item2 = res);
                        }
                        catch (Exception e)
                        {
                            result.Item2 = e.ToMultiParamResultHttp();
                            ExceptionUtils.LogExceptionError(e, nameof(GetFunctionDrillDownDataWithPagination));
                            ended = true;
                        }
                        return false;
                    }, DateUtils.Zero, _maxRetriesForSecond, idx => !ended,
                    attempt => TimeSpan.FromSeconds(1), tries => result.Item2.NumOfTries = tries);
            });
            // Each failed page records its own DrillDown DataError, so a failure in a multi-page
            // read is reported at page level.
            if (!result.Item2.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.DrillDown, context.FilePath, WidgetHelpers.SafeIdName(schema), result.Item2, null)
                {
                    Resolver = _controlObjects.DataErrorsTester.GetByName("GenericAPIError")
                });
            }

            return result;
        }

        /// <summary>
        /// Parses a function drill-down response that is a JSON array. The last element describes
        /// the model, such as its fields, and the elements before it are data rows. For example,
        /// [row, row, meta] yields a model with a two-row DataTable.
        /// </summary>
        private DrillDownModel BuildModelForFunction(ICallContext context, string content, Widget schema, Val valuesColumn)
        {
            LogHelper.Info($"{nameof(BuildModelForFunction)} -> {WidgetHelpers.SafeSchemaId(schema)}");
            LogPayload(context, content, $"func_drilldown_res_{WidgetHelpers.SafeSchemaId(schema)}.json");

            var datas = JArray.Parse(content);
            // An empty array returns null, which the caller stores as result.Item1 while the
            // status stays a success.
            if (!datas.Any())
            {
                LogHelper.Warn($"{GetType().Name}.{nameof(BuildModelForFunction)} - no records");
                return null;
            }

            if (datas.Last == null)
            {
                LogHelper.Error($"No schema {WidgetHelpers.SafeSchemaId(schema)} function drilldown -> last = null");
                return null;
            }

            // A single-element array may be an error payload. It is treated as one only when both
            // ColsCount and RowsCount are present, and then an empty model carrying ErrorData is
            // returned.
            if (datas.Count == 1)
            {
                try
                {
                    DrillDownErrorData errorData = datas.Last.ToObject<DrillDownErrorData>();
                    if (errorData != null && errorData.ColsCount.HasValue && errorData.RowsCount.HasValue)
                    {
                        LogHelper.Info("Drilldown got error");
                        return new DrillDownModel
                        {
                            ErrorData = errorData,
                            IsEmpty = true
                        };
                    }
                }
                catch (Exception e)
                {
                    // A single element that is not error data falls through and is parsed as the
                    // model element below.
                    ExceptionUtils.LogExceptionWarn(e, "Drilldown -> could not deserialize error data");
                }
            }

            LogHelper.Info($"Total Drilldown collected {datas.Count} rows");
            DrillDownModel model = datas.Last.ToObject<DrillDownModel>();

            if (model == null)
            {
                LogHelper.Error($"Error in function {WidgetHelpers.SafeSchemaId(schema)} drilldown -> unrecognized model at last element.");
                return null;
            }
            // The values column and template id are copied onto the model so later consumers know
            // which column the values came from.
            model.ValuesColumn = valuesColumn;
            model.TemplateId = schema.TemplateIdOrZero;

            if (!model.Fields.IsNullOrEmpty())
            {
                model.Fields.ForEach(a => a.DoDecode());
            }
            if (!model.EmptyFields.IsNullOrEmpty())
            {
                model.EmptyFields.ForEach(a => a.DoDecode());
            }
            // The model element is removed so that only data rows reach the DataTable conversion.
            datas.RemoveAt(datas.Count - 1);

            // [meta] alone leaves no rows, so the model is marked empty and gets no DataTable.
            if (datas.Count == 0)
            {
                model.IsEmpty = true;
            }
            else
            {
                model.DT = DataProcessingExtensions.ToDataTableForDrillDown(context, datas, model.Fields, valuesColumn.Name, valuesColumn.Type, valuesColumn.Aggregator);
            }
            // GCHelper.CleanUp runs after the large JSON has been converted to a DataTable.
            GCHelper.CleanUp();
            return model;
        }

        /// <summary>
        /// Does the same job as BuildModelForFunction for paged results. The model element is the
        /// last object of the last page, and the rows are the earlier pages' objects followed by
        /// the last page's remaining objects.
        /// </summary>
        private DrillDownModel BuildModelForFunctionLastItemInPagination(ICallContext context, DrillDownPaginationModel data, Widget schema, Val valuesColumn, List<object> objects)
        {
            LogHelper.Info($"{nameof(BuildModelForFunction)} -> {WidgetHelpers.SafeSchemaId(schema)}");

            // Last() throws on an empty Objects list. A null or non-JToken last object returns
            // null.
            var last = data?.Objects?.Last() as JToken;
            if (last == null)
            {
                LogHelper.Error($"No schema {WidgetHelpers.SafeSchemaId(schema)} function drilldown -> last = null");
                return null;
            }

            DrillDownModel model = last.ToObject<DrillDownModel>();
            if (model == null)
            {
                LogHelper.Error($"Error in function {WidgetHelpers.SafeSchemaId(schema)} drilldown -> unrecognized model at last element.");
                return null;
            }
            model.ValuesColumn = valuesColumn;
            model.TemplateId = schema.TemplateIdOrZero;

            if (!model.Fields.IsNullOrEmpty())
            {
                model.Fields.ForEach(a => a.DoDecode());
            }
            if (!model.EmptyFields.IsNullOrEmpty())
            {
                model.EmptyFields.ForEach(a => a.DoDecode());
            }

            // This removes the model element from the page model that is also stored in the page
            // dictionary, so the removal changes that shared instance.
            data.Objects.RemoveAt(data.Objects.Count - 1);

            // Union keeps the earlier pages' rows first and appends the last page's rows after
            // them.
            var union = objects.Union(data.Objects).Cast<JToken>().ToList();

            if (union.Count == 0)
            {
                model.IsEmpty = true;
            }
            else
            {
                model.DT = DataProcessingExtensions.ToDataTableForDrillDown(context, union, model.Fields, valuesColumn.Name, valuesColumn.Type, valuesColumn.Aggregator);
            }
            GCHelper.CleanUp();
            return model;
        }

        /// <summary>
        /// Parses a new-style table drill-down response, which is a single JSON object. The model
        /// is read from the whole object, and the data rows are read separately from its "data"
        /// property.
        /// </summary>
        private DrillDownModel BuildModelForExTable(ICallContext context, string content, Widget schema, Val valuesColumn)
        {
            LogHelper.Info($"{nameof(BuildModelForExTable)} -> {WidgetHelpers.SafeSchemaId(schema)}");

            DrillDownModel model = JsonUtils.Deserialize<DrillDownModel>(content);
            model.ValuesColumn = valuesColumn;
            model.TemplateId = schema.TemplateIdOrZero;
            if (!model.Fields.IsNullOrEmpty())
            {
                model.Fields.ForEach(a => a.DoDecode());
            }
            if (!model.EmptyFields.IsNullOrEmpty())
            {
                model.EmptyFields.ForEach(a => a.DoDecode());
            }
            LogPayload(context, content, $"extable_drilldown_res_{WidgetHelpers.SafeSchemaId(schema)}.json");

            // The content is parsed a second time as a dynamic object to reach the "data"
            // property.
            dynamic helper = JsonConvert.DeserializeObject(content);
            if (helper == null)
            {
                return null;
            }

            JArray datas = null;
            // The "data" value is turned into text and parsed again as a JArray. Blank text or an
            // empty array marks the model empty.
            string dataString = helper["data"].ToString();
            if (!dataString.IsNullOrWhiteSpace())
            {
                datas = JArray.Parse(dataString);
            }
            if (datas == null || datas.Count == 0)
            {
                model.IsEmpty = true;
            }
            else
            {
                model.DT = DataProcessingExtensions.ToDataTableForDrillDown(context, datas, model.Fields, valuesColumn.Name, valuesColumn.Type, valuesColumn.Aggregator);
            }
            GCHelper.CleanUp();
            return model;
        }

        /// <summary>
        /// Returns the cached function schemas when there are any. Otherwise it fetches the full
        /// list, binds templates, and replaces the cache with the fetched list.
        /// </summary>
        public async Task<(WidgetSchemas, MultiParamResultHttp)> GetFunctions(ICallContext context)
        {
            var funcs = GetFunctionsFromCache();
            if (funcs.IsNullOrEmpty())
            {
                // A failed fetch is returned as is and leaves the cache untouched. GetByParam1
                // receives the API error type and the "GenericAPIError" resolver name.
                var tuple = await GetByParam1<WidgetSchemas>(AppContext.Urls.AllFunctions, null, context, null, null, DataErrorType.API, "GenericAPIError");
                if (tuple.Item1 != null)
                {
                    tuple.Item1.BindTemplates(_controlObjects.TemplatesAPI);
                    // The bag is cleared before it is filled, so a refill replaces earlier entries
                    // instead of adding duplicates.
                    DeleteFunctionsCache();
                    _functionsCache.AddRange(tuple.Item1);
                }
                // On a miss the caller gets the fetched object. Later calls get a new
                // WidgetSchemas built over the cache bag.
                return tuple;
            }
            return MultiParamResultExtensions.SuccessResult(funcs);

        }

        /// <summary>
        /// Always asks the server for the given ids. It neither reads nor fills the schema cache.
        /// </summary>
        public async Task<(WidgetSchemas, MultiParamResultHttp)> GetFunctions(ICallContext context, List<int> ids)
        {
            var tuple = await GetByParam1<WidgetSchemas>(AppContext.Urls.FunctionsByIds(ids), null, context, null, null, DataErrorType.API, "GenericAPIError");
            tuple.Item1?.BindTemplates(_controlObjects.TemplatesAPI);
            return tuple;
        }


        /// <summary>
        /// Returns null when the bag is empty, which GetFunctions treats as a miss.
        /// </summary>
        public WidgetSchemas GetFunctionsFromCache()
        {
            if (!_functionsCache.Any())
            {
                return null;
            }

            LogHelper.Info("Cache -> GetFunctions cache hit");
            return new WidgetSchemas(_functionsCache);
        }

        public void DeleteFunctionsCache()
        {
            _functionsCache.ClearConcurrentBag();
        }

        /// <summary>
        /// Only builds the data URL for one function id. No request is sent.
        /// </summary>
        public string GetFunctionsDataEndpoint(ICallContext context, int id)
        {
            return AppContext.Urls.FunctionDataV2(id);
        }

        /// <summary>
        /// The function schema bag is the only cache this class keeps, so clearing it clears
        /// everything.
        /// </summary>
        public void DeleteAllCache()
        {
            DeleteFunctionsCache();
        }
    }
}
