/*
 * Fetches table schemas and table data from the server and keeps the last full schema list in an
 * in-memory cache. GetTables without ids serves that cache when it has entries; otherwise it
 * fetches every schema, decodes it, binds templates and replaces the cache. GetTableData sends the
 * global filters, an end-of-day epoch limit and an optional date-picker value with retries. It
 * turns the response into processed data, records per-table performance and, on failure, registers
 * a warning at the table's start cell. GetTables with ids always calls the server and leaves the
 * cache alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Widgets;
using AddinAPI.Urls;
using Talvezo.DotNet.Models;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Date;
using Talvezo.DotNet.Utils.RestSharp;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using RestSharp;
using SyncInterfaces.Interfaces;

namespace AddinAPI.API
{
    public class TablesAPI : APIBase, ITablesAPI
    {
        private readonly TableUrls _urls;
        /// <summary>
        /// Holds the schemas from the last full fetch; an empty bag means nothing is cached.
        /// </summary>
        private readonly ConcurrentBag<WidgetSchema> _tablesCache = new ConcurrentBag<WidgetSchema>();

        public TablesAPI(IAppContext appContext, ControlObjects controlObjects, TableUrls urls) : base(appContext, controlObjects)
        {
            _urls = urls;
        }

        public WidgetSchemas GetTablesCache()
        {
            // Gives null rather than an empty wrapper when the bag is empty, so GetTables goes to
            // the server.
            return _tablesCache.Any() ? new WidgetSchemas(_tablesCache.ToList()) : null;
        }

        public async Task<(WidgetSchemas, MultiParamResultHttp)> GetTables(ICallContext context)
        {
            var cache = GetTablesCache();
            if (!cache.IsNullOrEmpty())
            {
                return cache.SuccessResult();
            }

            var result = await GetByParam1<WidgetSchemas>(_urls.AllTables, null, context);
            // The null checks skip decoding and binding when the fetch returned no schemas.
            result.Item1?.DoDecode();
            result.Item1?.BindTemplates(_controlObjects.TemplatesAPI);

            // Emptied right before the refill so schemas from earlier fetches do not pile up as
            // duplicates.
            DeleteTablesCache();

            _tablesCache.AddRange(result.Item1);
            return result;
        }

        public async Task<(WidgetProcessedData, MultiParamResultHttp)> GetTableData(ICallContext context, Widget table, FilterValuesList globalFilters, FilterValuesList widgetFilters, AnalyticsData analytics)
        {
            var ret = MultiParamResultExtensions.SuccessResult<WidgetProcessedData>();

            // Takes the last millisecond of today's local date, then adds the whole-hour part of
            // the local-minus-UTC difference. For example, at 14:30 local time with a +2h offset,
            // the result is 01:59:59.999 the next day. Minutes in the offset are dropped, so +5:30
            // adds only 5 hours.
            var cyclesPerDay = DateUtils.LocalNow().Date.AddDays(1).AddMilliseconds(-1).AddHours((DateUtils.LocalNow() - DateTime.UtcNow).Hours);
            var epochLimit = new DateTimeOffset(cyclesPerDay).ToUnixTimeSeconds();
            // Null when no date-picker value is set for this context.
            var datePickerValue = _controlObjects.DatePickerManager.IsDatePickerValueExists(context) ? _controlObjects.DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context) : (long?)null;
            // Built once, outside the retry function, so every attempt sends the same body; the
            // anonymous type's property names become the JSON keys.
            var requestContent = new JavaScriptSerializer().Serialize(new { table_filters = globalFilters.ToServerGlobalFilterObject(),  epochLimit, datePickerValue});

            // Any link in this chain may be null; the timing is then still measured but not
            // reported.
            var refreshAgg = _controlObjects.PerformanceManager?.GetLastSummary(context)?.Refresh?.ExTablesRefreshSummary;
            var tablePerfSummary = new ExTablePerformanceSummary
            {
                Id = table.SchemaId,
                Name = table.SchemaName,
            };

            tablePerfSummary.Start();
            // Registered before the request and again after it finishes, so the entry exists while
            // the call is running.
            refreshAgg?.AddOrUpdate(tablePerfSummary);

            // Captured by the local function, so later retries reuse the trace id that the first
            // attempt produced.
            var traceIdHolder = new TraceIdHolder();
            async Task<bool> Func()
            {
                var success = false;
                var requestSettings = AppContext.RequestSettings;

                // Cloned so that overriding the trace format does not change the shared request
                // settings.
                var clonedRequestSettings = requestSettings.Clone();
                if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                {
                    clonedRequestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                }

                var request = new RestRequestEx(analytics.BuildUrl(_urls.ExcelTableData(table.SchemaId)), RestSharp.Method.PUT, clonedRequestSettings);
                LogPayload(context, requestContent, $"extable_data_req_{table.SchemaId}.json");
                request.AddParameter(GeneralUtils.APPLICATION_JSON, requestContent, ParameterType.RequestBody);
                var restContext = new RestClientContextInfo()
                {
                    RetryOnBadGateWay = false
                };

                traceIdHolder.TraceId = request.TraceId;
                // This path downloads synchronously, ignores the cancellation token and sets
                // success without touching ret.Item2. Item2 therefore keeps its initial success
                // result.
                if (_controlObjects.AddinManager.HasFeatureFlag("enable_extable_get_data_streaming"))
                {
                    var responseByteArr = Rest.DownloadData(request);
                    var responseString = Encoding.UTF8.GetString(responseByteArr);
                    ret.Item1 = DataProcessingExtensions.ToDataTableAndUniqueValuesTableNew(context, (string)responseString, table.Schema, table.Schema.Values.IsNullOrEmpty() ? null : table.Schema.Values.FirstOrSelectedValue());
                    LogPayload(context, responseString, $"extable_data_res_{table.SchemaId}.json");
                    success = true;
                }
                else
                {
                    var response = await Rest.ExecuteTaskAsyncEx(request, context.Cts.Token, restContext);
                    // AfterResponse runs the first callback on success and stores the failure
                    // result through the second; its return value decides the retry.
                    success = response.AfterResponse(content =>
                        {
                            ret.Item2 = MultiParamResultHttp.CreateSuccess();
                            // Passes the schema's first-or-selected value, or null when the schema
                            // has no values.
                            ret.Item1 = DataProcessingExtensions.ToDataTableAndUniqueValuesTableNew(context, content, table.Schema, table.Schema.Values.IsNullOrEmpty() ? null : table.Schema.Values.FirstOrSelectedValue());
                            LogPayload(context, content, $"extable_data_res_{table.SchemaId}.json");
                            success = true;
                        },
                        res => { ret.Item2 = res; }, restContext);
                }
                return success;
            }
            // Retries the function one second apart, up to _defaultRetries times, until cancelled;
            // the last callback writes the attempt count into ret.Item2.
            await Retry.DoWithRetryAsync(Func, DateUtils.Seconds1, context.Cts.Token, _defaultRetries, null, null, tries => ret.Item2.NumOfTries = tries);
            tablePerfSummary.Stop();
            tablePerfSummary.Id = table.SchemaId;
            tablePerfSummary.NumOfApiTries = ret.Item2.NumOfTries;
            // Row and column counts are read from the table argument, not from the new response;
            // they are zero when any link is missing.
            tablePerfSummary.NumOfRows = table?.WidgetDataForTable?.Data?.Count ?? 0;
            tablePerfSummary.NumOfColumns = table?.WidgetDataForTable?.Fields?.Count ?? 0;
            tablePerfSummary.RequestSummary = ret.Item1?.WidgetDataForTable?.ApiPerformance?.Build(PerformanceSummaryLevel.WIDGET_DATA);
            refreshAgg?.AddOrUpdate(tablePerfSummary);

            // On failure, adds a LARGE_TABLE warning anchored at the table's start range; nothing
            // is added if that named range does not resolve.
            if (!ret.Item2.Success)
            {
                //add error
                var tableRange = context.RunningApp.App.AsExcelApp().GetCellByNamedRange(table.StartWidgetNamedRange);
                if (tableRange != null)
                {
                    // Type.Missing fills the optional COM parameters; only the A1 reference style
                    // is given.
                    var address = tableRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
                    var dataError = new DataError(DataErrorType.LARGE_TABLE, context.FilePath, table.SafeIdName(),
                        context.RunningApp.Sh.AsWorksheet().Name, address, "")
                    {
                        Severity = DataErrorSeverity.Warning,
                        Resolver = _controlObjects.DataErrorsTester.GetByName("LargeTable")
                    };
                    _controlObjects.DataErrorsAPI.Add(dataError);
                }
            }

            return ret;
        }

        
        public async Task<(WidgetSchemas, MultiParamResultHttp)> GetTables(ICallContext context, List<int> ids)
        {
            // Always hits the server; unlike the full fetch, it neither decodes the schemas nor
            // touches the cache.
            var result = await GetByParam1<WidgetSchemas>(_urls.TablesByIds(ids), null, context);
            result.Item1?.BindTemplates(_controlObjects.TemplatesAPI);
            LogPayload(context, result.Item1, "extable_schemas.json");
            return result;
        }

        public void DeleteTablesCache()
        {
            _tablesCache.ClearConcurrentBag();
        }

        public void DeleteAllCache()
        {
            // The schema cache is the only cache this class keeps.
            DeleteTablesCache();
        }
    }
}
