/*
 * Downloads table widget schemas and table data from a server over REST and keeps the full schema
 * list in an in-memory cache. The all-tables GetTables call answers from the cache when it holds
 * anything; otherwise it downloads, decodes and binds templates, then replaces the cache.
 * GetTableData serializes filters and workbook inputs into a PUT body and sends it with retries.
 * It records a performance summary for the table and reports the auth outcome, and on failure it
 * adds a warning data error at the table's start cell.
 */
using AddinAPI.Urls;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using RestSharp;
using SyncInterfaces.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace AddinAPI.API
{
    public class TablesAPI : APIBase, ITablesAPI
    {
        readonly TableUrls _urls;
        /// <summary>
        /// Shared by GetTablesCache, the all-tables GetTables and DeleteTablesCache; the ID-based
        /// GetTables neither reads nor fills it.
        /// </summary>
        private readonly ConcurrentBag<WidgetSchema> _tablesCache = new ConcurrentBag<WidgetSchema>();

        public TablesAPI(IAppContext appContext, ControlObjects controlObjects, TableUrls urls) : base(appContext, controlObjects)
        {
            _urls = urls;
        }

        public WidgetSchemas GetTablesCache()
        {
            // Returns null rather than an empty collection, so GetTables' IsNullOrEmpty check
            // sends it to the server.
            if (!_tablesCache.Any())
                return null;

            return new WidgetSchemas(_tablesCache.ToList());
        }

        public async Task<(WidgetSchemas, MultiParamResultHttp)> GetTables(ICallContext context)
        {
            var res = GetTablesCache();
            // A cache hit is wrapped as a success result and makes no network call.
            if (!res.IsNullOrEmpty())
                return res.SuccessResult();
            
            var result = await GetByParam1<WidgetSchemas>(_urls.AllTables, null, context);

            result.Item1?.DoDecode(); // decoding the data in case it was encoded
            result.Item1?.BindTemplates(_controlObjects.TemplatesAPI);

            // Clearing before AddRange keeps a repeated download from leaving duplicate schemas in
            // the bag.
            DeleteTablesCache();
            _tablesCache.AddRange(result.Item1);

            return result;
        }

        // Gets the data
        public async Task<(WidgetProcessedData, MultiParamResultHttp)> GetTableData(ICallContext context, Widget table,
            FilterValuesList globalFilters, FilterValuesList widgetFilters, AnalyticsData analytics)
        {
            string userId = AppContext?.ConfigSettings?.SessionId;
            var result = MultiParamResultExtensions.SuccessResult<WidgetProcessedData>();
            // Takes the end of today's local date (23:59:59.999) and adds only the whole-hour part
            // of the local-minus-UTC difference, so a +5:30 offset adds 5 hours; ToUnixTimeSeconds
            // then drops the milliseconds.
            var epochTimeNowInSeconds = new DateTimeOffset(DateUtils.LocalNow().Date.AddDays(1).AddMilliseconds(-1).AddHours((DateUtils.LocalNow() - DateTime.UtcNow).Hours)).ToUnixTimeSeconds();
            var d = _controlObjects.GetWorkbookRequestInputs(context);
            var referenceDate = d.ReferenceDate;
            var currencyCode = d.CurrencyCode;
            object requestContent;
            // The currencyCode property is left out of the JSON entirely when there is no
            // currency, instead of being sent as null.
            if (currencyCode != null)
            {
                requestContent = new
                {
                    globalFilters = globalFilters.ToServerGlobalFilterObject(),
                    epochTimeNow = epochTimeNowInSeconds,
                    referenceDate = referenceDate,
                    currencyCode = currencyCode
                };
            }
            else
            {
                requestContent = new
                {
                    globalFilters = globalFilters.ToServerGlobalFilterObject(),
                    epochTimeNow = epochTimeNowInSeconds,
                    referenceDate = referenceDate
                };
            }
            // Serialized once, so every retry attempt sends the same body.
            string data = new System.Web.Script.Serialization.JavaScriptSerializer()
                .Serialize(requestContent);

            var summary = _controlObjects.PerformanceManager?.GetLastSummary(context);
            var exTableRefreshSummaryAggregate = summary?.Refresh?.ExTablesRefreshSummary;
            ExTablePerformanceSummary exTablePerformanceSummary = new ExTablePerformanceSummary { Id = table.SchemaId, Name = table.SchemaName };
            // Started and registered before the request, then updated again after Stop with the
            // final figures.
            exTablePerformanceSummary.Start();
            exTableRefreshSummaryAggregate?.AddOrUpdate(exTablePerformanceSummary);

            bool gotSuccess = false;
            // Carries the first attempt's trace ID into later attempts, so all retries of this
            // call share one trace.
            var traceIdHolder = new TraceIdHolder();
            await Retry.DoWithRetryAsync(async () => {
                bool success = false;

                // A clone per attempt keeps the trace-format change out of the shared AppContext
                // settings.
                var requestSettings = AppContext.RequestSettings.Clone();
                if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                    requestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;

                var request = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, _urls.ExcelTableData(table.SchemaId)), Method.PUT, requestSettings);
                LogPayload(context, data, $"extable_data_req_{table.SchemaId}.json");
                request.AddParameter(Utils.APPLICATION_JSON, data, ParameterType.RequestBody);

                var extra = new RestClientContextInfo {RetryOnBadGateWay = false};
                traceIdHolder.TraceId = request.TraceId;

                // The streaming path reads the raw bytes as UTF-8 and marks success without
                // checking a status in this code, leaving result.Item2 as the initial success
                // result.
                if (_controlObjects.AddinManager.HasFeatureFlag("enable_extable_get_data_streaming"))
                {
                    var rawResponse = Rest.DownloadData(request);
                    var content = System.Text.Encoding.UTF8.GetString(rawResponse);

                    result.Item1 = context.ToDataTableAndUniqueValuesTableNew(content, table.Schema,
                        table.Schema.Values.IsNullOrEmpty() ? null : table.Schema.Values.FirstOrSelectedValue());
                    LogPayload(context, content, $"extable_data_res_{table.SchemaId}.json");

                    gotSuccess = true;
                    success = true;
                } 
                else
                {
                    // On a response, the success callback fills the result and sets gotSuccess;
                    // otherwise the failure callback stores the HTTP result in Item2 for the
                    // checks below.
                    success = (await Rest.ExecuteTaskAsyncEx(request, context.Cts.Token, extra))
                        .AfterResponse(content =>
                        {
                            gotSuccess = true;
                            result.Item2 = MultiParamResultHttp.CreateSuccess();
                            result.Item1 = context.ToDataTableAndUniqueValuesTableNew(content, table.Schema,
                                table.Schema.Values.IsNullOrEmpty() ? null : table.Schema.Values.FirstOrSelectedValue());
                            LogPayload(context, content, $"extable_data_res_{table.SchemaId}.json");
                            success = true;
                        }, res => { result.Item2 = res; }, null, extra);
                }

                // Returning false asks Retry for another attempt, up to _defaultRetries;
                // onFinished stores the attempt count in Item2.
                return success;

            }, DateUtils.Seconds1, context.Cts.Token, _defaultRetries,
                onFinished: tries => result.Item2.NumOfTries = tries);
            
            exTablePerformanceSummary.Stop();
            exTablePerformanceSummary.Id = table.SchemaId;
            exTablePerformanceSummary.NumOfApiTries = result.Item2.NumOfTries;
            // Row and column counts come from the table passed in, while RequestSummary comes from
            // the newly built result.
            exTablePerformanceSummary.NumOfRows = table?.WidgetDataForTable?.Data?.Count ?? 0;
            exTablePerformanceSummary.NumOfColumns = table?.WidgetDataForTable?.Fields?.Count ?? 0;
            exTablePerformanceSummary.RequestSummary = result.Item1?.WidgetDataForTable?.ApiPerformance?.Build();
            exTableRefreshSummaryAggregate?.AddOrUpdate(exTablePerformanceSummary);

            // gotSuccess is true if any attempt got a usable response, even when earlier attempts
            // failed.
            ReportAuthOutcome(gotSuccess, result.Item2, userId);

            // Any failed request is reported as a TableSizeLimit warning, and only when the
            // table's start named range still resolves to a cell.
            if (!result.Item2.Success)
            {
                var range = context.RunningApp.App.AsExcelApp().GetCellByNamedRange(table.StartWidgetNamedRange);
                if (range != null)
                {
                    // Gets the cell address in A1 style for the error message.
                    string addressName = range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                    var error = new DataError(DataErrorType.TableSizeLimit, context.FilePath, table.SafeIdName(),
                        context.RunningApp.Sh.AsWorksheet().Name, addressName, "")
                        {
                            Severity = DataErrorSeverity.Warning,
                            Resolver = _controlObjects.DataErrorsTester.GetByName("LargeTable")
                        };
                    _controlObjects.DataErrorsAPI.Add(error);
                }
            }

            return result;
        }

        // Download the widget schemas by ID
        public async Task<(WidgetSchemas, MultiParamResultHttp)> GetTables(ICallContext context, List<int> ids)
        {
            // Bypasses the cache and, unlike the all-tables path, does not decode the schemas
            // before binding templates.
            var result = await GetByParam1<WidgetSchemas>(_urls.TablesByIds(ids), null, context);

            result.Item1?.BindTemplates(_controlObjects.TemplatesAPI);

            LogPayload(context, result.Item1, "extable_schemas.json");
            return result;
        }

        // Delete the cache of widget schemas
        public void DeleteTablesCache()
        {
            _tablesCache.ClearConcurrentBag();
        }

        /// <summary>
        /// The schema list is the only cache this class holds, so clearing everything means
        /// clearing it.
        /// </summary>
        public void DeleteAllCache()
        {
            DeleteTablesCache();
        }
    }
}
