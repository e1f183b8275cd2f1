/*
 * Handles agent.clear_filters: Do reads the refresh flag and hands off to DoAsync, which refuses
 * to act while the add-in is refreshing or loading, resets the global filter storage, then either
 * marks a full refresh as needed or awaits a schema-and-data refresh. Every outcome is written to
 * context.Agent.Result rather than thrown, as an object with cleared, an optional refreshed flag,
 * a warning or error text, and an empty details array. Exceptions are logged by type name only.
 */
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Agent
{
    //  agent.clear_filters — resets the add-in's global filters to their defaults and, unless refresh:false,
    //  refreshes schemas and data so the workbook reflects the reset filters.
    [MenuHandler(Names = new[] { "agent.clear_filters" })]
    public class ClearFiltersCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context) => null;
        public override string GetLabel(ICallContext context) => "agent.clear_filters";

        public override Task Do(ICallContext context)
        {
            // A missing refresh parameter defaults to true, so a caller must pass false explicitly
            // to defer the refresh.
            bool refresh = AgentParams.OptionalBool(context, "refresh", true);
            return DoAsync(context, refresh);
        }

        private async Task DoAsync(ICallContext context, bool refresh)
        {
            // guard before mutating: do nothing while a refresh or load is in progress
            if (IsRunningOrLoading(context, false))
            {
                Fail(context, "the add-in is busy (refreshing or loading); retry shortly");
                return;
            }
            try
            {
                Ctrl.WP.GlobalFilterStorage.ResetFiltersValues(context);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, and the caller gets a fixed message
                // rather than ex.Message.
                LogHelper.Error("agent.clear_filters - " + ex.GetType().Name);
                Fail(context, "could not clear the global filters");
                return;
            }

            if (!refresh)
            {
                // the stored filters are ahead of the workbook until the next full refresh
                Ctrl.WP.SetFullRefreshNeeded(context, true);
                context.Agent.Result = new
                {
                    cleared = true,
                    refreshed = false,
                    warning = "refresh was skipped (refresh:false) — the change is stored but values are not recalculated yet; run refresh_ribbon once when you have finished this batch of filter changes",
                    details = new object[0]
                };
                return;
            }

            // refresh schemas and data so the cleared filters take effect
            bool done;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the Result assignment
                // below runs on the same context that started the refresh.
                done = await Ctrl.WP.RefreshSchemasAndData(context).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LogHelper.Error("agent.clear_filters refresh - " + ex.GetType().Name);
                // A refresh that throws is treated like one that returned false: the filters stay
                // cleared and the result carries a stale-values warning instead of an error.
                done = false;
            }

            context.Agent.Result = done
                ? new { cleared = true, refreshed = true, details = new object[0] }
                : (object)new
                {
                    cleared = true,
                    refreshed = false,
                    warning = "the change was applied but the refresh did not complete — values may be stale, so re-read anything you rely on",
                    details = new object[0]
                };
        }

        private static void Fail(ICallContext context, string error)
        {
            context.Agent.Result = new { cleared = false, error, details = new object[0] };
        }
    }
}
