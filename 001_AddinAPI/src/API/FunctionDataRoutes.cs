/*
 * Builds the URLs for function widget data, drill-down and CSV export by passing calls through to
 * the injected Urls object, and turns a failed HTTP response into the name of an error resolver.
 * Only responses with a body are examined. For a 400, the body is read first as a queries map and
 * then as a list of query results, looking for DateAgg problems. For a 404, known error codes in
 * the body are matched. Anything else yields the generic name.
 */
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SyncInterfaces.Models;

namespace AddinAPI.API
{
    public class FunctionDataRoutes : IWidgetDataRoutes
    {
        private const string Generic = "GenericAPIError";
        private readonly SyncInterfaces.Models.Urls _urls;
        public FunctionDataRoutes(SyncInterfaces.Models.Urls urls) => _urls = urls;

        public string DataUrl(int widgetId, string cacheKey) => _urls.FunctionDataV2(widgetId, cacheKey);
        public string DrillDownUrl(int widgetId, string cacheKey) => _urls.GetFunctionDrillDownData(widgetId);
        public string DrillDownExportUrl(int widgetId, string cacheKey) => _urls.GetFunctionDrillDownExportToCsv(widgetId, cacheKey);

        public string ResolverNameFor(MultiParamResultHttp response)
        {
            // A null response or an empty body returns early, so the switch below never
            // dereferences a null response.
            if (string.IsNullOrEmpty(response?.Content)) return Generic;

            switch (response.HttpCode)
            {
                case HttpStatusCode.BadRequest:
                    // Any exception here falls to the catch and yields the generic name. That
                    // includes a parse failure, or First throwing on an empty parameter map.
                    try
                    {
                        var funcModel = JsonConvert.DeserializeObject<FunctionsModel>(response.Content);
                        if (funcModel?.Queries != null && funcModel.Queries.TryGetValue("0", out Dictionary<string, List<string>> paramDict))
                        {
                            // Only the first parameter of query "0" is inspected.
                            KeyValuePair<string, List<string>> param = paramDict.First();
                            if (param.Key == "DateAgg")
                                return "FunctionAggregation";
                        }

                        var queryResults = JsonConvert.DeserializeObject<FunctionsQueryResultsModel>(response.Content);
                        if (queryResults?.QueryResults != null)
                        {
                            foreach (var item in queryResults.QueryResults)
                            {
                                var msg = item.Error?.Msg;
                                // Worked cases: a message with DateAgg but without the
                                // default-field phrase gives FunctionAggregation. A message with
                                // the phrase and "invalid" gives FunctionAggregationTextField. A
                                // message with the phrase but no "invalid" moves on to the next
                                // item.
                                if (msg == null || !msg.Contains("DateAgg")) continue;
                                if (!msg.Contains("has no default aggregation date field"))
                                    return "FunctionAggregation";
                                if (msg.Contains("invalid"))
                                    return "FunctionAggregationTextField";
                            }
                        }

                        return Generic;
                    }
                    catch { return Generic; }

                case HttpStatusCode.NotFound:
                    // Any error code other than these two falls through to the generic name.
                    switch (FunctionsAPI.GetErrorCodeFromBody(response))
                    {
                        case "function_not_found":   return "FunctionDeleted";
                        case "schema_unavailable":   return "SchemaUnavailable";
                    }
                    return Generic;
            }

            return Generic;
        }
    }
}
