/*
 * Fetches template schemas and template-level results from the server, and keeps a shared cache of
 * the full template list. The parameterless GetSchemas serves from the cache when it holds
 * anything. Otherwise it downloads all templates, decodes them, initialises their fields and
 * refills the cache, which GetSchemasFromCache and GetSchemaFromCache then read.
 * GetTemplateDrillDownData posts the current filters and drill-down dimensions inside a retry
 * loop, turns the JSON "data" array into a table, and records a data error when the final result
 * failed. GetScanExecutionGraph makes one short-timeout request and reports each failure as null
 * instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using SyncInterfaces.Interfaces;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.WinUtils;
using static DotNetUtils.Retry;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using RestSharp;

using System.Web.Script.Serialization;

namespace AddinAPI.API
{
    public class TemplatesAPI : APIBase, ITemplatesAPI
    {
        /// <summary>
        /// Shared by every caller of this instance. An empty bag means "not loaded", so GetSchemas
        /// treats any content as a complete list, whatever its age.
        /// </summary>
        private readonly ConcurrentBag<TemplateTable> _templatesCache = new ConcurrentBag<TemplateTable>();

        private const int ExecutionGraphTimeoutMs = 3000;

        public TemplatesAPI(IAppContext appContext, ControlObjects controlObjects) : base(appContext, controlObjects)
        {
        }

        public async Task<(TemplateTable dataTable, MultiParamResultHttp algodata)> GetSchemaById(ICallContext context, int templateId)
        {
            return await GetByParam1<TemplateTable>(AppContext.Urls.GetTemplate(templateId), null, context);
        }

        /// <summary>
        /// Skeleton of the workbook-wide scan execution graph for template <paramref name="templateId"/>.
        /// Capped at 3s; a non-OK response, an overrun or an error yields null.
        /// </summary>
        public async Task<TableScanExecutionGraph> GetScanExecutionGraph(ICallContext context, int templateId)
        {
            try
            {
                var settings = AppContext.RequestSettings.Clone();
                var request = new RestRequestEx(AppContext.Urls.GetTemplateExecutionGraph(templateId), Method.GET, settings)
                {
                    Timeout = ExecutionGraphTimeoutMs
                };
                var response = await Rest.ExecuteTaskAsyncEx(request, context.Cts.Token);
                // Any status other than 200, including other 2xx codes, is logged at debug level
                // and reported as null.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    LogHelper.Debug($"GetScanExecutionGraph -> status={response.StatusCode}");
                    return null;
                }

                return JsonUtils.Deserialize<TableScanExecutionGraph>(response.Content);
            }
            catch (Exception ex)
            {
                // Exceptions, including deserialization errors, are only logged as warnings, so
                // callers must treat null as "no graph".
                ex.LogExceptionWarn("GetScanExecutionGraph");
                return null;
            }
        }

        public async Task<(TemplateTables dataTable, MultiParamResultHttp data)> GetSchemas(ICallContext context, List<int> ids)
        {
            return await GetByParam1<TemplateTables>(AppContext.Urls.TemplatesByIds(ids), null, context);
        }

        public async Task<(DrillDownModel dataTable, MultiParamResultHttp data)> GetTemplateDrillDownData(ICallContext context, int templateId, Val valuesColumn, List<FilterValues> filter, FilterValuesList globalFilters, List<DrillDownDimensions> drilldownFilter, AnalyticsData analytics)
        {
            // Captured before any request goes out, so ReportAuthOutcome receives the session that
            // was current when the call started, even if it changes during the retries.
            var sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            bool gotSuccess = false;
            (DrillDownModel dataTable, MultiParamResultHttp data) result = MultiParamResultExtensions.SuccessResult<DrillDownModel>();
            var requestSreialize = new JavaScriptSerializer();
            bool ended = false;
            // Carries the trace id across attempts. The first attempt stores the id its request
            // generated, and later attempts copy it into their settings, so every retry carries
            // the same trace id.
            var traceIdHolder = new TraceIdHolder();
            // Runs the blocking retry loop, which uses the synchronous RestClient.Execute, on a
            // pool thread instead of the caller's.
            await Task.Run(() =>
            {
                var firstInterval = DateUtils.Zero;
                // Further attempts are allowed only until cancellation or an exception sets ended.
                RetryCallback retryCallback = idx => { return !ended; };

                // The wait grows linearly with the attempt number; for example, attempt 3 waits 3
                // seconds.
                SleepPeriodCallback sleepPeriodCallback = attempt => TimeSpan.FromSeconds(attempt);

                // Writes the attempt count onto whatever result.data holds when the loop reports
                // it.
                OnFinishedCallback onFinished = tries => result.data.NumOfTries = tries;

                DoWithRetry(() =>
                {
                    try
                    {
                        // Checked at the start of each attempt. Setting ended also makes the retry
                        // callback refuse further attempts.
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        // Works on a clone, so the trace id set below stays off the shared
                        // AppContext.RequestSettings.
                        var settings = AppContext.RequestSettings.Clone();
                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            settings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }
                        var request = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, AppContext.Urls.GetTemplateDrillDown(templateId)), Method.POST, settings);
                        // The body carries the global filters and the widget filters merged with
                        // the drill-down dimensions. It also carries one group-by entry per
                        // dimension, taken from its first aggregator, so an empty drilldownFilter
                        // gives an empty groupBy list.
                        var packet = new
                        {
                            filters = globalFilters.ToServerGlobalFilterObject(),
                            values = filter.ToServerFilterObjects(drilldownFilter, true),
                            groupBy = drilldownFilter.Select(a => a.FirstAggregator()).ToList()
                        };
                        request.AddParameter(Utils.APPLICATION_JSON, requestSreialize.Serialize(packet), ParameterType.RequestBody);
                        LogPayload(context, request.Parameters, $"template_drilldown_req_{templateId}.json");
                        traceIdHolder.TraceId = request.TraceId;
                        // The first callback handles the response body and marks success. The
                        // second stores the result it is handed in result.data.
                        return AppContext.RestClient
                            .Execute(request)
                            .AfterResponse(content => {
                                gotSuccess = true;
                                result.data = MultiParamResultHttp.CreateSuccess();
                                result.dataTable = JsonUtils.Deserialize<DrillDownModel>(content);
                                result.dataTable.ValuesColumn = valuesColumn;
                                result.dataTable.TemplateId = templateId;
                                if (result.dataTable != null)
                                {
                                    if (!result.dataTable.Fields.IsNullOrEmpty())
                                    {
                                        // Since we added hash to avoid decoding problem on our backend
                                        result.dataTable.Fields.ForEach(a => a.DoDecode());
                                    }

                                    if (!result.dataTable.EmptyFields.IsNullOrEmpty())
                                    {
                                        // Since we added hash to avoid decoding problem on our backend
                                        result.dataTable.EmptyFields.ForEach(a => a.DoDecode());
                                    }
                                }

                                LogPayload(context, content, $"template_drilldown_res_{templateId}.json");
                                dynamic deserialized = JsonConvert.DeserializeObject(content);
                                JArray arr = null;
                                // A missing "data" property interpolates to an empty string, so
                                // arr stays null and the result is marked empty instead of being
                                // parsed.
                                var toparse = $"{deserialized["data"]}";
                                if (!toparse.IsNullOrWhiteSpace())
                                {
                                    arr = JArray.Parse(toparse);
                                }

                                if (arr == null || (result.dataTable != null && arr.Count == 0))
                                {
                                    result.dataTable.IsEmpty = true;
                                    return;
                                }

                                if (result.dataTable != null)
                                {
                                    // Builds the table from the raw rows, using the decoded fields
                                    // and the value column's name, type and aggregator.
                                    result.dataTable.DT = context.ToDataTableForDrillDown(arr, result.dataTable.Fields, valuesColumn.Name, valuesColumn.Type, valuesColumn.Aggregator);
                                }
                            }, res =>
                            {
                                result.data = res;
                            });
                    }
                    catch (Exception e)
                    {
                        result.data = e.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(e, "GetTemplateDrillDownData");
                        // An exception ends the loop at once; it is not retried.
                        ended = true;
                    }

                    return false;
                }, firstInterval, _widgetLongTimeRetries, retryCallback, sleepPeriodCallback, onFinished);
            });
            // Reported whether or not any attempt succeeded. gotSuccess is true only if a response
            // body reached the success callback.
            ReportAuthOutcome(gotSuccess, result.data, sessionIdAtSend);
            // A failure is logged as an informational data error keyed by the context's file path
            // and the template id, with the generic API error resolver attached.
            if (!result.data.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.ONLY_INFO, context.FilePath, templateId.ToString(), result.data)
                {
                    Resolver = _controlObjects.DataErrorsTester.GetByName("GenericAPIError")
                }
                );
            }

            return result;
        }

        /// <summary>
        /// Gets user templates from web service..
        /// </summary>
        public async Task<(TemplateTables dataTable, MultiParamResultHttp data)> GetSchemas(ICallContext context)
        {
            // Any cached templates short-circuit the request, so the same list is served until
            // DeleteCache empties the bag.
            var ret = GetSchemasFromCache();
            if (!ret.IsNullOrEmpty())
            {
                return MultiParamResultExtensions.SuccessResult(ret);
            }

            (TemplateTables dataTable, MultiParamResultHttp data) result = await GetByParam1<TemplateTables>(AppContext.Urls.AllTemplates, null, context);
            // Decoding and field initialisation happen before caching, so entries read back from
            // the cache are already decoded.
            result.dataTable?.DoDecode();
            result.dataTable?.InitTemplateFields();

            if (result.dataTable != null)
            {
                // Clearing first makes this a replacement rather than an append, so templates that
                // a concurrent load added meanwhile are not duplicated.
                DeleteCache();
                _templatesCache.AddRange(result.dataTable);
            }

            return result;
        }

        public TemplateTables GetSchemasFromCache()
        {
            if (_templatesCache.Any())
            {
                LogHelper.Debug("Cache -> GetTemplatesFromCache cache hit");
                // Wraps the bag's current items in a new TemplateTables. A ConcurrentBag does not
                // guarantee enumeration order.
                return new TemplateTables(_templatesCache);
            }
            return null;
        }

        public TemplateTable GetSchemaFromCache(int id)
        {
            // Linear scan: with duplicate ids, whichever entry the bag enumerates first wins. A
            // miss, including on an empty cache, returns null and does not fetch.
            foreach (TemplateTable t in _templatesCache)
            {
                if (t.Id == id)
                    return t;
            }
            return null;
        }

        public void DeleteCache()
        {
            // An empty bag makes the next GetSchemas call download the list again.
            _templatesCache.ClearConcurrentBag();
        }
    }
}
