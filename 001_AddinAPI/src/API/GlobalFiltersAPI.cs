/*
 * Fetches global filter schemas and filter value lists from the server and keeps each kind in its
 * own in-memory cache: schemas are keyed by filter id and value lists by the filter's cache key.
 * Both fetch methods follow one pattern. They return a cached entry when allowed; otherwise they
 * run a retrying request on a worker thread, fill a shared result tuple from callbacks, and report
 * the authentication outcome afterwards. The returned status therefore reflects the last attempt
 * made. Caches are cleared separately, either all at once or by key prefix for one filter's
 * values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.WinUtils;
using RestSharp;

namespace AddinAPI.API
{
    public class GlobalFiltersAPI : APIBase, IGlobalFiltersAPI
    {
        /// <summary>
        /// Schemas keyed by filter id; entries hold the object after DoDecode has run on it.
        /// </summary>
        private readonly ConcurrentDictionary<int, GlobalFilter> _globalFiltersSchemaCache = new ConcurrentDictionary<int, GlobalFilter>();
        /// <summary>
        /// Value lists keyed by FilterBase.CacheKey; concurrent dictionaries let worker-thread
        /// callbacks and callers on other threads use them at the same time.
        /// </summary>
        private readonly ConcurrentDictionary<string, FilterValues> _globalFilterDataCache = new ConcurrentDictionary<string, FilterValues>();

        public GlobalFiltersAPI(SyncInterfaces.Interfaces.IAppContext appContext, ControlObjects controlObjects)
            : base(appContext, controlObjects)
        {
        }

        /// <summary>
        /// Requests one filter's values by sending globalFiltersObject, converted with
        /// ToServerGlobalFilterObject2, as a JSON body to a PUT endpoint; useCache false skips the
        /// lookup but still stores the fresh result.
        /// </summary>
        public async Task<(FilterValues, MultiParamResultHttp)> GetGlobalFilterData(ICallContext context, FilterBase filter, FilterValuesList globalFiltersObject, bool useCache)
        {
            var cacheKey = filter.CacheKey;
            if (_globalFilterDataCache.ContainsKey(cacheKey) && useCache)
            {
                LogHelper.Info(string.Format("Cache -> GetGlobalFilterData {0} cache hit", filter.Id));
                return (_globalFilterDataCache[cacheKey], MultiParamResultHttp.CreateSuccess());
            }

            // Read before any attempt, so ReportAuthOutcome receives the session id in effect when
            // sending even if it changes while retries run.
            var sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            var gotSuccess = false;
            var result = MultiParamResultExtensions.SuccessResult<FilterValues>();
            var ended = false;
            // Created once and shared by every attempt. The first request stores its trace id here
            // and each retry reuses it.
            var traceIdHolder = new TraceIdHolder();

            await Task.Run(() =>
            {
                Retry.DoWithRetry(
                    () =>
                    {
                        try
                        {
                            // Setting ended makes the continue predicate passed to DoWithRetry
                            // return false, so no further attempt starts after cancellation.
                            if (context.Cts.IsCancellationRequested)
                            {
                                ended = true;
                                return false;
                            }

                            // Settings are cloned so the trace value set below applies only to
                            // this request and leaves the shared AppContext settings unchanged.
                            var requestSetting = AppContext.RequestSettings.Clone();
                            if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                            {
                                requestSetting.RestRequestTraceFormat = traceIdHolder.TraceId;
                            }
                            var request = new RestRequestEx(AppContext.Urls.GetGlobalFilterValues(filter.Id), Method.PUT, requestSetting);
                            request.AddParameter(Utils.APPLICATION_JSON,
                                new JavaScriptSerializer().Serialize(new
                                {
                                    FiltersObj = globalFiltersObject.ToServerGlobalFilterObject2()
                                }),
                                ParameterType.RequestBody);
                            traceIdHolder.TraceId = request.TraceId;
                            // The success callback parses the body as a list of strings; the
                            // failure callback stores the response status, so a later failed
                            // attempt overwrites the status of an earlier one.
                            return AppContext.RestClient.Execute(request).AfterResponse(
                                (content) =>
                                {
                                    gotSuccess = true;
                                    result.Item2 = MultiParamResultHttp.CreateSuccess();
                                    var data = JsonUtils.Deserialize<List<string>>(content);
                                    result.Item1 = new FilterValues(null, filter, data, null, data);
                                    // The first stored result for a key is kept, except that a
                                    // forced refresh overwrites the cached entry with fresh data.
                                    if (!_globalFilterDataCache.ContainsKey(cacheKey) || !useCache)
                                    {
                                        _globalFilterDataCache[cacheKey] = result.Item1;
                                    }
                                }, (res) => { result.Item2 = res; });
                        }
                        catch (Exception e)
                        {
                            // A thrown error becomes the returned status instead of escaping the
                            // retry loop.
                            result.Item2 = e.ToMultiParamResultHttp();
                            e.LogExceptionError("GetGlobalFilterData");
                        }
                        return false;
                    },
                    DateUtils.Zero,
                    _maxRetriesForSecond,
                    (idx) => !ended,
                    (attempt) => TimeSpan.FromSeconds(1)
                );
            });

            // Called once after all attempts, with whether any attempt succeeded and the last
            // recorded status.
            ReportAuthOutcome(gotSuccess, result.Item2, sessionIdAtSend);
            return result;
        }

        /// <summary>
        /// Loads one filter's schema by GET and decodes it, with the same cache and retry pattern
        /// as GetGlobalFilterData but with a delay that grows with the attempt number, for example
        /// 3 seconds before attempt 3.
        /// </summary>
        public async Task<(GlobalFilter, MultiParamResultHttp)> GetGlobalFilter(ICallContext context, int id, bool useCache)
        {
            if (_globalFiltersSchemaCache.ContainsKey(id) && useCache)
            {
                LogHelper.Info(string.Format("Cache -> GlobalFilter {0} cache hit", id));
                return (_globalFiltersSchemaCache[id], MultiParamResultHttp.CreateSuccess());
            }

            var sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            var gotSuccess = false;
            (GlobalFilter, MultiParamResultHttp) result = (null, MultiParamResultHttp.CreateSuccess());
            var ended = false;
            await Task.Run(() =>
            {
                var traceIdHolder = new TraceIdHolder();
                Retry.DoWithRetry(
                    () =>
                    {
                        try
                        {
                            if (context.Cts.IsCancellationRequested)
                            {
                                ended = true;
                                return false;
                            }

                            // Without URLs the attempt sends nothing and leaves the result
                            // unchanged.
                            if (AppContext.Urls == null)
                            {
                                return false;
                            }
                            var requestSetting = AppContext.RequestSettings.Clone();
                            if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                            {
                                requestSetting.RestRequestTraceFormat = traceIdHolder.TraceId;
                            }
                            var request = new RestRequestEx(AppContext.Urls.GetGlobalFilter(id), Method.GET, requestSetting);
                            traceIdHolder.TraceId = request.TraceId;
                            return AppContext.RestClient.Execute(request).AfterResponse(
                                (content) =>
                                {
                                    gotSuccess = true;
                                    result.Item2 = MultiParamResultHttp.CreateSuccess();
                                    result.Item1 = JsonUtils.Deserialize<GlobalFilter>(content);
                                    // Decoding happens before caching, so cache hits return the
                                    // already decoded object.
                                    result.Item1.DoDecode();
                                    // As with the values cache, a fetch made with useCache false
                                    // overwrites the cached schema.
                                    if (!_globalFiltersSchemaCache.ContainsKey(id) || !useCache)
                                    {
                                        _globalFiltersSchemaCache[id] = result.Item1;
                                    }
                                }, (res) => { result.Item2 = res; });
                        }
                        catch (Exception e)
                        {
                            result.Item2 = e.ToMultiParamResultHttp();
                            e.LogExceptionError("GetGlobalFilter");
                        }
                        return false;
                    },
                    DateUtils.Zero,
                    _widgetLongTimeRetries,
                    (number) => !ended,
                    (attempt) => TimeSpan.FromSeconds(attempt));
            });

            ReportAuthOutcome(gotSuccess, result.Item2, sessionIdAtSend);
            return result;
        }

        /// <summary>
        /// Not cached here; the request and its error handling are left to GetByParam1 in the base
        /// class.
        /// </summary>
        public async Task<(GlobalFilterList, MultiParamResultHttp)> GetGlobalFilters(ICallContext context, List<int> ids)
        {
            return await GetByParam1<GlobalFilterList>(AppContext.Urls.GlobalFiltersByIds(ids), null, context, null, null, DataErrorType.GetGlobalFilters, "GenericAPIError", null, false, true);
        }

        /// <summary>
        /// Empties both caches, so the next call to either fetch method goes to the server whatever
        /// useCache says.
        /// </summary>
        public void DeleteAllCache()
        {
            _globalFiltersSchemaCache.Clear();
            _globalFilterDataCache.Clear();
        }

        /// <summary>
        /// Only the values cache is affected. Every entry whose key starts with the prefix built
        /// from the filter's global flag and id is removed, and schemas stay cached.
        /// </summary>
        public void DeleteFilterMemoryCache(FilterBase filter)
        {
            var filterKey = FilterBase.GenerateCacheKey(filter.IsGlobal, filter.Id);
            LogHelper.Info("Try to delete cache from filter " + filterKey);
            _globalFilterDataCache.RemoveStartsWith(filterKey);
        }
    }
}
