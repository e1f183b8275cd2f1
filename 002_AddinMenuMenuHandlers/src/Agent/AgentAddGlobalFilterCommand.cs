using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinMenu.MenuHandlers.Reports.Filters;
using DotNetUtils;
using ExcelExtensions;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Agent command adding a global filter BY ID to the workbook — the path for when the user already has a filter
    /// in mind and wants it placed. Params: filterId (int), refresh (bool, default true). Adds at the selected cell
    /// (the command's target-cell precondition) and refreshes the workbook so the control picks up a connection and
    /// its options; on failure the result carries error/message. Reports {filterId, filterName, added, refreshed}.
    /// Draw/refresh failures after the filter is stored are reported via refreshed=false.
    /// </summary>
    [MenuHandler(Names = new[] { "agent.add_global_filter" })]
    public class AgentAddGlobalFilterCommand : AddGlobalFilters
    {
        public override Bitmap GetBitmap(ICallContext context) => null;

        public override string GetLabel(ICallContext context) => "agent.add_global_filter";

        // Do stays synchronous, so a missing filterId throws straight to the caller, while later
        // failures become results set through Fail.
        public override Task Do(ICallContext context)
        {
            int filterId = AgentParams.RequiredInt(context, "filterId");
            bool refresh = AgentParams.OptionalBool(context, "refresh", true);
            return DoAsync(context, filterId, refresh);
        }

        private async Task DoAsync(ICallContext context, int filterId, bool refresh)
        {
            if (IsRunningOrLoading(context, false))
            {
                Fail(context, filterId, "the add-in is busy (refreshing or loading); retry shortly");
                return;
            }

            // This check is run after the busy check, so a busy add-in is reported as busy, not as
            // not enabled.
            if (!IsEnabled(context))
            {
                Fail(context, filterId, "global filters cannot be added to this workbook — it may be empty, a restricted split file, or you may not have permission");
                return;
            }

            // drawn at the active cell — the targetCell precondition.
            if (context.RunningApp?.Cell?.AsRange() == null)
            {
                Fail(context, filterId, "select a target cell first (agent.select_range) — the filter control is placed at the active cell");
                return;
            }

            GlobalFilter globalFilter;
            FilterValues filter;
            try
            {
                // Passing ConfigureAwait(true) keeps the continuation on the UI context, which the
                // drawing and ribbon calls below depend on.
                filter = await Ctrl.GlobalFilters.AddOrReplaceFilter(context, filterId, null, false).ConfigureAwait(true);
                globalFilter = filter?.Filter as GlobalFilter;
                // A null FilterValues, or a filter that is not a GlobalFilter, is reported as not
                // found.
                if (globalFilter == null)
                {
                    Fail(context, filterId, $"global filter not found: {filterId}");
                    return;
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged.
                LogHelper.Error($"agent.add_global_filter - {ex.GetType().Name}");
                Fail(context, filterId, "could not add the global filter");
                return;
            }

            // The filter is already stored and added to the workbook's filter list — a failure here must
            // not mark the whole operation (and thus the saved change) as failed.
            try
            {
                // From this point on a failure still reports added = true, because the filter is
                // already stored by AddOrReplaceFilter.
                BuildGlobalFilter(context, globalFilter, Color.BlueViolet);
                context.File.AddRibbonFilter(context, new RibbonGlobalFilter(filter));

                if (!refresh)
                {
                    // Skipping the refresh flags a full refresh, so the next refresh recalculates
                    // everything this batch of filter changes touched.
                    Ctrl.WP.SetFullRefreshNeeded(context, true);
                    context.Agent.Result = new
                    {
                        filterId,
                        filterName = globalFilter.Name,
                        added = true,
                        refreshed = false,
                        message = "refresh was skipped (refresh:false) — the change is stored but values are not recalculated yet; run refresh_ribbon once when you have finished this batch of filter changes",
                        sources = new object[0]
                    };
                    return;
                }

                // A false return means the filter is kept but values may be stale, and the agent
                // is told to re-read them instead of being told it failed.
                bool refreshed = await Ctrl.WP.RefreshSchemasAndData(context, null).ConfigureAwait(true);

                context.Agent.Result = refreshed
                    ? new { filterId, filterName = globalFilter.Name, added = true, refreshed = true, sources = new object[0] }
                    : (object)new
                    {
                        filterId,
                        filterName = globalFilter.Name,
                        added = true,
                        refreshed = false,
                        message = "the change was applied but the refresh did not complete — values may be stale, so re-read anything you rely on",
                        sources = new object[0]
                    };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"agent.add_global_filter render - {ex.GetType().Name}");
                // Drawing or refresh exceptions set refreshed = false and never an error field, so
                // a caller checking only error would take this as success.
                context.Agent.Result = new
                {
                    filterId,
                    filterName = globalFilter.Name,
                    added = true,
                    refreshed = false,
                    message = "the filter was stored but could not be drawn or refreshed",
                    sources = new object[0]
                };
            }
        }

        private static void Fail(ICallContext context, int filterId, string error) => context.Agent.Result = new { filterId, added = false, error, sources = new object[0] };
    }
}
