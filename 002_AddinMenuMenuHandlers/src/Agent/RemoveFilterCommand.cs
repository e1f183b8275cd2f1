/*
 * Handles the agent call that deletes a global filter by id and optionally refreshes the workbook.
 * Do reads the required filterId and an optional refresh flag, and DoAsync finds the filter in the
 * file's global filter storage, recalculates it, removes it and then refreshes or defers. Three
 * success answers differ: a deferred one with refreshAttempted = false and a note, a warning when
 * the refresh did not complete, and a plain refreshed = true. Busy, missing-filter and exception
 * paths answer with ok = false through Fail.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Filters;
using AddinAPI;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Removes a global filter from the workbook, then refreshes schemas and data.
    ///
    /// <para><c>refresh:false</c> stores the removal only and flags a full refresh as still needed;
    /// the answer states plainly that the refresh was skipped and the new values are not computed yet.</para>
    /// </summary>
    [MenuHandler(Names = new[] { "agent.remove_filter" })]
    public class RemoveFilterCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context) => null;
        public override string GetLabel(ICallContext context) => "agent.remove_filter";

        public override Task Do(ICallContext context)
        {
            var filterId = AgentParams.RequiredInt(context, "filterId");
            // An absent refresh parameter means true, so callers must pass false explicitly to
            // batch several filter changes.
            var refresh = AgentParams.OptionalBool(context, "refresh", true);
            return DoAsync(context, filterId, refresh);
        }

        private async Task DoAsync(ICallContext context, int filterId, bool refresh)
        {
            if (IsRunningOrLoading(context, false))
            {
                Fail(context, filterId, "the add-in is busy (refreshing or loading); retry shortly");
                return;
            }

            try
            {
                var storage = Ctrl.WP.GlobalFilterStorage;
                // Lookup is scoped to context.FilePath, so an id applied only in another workbook
                // counts as not found here.
                var cell = storage.FindById(context.FilePath, filterId);
                if (cell == null)
                {
                    Fail(context, filterId, $"global filter is not applied to this workbook: {filterId}");
                    return;
                }

                // Both calls use the cell found above, and RecalculateFilter runs while the filter
                // is still stored.
                storage.RecalculateFilter(context, cell.Filter);
                storage.RemoveFilter(context, filterId);

                // With refresh:false the removal is kept and the workbook is flagged for a full
                // refresh instead of recalculated now.
                if (!refresh)
                {
                    // The change is stored; a full refresh is still needed.
                    Ctrl.WP.SetFullRefreshNeeded(context, true);
                    context.Agent.Result = new
                    {
                        filterId = filterId,
                        deleted = true,
                        refreshAttempted = false,
                        refreshSkippedNote = "refresh was skipped (refresh:false) — the change is stored but values are not recalculated yet; run refresh_ribbon once when you have finished this batch of filter changes",
                        sources = new object[0],
                    };
                    // Returning here skips RefreshSchemasAndData entirely; the note tells the
                    // agent to run refresh_ribbon once after the batch.
                    return;
                }

                // Runs the same schema-and-data refresh as the table removal command.
                var refreshed = await Ctrl.WP.RefreshSchemasAndData(context, null).ConfigureAwait(true);

                // A false result keeps deleted = true, because the removal above has already been
                // applied.
                if (!refreshed)
                {
                    context.Agent.Result = new
                    {
                        filterId = filterId,
                        deleted = true,
                        refreshed = false,
                        warning = "the change was applied but the refresh did not complete — values may be stale, so re-read anything you rely on",
                        sources = new object[0],
                    };
                }
                else
                {
                    context.Agent.Result = new
                    {
                        filterId = filterId,
                        deleted = true,
                        refreshed = true,
                        sources = new object[0],
                    };
                }
            }
            catch (Exception ex)
            {
                // Log the exception type only, never the message.
                LogHelper.Error($"agent.remove_filter - {ex.GetType().Name}");
                // Reached only from exceptions inside the try; the error text stays generic
                // because the message is never logged.
                Fail(context, filterId, "remove failed");
            }
        }

        // Error shape uses ok = false, while the success answers use deleted.
        private static void Fail(ICallContext context, int filterId, string error)
        {
            context.Agent.Result = new { filterId, ok = false, error, sources = new object[0] };
        }
    }
}
