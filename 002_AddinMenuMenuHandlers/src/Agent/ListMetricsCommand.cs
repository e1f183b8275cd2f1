using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using AddinMenu;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Every metric in the user's model, paged. Each one carries the name
    /// to use for it: the user's own stored name when the workbook holds
    /// one, otherwise a token derived from the catalog name.
    /// </summary>
    [MenuHandler(Names = new string[] { "agent.list_metrics" })]
    public class ListMetricsCommand : MenuHandlerBase
    {
        private const int DefaultPageSize = 20;
        private const int MaxPageSize = 100;

        public override Bitmap GetBitmap(ICallContext context) => null;

        public override string GetLabel(ICallContext context)
            => "agent.list_metrics";

        public override async Task Do(ICallContext context)
        {
            var page = System.Math.Max(
                1, AgentParams.OptionalInt(context, "page", 1));
            // Page size is held to 1..100, so pageCount below never divides by zero and one reply
            // stays bounded.
            var pageSize = System.Math.Min(MaxPageSize, System.Math.Max(
                1, AgentParams.OptionalInt(context, "pageSize",
                    DefaultPageSize)));

            // Hard kill switch first, cheapest check before the network
            // round-trip: refuse when the functions feature is not enabled.
            if (!ExcelExtensions.FeatureFlags.MetricFeatureFlags
                    .IsExcelFunctionsEnabled)
            {
                // The refusal keeps the same shape as a success, with page echoed and error set,
                // so callers read one layout.
                context.Agent.Result = Failed(page, pageSize,
                    MetricInsertResult.Refused(
                        MetricInsertRefusal.NotEnabled).Message);
                return;
            }

            (WidgetSchemas Schemas,
                DotNetUtils.MultiParamResultHttp Result) =
                await Ctrl.FunctionsAPI.GetMetrics(context)
                    .ConfigureAwait(false);

            // null (request errored / not-success) is a real backend
            // failure — distinct from an empty but successful catalog;
            // surface it instead of silently returning zero metrics.
            if (Schemas == null || Result == null || !Result.Success)
            {
                // Any of a missing catalog, missing result or unsuccessful result is reported as
                // an error, never as zero metrics.
                context.Agent.Result = Failed(page, pageSize,
                    "could not fetch the metric catalog; retry, this is " +
                    "not an empty catalog");
                return;
            }

            // Null when no widget store is available; StoredName then yields null and every metric
            // falls back to the derived token.
            var inWorkbook = (Ctrl.WP?.Widgets)?.For(context);

            // Blank or whitespace names are skipped here, stricter than the functions list, so
            // FromDisplayName never gets a blank name.
            var all = (Schemas ?? new WidgetSchemas())
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name))
                .Select(s => new
                {
                    id = s.Id,
                    name = s.Name,
                    // The user's own stored name wins over the token
                    // derived from the catalog name.
                    suggested_name = StoredName(inWorkbook, s.Id)
                        ?? MetricNameToken.FromDisplayName(s.Name)
                })
                .ToList();

            var total = all.Count;
            // Same paging as the functions list: 45 metrics at 20 per page is 3 pages, and a page
            // past the end returns no items.
            var pageCount = (int)System.Math.Ceiling(total / (double)pageSize);
            var items = page > pageCount
                ? all.Take(0).ToList()
                : all.Skip((page - 1) * pageSize).Take(pageSize).ToList();

            // error is set explicitly to null so a success carries the same fields as a failure.
            context.Agent.Result = new
            {
                total,
                page,
                page_size = pageSize,
                page_count = pageCount,
                returned = items.Count,
                items,
                error = (string)null
            };
        }

        // The name stored in the workbook for this metric, or null when
        // there is none (or it is blank).
        private static string StoredName(Widgets inWorkbook, int metricId)
        {
            // The lookup key is built from the metric id with a second argument of 0, and only
            // widgets of the Metric kind are matched.
            var name = inWorkbook?.GetWidgetByKey(
                AddinInterfaces.Models.Widgets.WidgetBaseInfo.BuildWidgetKey(
                    metricId, 0),
                Talvezo.DotNet.ServerModels.WidgetKind.Metric)?.Config
                ?.WidgetName;
            // Whitespace-only names count as absent so the caller's fallback to the derived token
            // applies.
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        // success=false carries `error`... an agent must never read a
        // failed fetch as "the user has no metrics at all".
        private static object Failed(int page, int pageSize, string error)
            => new
            {
                total = 0,
                page,
                page_size = pageSize,
                page_count = 0,
                returned = 0,
                items = (object)null,
                error
            };
    }
}
