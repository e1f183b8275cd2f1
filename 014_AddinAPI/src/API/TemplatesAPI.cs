/*
 * Fetches template schemas and template drill-down data from the server over REST, and keeps the
 * full template list in an in-memory bag. GetSchemas without ids serves from that bag when it
 * holds anything; otherwise it downloads every template, decodes it, initialises its fields and
 * replaces the bag's contents. The id-based lookups always go to the server and do not touch the
 * bag. GetTemplateDrillDownData sends a PUT with the filters and axes inside a retry loop on a
 * worker thread. It turns the response's "data" array into a DataTable, and any failure is
 * recorded as an API data error.
 */
using System.Collections.Concurrent;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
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
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AddinAPI.API
{
    public class TemplatesAPI : APIBase, ITemplatesAPI
    {
        /// <summary>
        /// Holds only the result of the last full download, filled by GetSchemas after DeleteCache;
        /// a bag is unordered and does not reject duplicate ids.
        /// </summary>
        private readonly ConcurrentBag<TemplateTable> _templatesCache =
            new ConcurrentBag<TemplateTable>();


        public TemplatesAPI(IAppContext appContext, ControlObjects controlObjects) : base(appContext, controlObjects) { }

        /// <summary>
        /// Goes straight to the server for one template; unlike the full-list GetSchemas, no
        /// DoDecode or InitTemplateFields call is made on the result.
        /// </summary>
        public async Task<(TemplateTable, MultiParamResultHttp)> GetSchemaById(ICallContext context, int templateId)
        {
            return await GetByParam1<TemplateTable>(AppContext.Urls.GetTemplate(templateId), null, context,
                                                     null, null, DataErrorType.None, "GenericAPIError", null);
        }

        /// <summary>
        /// Fetches only the listed ids from the server, bypassing the cache, with the same generic
        /// error resolver as the other lookups.
        /// </summary>
        public async Task<(TemplateTables, MultiParamResultHttp)> GetSchemas(ICallContext context, List<int> ids)
        {
            return await GetByParam1<TemplateTables>(AppContext.Urls.TemplatesByIds(ids), null, context,
                                                     null, null, DataErrorType.None, "GenericAPIError", null);
        }

        /// <summary>
        /// The return tuple carries the model and the HTTP outcome; a failed outcome is also pushed
        /// to DataErrorsAPI before returning.
        /// </summary>
        public async Task<(DrillDownModel, MultiParamResultHttp)> GetTemplateDrillDownData(ICallContext context,
            int                                                                                templateId,
            Val                                                                                valuesColumn,
            List<FilterValues>                                                                 filter,
            FilterValuesList                                                                   globalFilters,
            List<DrillDownDimensions>                                                          drilldownFilter,
            AnalyticsData                                                                      analytics)
        {
            // Starts as a success result, so if the token is already cancelled at the first check,
            // the caller gets a success with no model.
            var result = MultiParamResultExtensions.SuccessResult<DrillDownModel>();
            // Captured by the attempt lambda and read by the retry predicate; it is set on
            // cancellation or on an exception.
            var ended          = false;
            // Carries the trace id of the first built request into later attempts, so every retry
            // reuses it as its trace format.
            var traceIdHolder  = new TraceIdHolder();
            // The retry loop is synchronous, so it runs on a pool thread and the caller only
            // awaits its completion.
            await Task.Run(() =>
                           {
                               // The arguments after the lambda are a zero start value, the widget
                               // retry count, a predicate that allows another attempt while ended
                               // is false, a delay of attempt-number seconds, and a callback that
                               // stores the try count on the result.
                               Talvezo.DotNet.Utils.Retry.DoWithRetry(() =>
                                           {
                                               try
                                               {
                                                   // Checked at the start of every attempt, so a
                                                   // cancellation between retries stops the next
                                                   // request from being sent.
                                                   if (context.Cts.IsCancellationRequested)
                                                   {
                                                       ended = true;
                                                       return false;
                                                   }

                                                   // The shared request settings are cloned so that
                                                   // setting the trace format for this call does not
                                                   // leak into other requests.
                                                   var rsS = AppContext.RequestSettings.Clone();
                                                   if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                                                   {
                                                       rsS.RestRequestTraceFormat = traceIdHolder.TraceId;
                                                   }

                                                   var request = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics,
                                                    AppContext.Urls.GetTemplateDrillDown(templateId)), Method.PUT, rsS);
                                                   //We always need to send drilldownFilter
                                                   var body = new
                                                              {
                                                                  GlobalFilter = globalFilters.ToServerGlobalFilterObject(false),
                                                                  Filter       = filter.ToServerFilterObjects(drilldownFilter, true),
                                                                  Axis         = drilldownFilter.Select(dimension => dimension.FirstAggregator()).ToList()
                                                              };
                                                   // The anonymous body is serialised to JSON and
                                                   // attached as the raw request body.
                                                   request.AddParameter(GeneralUtils.APPLICATION_JSON,
                                                                        new JavaScriptSerializer().Serialize(body),
                                                                        ParameterType.RequestBody);
                                                   LogPayload(context, request.Parameters,
                                                              $"template_drilldown_req_{templateId}.json");
                                                   // After the first attempt this just stores the same
                                                   // id again, because the settings were given that id
                                                   // as their trace format.
                                                   traceIdHolder.TraceId = request.TraceId;
                                                   return AppContext.RestClient.Execute(request).AfterResponse(
                                                            successAction: content =>
                                                                           {
                                                                               result.Item2 = MultiParamResultHttp.CreateSuccess();
                                                                               result.Item1 = content.Deserialize<DrillDownModel>();
                                                                               // The values column and template id are not in the
                                                                               // response, so they are copied from the arguments
                                                                               // onto the model.
                                                                               result.Item1.ValuesColumn = valuesColumn;
                                                                               result.Item1.TemplateId = templateId;
                                                                               if (result.Item1 != null)
                                                                               {
                                                                                   // Both axis lists are cast to List<Axis> to run
                                                                                   // DoDecode on each entry; empty or null lists are
                                                                                   // skipped.
                                                                                   if (!result.Item1.Fields.IsNullOrEmpty())
                                                                                   {
                                                                                       ((List<Axis>)result.Item1.Fields).ForEach(a => a.DoDecode());
                                                                                   }

                                                                                   if (!result.Item1.EmptyFields.IsNullOrEmpty())
                                                                                   {
                                                                                       ((List<Axis>)result.Item1.EmptyFields).ForEach(a => a.DoDecode());
                                                                                   }
                                                                               }

                                                                               LogPayload(context, content,
                                                                                          $"template_drilldown_res_{templateId}.json");
                                                                               // The raw content is parsed a second time, untyped,
                                                                               // to reach the "data" rows that the typed model does
                                                                               // not hold.
                                                                               dynamic parsed = JsonConvert.DeserializeObject(content);
                                                                               JArray table = null;
                                                                               string jsonData = parsed["data"].ToString();
                                                                               // Blank "data" text leaves table null, which the
                                                                               // next check treats as an empty result.
                                                                               if (!jsonData.IsNullOrWhiteSpace())
                                                                               {
                                                                                   table = JArray.Parse(jsonData);
                                                                               }

                                                                               // No table or zero rows marks the model empty;
                                                                               // otherwise the rows become a DataTable whose
                                                                               // columns come from Fields plus the values column's
                                                                               // name, type and aggregator.
                                                                               if (table == null || (result.Item1 != null && table.Count == 0))
                                                                               {
                                                                                   result.Item1.IsEmpty = true;
                                                                               }
                                                                               else if(result.Item1 != null)
                                                                               {
                                                                                   result.Item1.DT = DataProcessingExtensions.ToDataTableForDrillDown(context, (IEnumerable<JToken>)table,
                                                                                    (List<Axis>)result.Item1.Fields, valuesColumn.Name, valuesColumn.Type, valuesColumn.Aggregator);
                                                                               }
                                                                           },
                                                            timeoutOrForbiddenAction: res => { result.Item2 = res; });
                                               }
                                               catch (Exception e)
                                               {
                                                   // The exception becomes the HTTP result and sets
                                                   // ended, so no further attempt is made.
                                                   result.Item2 = e.ToMultiParamResultHttp();
                                                   e.LogExceptionError(nameof(GetTemplateDrillDownData));
                                                   ended = true;
                                               }

                                               // Every path of the lambda returns false, so whether
                                               // another attempt follows depends on the ended
                                               // predicate.
                                               return false;
                                           },
                                           DateUtils.Zero, _widgetLongTimeRetries, idx => !ended, attempt => TimeSpan.FromSeconds(attempt), tries => result.Item2.NumOfTries = tries);
                           });
            // Runs once after the loop finishes, recording the file path and template id with the
            // GenericAPIError resolver.
            if (!result.Item2.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.API, context.FilePath, templateId.ToString(),
                                                                result.Item2, null)
                                                  { Resolver = _controlObjects.DataErrorsTester.GetByName("GenericAPIError") });
            }

            return result;
        }

        public async Task<(TemplateTables, MultiParamResultHttp)> GetSchemas(ICallContext context)
        {
            // A cache hit returns at once with a fresh success result and makes no request.
            var cachedResult = GetSchemasFromCache();
            if (!cachedResult.IsNullOrEmpty())
            {
                return MultiParamResultExtensions.SuccessResult(cachedResult);
            }

            var result = await GetByParam1<TemplateTables>(AppContext.Urls.AllTemplates, null, context,
                                                           null, null, DataErrorType.None, "GenericAPIError", null);
            // Decoding and field initialisation run before caching, so cached entries are already
            // prepared for later callers.
            result.Item1?.DoDecode();
            result.Item1?.InitTemplateFields();
            if(result.Item1 != null)
            {
                // The old entries are cleared only once a new list has arrived, so a failed
                // download leaves the previous cache in place.
                DeleteCache();
                _templatesCache.AddRange(result.Item1);
            }

            return result;
        }

        /// <summary>
        /// Returns null instead of an empty collection when nothing is cached, and wraps the bag's
        /// current contents in a new TemplateTables on each hit.
        /// </summary>
        public TemplateTables GetSchemasFromCache()
        {
            if (!_templatesCache.Any())
            {
                return null;
            }

            LogHelper.Info("Cache -> GetTemplatesFromCache cache hit");
            return new TemplateTables(_templatesCache);
        }

        /// <summary>
        /// Linear scan that returns the first entry found with the id, or null when it is absent or
        /// the cache is empty; a bag gives no fixed order if ids repeat.
        /// </summary>
        public TemplateTable GetSchemaFromCache(int id)
        {
            foreach (var t in _templatesCache)
            {
                if (t.Id == id)
                {
                    return t;
                }
            }

            return null;
        }

        public void DeleteCache()
        {
            _templatesCache.ClearConcurrentBag();
        }
    }
}
