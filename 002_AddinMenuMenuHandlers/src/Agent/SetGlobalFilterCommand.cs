using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Filters;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// agent.set_global_filter — changes the values of a global filter that is already placed in the
    /// workbook, and reports the outcome to the agent through the structured Agent.Result.
    ///
    /// The stored global filter is loaded by id first; the workbook's stored copy then supplies the
    /// widget, schema, cached values and list settings, and only the values are replaced.
    /// With refresh:true the change goes through Filters.UpdateValues_Async (plus a silent functions
    /// refresh for new list-only filters); with refresh:false it is applied in memory, the filter
    /// events are raised, and the workbook is marked as needing a full refresh.
    /// </summary>
    [MenuHandler(Names = new[] { "agent.set_global_filter" })]
    public class SetGlobalFilterCommand : MenuHandlerBase
    {
        // Shared "applied but refresh failed" wording for every degraded result of this command.
        private const string DegradedApplyError =
            "the selection was applied in memory but the refresh did not complete — values may be stale and " +
            "the selection may not have been saved to the workbook";

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null; // automation command — no ribbon surface
        }

        public override string GetLabel(ICallContext context)
        {
            return "agent.set_global_filter";
        }

        public override Task Do(ICallContext context)
        {
            // filterId must parse as an int and values must be present before any workbook state
            // is touched; failures here throw instead of setting Agent.Result.
            var filterId = AgentParams.RequiredInt(context, "filterId");
            var valuesRaw = AgentParams.Required(context, "values");
            List<string> values;
            try
            {
                // Non-string JSON elements or malformed text raise JsonException, which is
                // rewrapped so the agent sees the expected shape.
                values = JsonConvert.DeserializeObject<List<string>>(valuesRaw);
            }
            catch (JsonException)
            {
                throw new AgentRequiredParamException("values", "expected a JSON string array, e.g. [\"Q1\",\"Q2\"]");
            }
            // The literal JSON null deserializes to a null list without throwing, so it gets the
            // same error as malformed input.
            if (values == null)
                throw new AgentRequiredParamException("values", "expected a JSON string array, e.g. [\"Q1\",\"Q2\"]");
            // Drop blank values up front; clearing a filter is a different command.
            values = values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
            // An array made only of blanks, such as ["", " "], ends up empty here and is refused
            // rather than treated as a clear.
            if (values.Count == 0)
                throw new AgentRequiredParamException("values", "expected at least one non-blank value; to clear a filter use agent.clear_filters");

            // Refresh defaults to true when the parameter is absent.
            var refresh = AgentParams.OptionalBool(context, "refresh", true);
            return DoAsync(context, filterId, values, refresh);
        }

        private async Task DoAsync(ICallContext context, int filterId, List<string> values, bool refresh)
        {
            // A mutation mid-refresh/mid-load is refused with a message.
            if (IsRunningOrLoading(context, false))
            {
                Fail(context, filterId, "the add-in is busy (refreshing or loading); retry shortly");
                return;
            }

            // The loading flag and ribbon invalidation are undone in finally, so every early
            // return below still clears the busy state.
            Ctrl.WP.SetFileLoading(context, true);
            Ctrl.UI?.InvalidateRibbon();
            // Stays null unless a publisher exists, so finally restores only a setting that was
            // actually read.
            bool? savedEnableFilterEvents = null;
            var publisher = Ctrl.FilterPublishEvents;
            try
            {
                // Load the stored global filter by id first; an unknown id is reported to the agent.
                var globalFilter = (await Ctrl.GlobalFiltersAPI.GetGlobalFilter(context, filterId, true).ConfigureAwait(true)).Item1;
                if (globalFilter == null)
                {
                    Fail(context, filterId, $"Global filter not found: {filterId}");
                    return;
                }

                // The workbook's own copy supplies the widget, schema and cached values.
                var existing = Ctrl.WP.GlobalFilterStorage.FindById(context.FilePath, filterId);
                if (existing == null)
                {
                    Fail(context, filterId, $"global filter is not in this workbook: {filterId} — place it first with agent.add_global_filter");
                    return;
                }
                if (existing.Filter == null)
                {
                    Fail(context, filterId, $"global filter {filterId} is stored without a schema; refresh the workbook and retry");
                    return;
                }

                // Everything except the values comes from the workbook copy; an absent IsExcluded
                // means included and an absent IsRestrictValues means restricted.
                var filterValues = new FilterValues(existing.Widget, existing.Filter, values,
                    existing.FilterWithValues, existing.AllCachedValues, existing.ListOnly, existing.IncludeNullValues,
                    existing.CreatedFromSplit, existing.IsExcluded ?? false, existing.IsRestrictValues ?? true);

                // One construction point for the applied results.
                object MakeResult(bool refreshed, string hint = null, string error = null)
                {
                    // Result values are read from filterValues, not the caller's list, so they
                    // reflect what the filter object holds after construction.
                    var filterName = existing.Filter?.Name;
                    var resultValues = filterValues.Values;
                    return hint != null
                        ? (object)new { filter_id = filterId, filter_name = filterName, applied = true, values = resultValues, refreshed, hint }
                        : (error != null
                            ? (object)new { filter_id = filterId, filter_name = filterName, applied = true, values = resultValues, refreshed, error }
                            : new { filter_id = filterId, filter_name = filterName, applied = true, values = resultValues, refreshed });
                }

                // Filter events stay enabled while the change is applied; the previous setting is
                // restored in finally.
                if (publisher != null)
                {
                    savedEnableFilterEvents = publisher.EnableFilterEvents;
                    publisher.EnableFilterEvents = true;
                }

                var result = false;
                try
                {
                    // With refresh:false the change is stored but no value refresh runs; the workbook
                    // is marked for a full refresh and the result carries the skipped hint.
                    if (!refresh)
                    {
                        // On this path a false return covers both cancellation and a missing
                        // publisher; either way the workbook is still marked for full refresh.
                        var applyResult = ApplyWithoutRefresh(context, publisher, existing, filterValues);

                        // Set even when the apply failed, so a later refresh picks up whatever
                        // ReInit already changed.
                        Ctrl.WP.SetFullRefreshNeeded(context, true);
                        context.Agent.Result = applyResult
                            ? MakeResult(refreshed: false,
                                hint: AgentFilterRefresh.SkippedHint)
                            : MakeResult(refreshed: false, error: DegradedApplyError);
                        return;
                    }

                    // The boolean from UpdateValues_Async is the base success flag; the functions
                    // refresh below can only lower it.
                    var isFree = await Ctrl.Filters.UpdateValues_Async(context, filterValues, true).ConfigureAwait(true);
                    result = isFree;
                    // The extra functions refresh runs only for new list-only filters and is
                    // skipped once cancellation is requested.
                    if (filterValues.Filter?.IsNewListOnly == true && context.Cts?.IsCancellationRequested != true)
                    {
                        // Clear the source bucket and run a silent functions refresh.
                        Ctrl.DataErrorsAPI?.ClearAllForSource(context.FilePath, AddinInterfaces.Models.Errors.DataErrorSource.FUNC);
                        if (Ctrl.FunctionsData != null)
                        {
                            // When FunctionsData is null the functions refresh is skipped and the
                            // result stays that of UpdateValues_Async.
                            var dataOk = await Ctrl.FunctionsData.RefreshData(context, false, false).ConfigureAwait(true);
                            result = isFree && dataOk;
                        }
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // Only the exception type is logged; the agent gets the degraded result.
                    LogHelper.Error("agent.set_global_filter apply - " + ex.GetType().Name);
                    // OperationCanceledException is excluded by the filter and propagates to the
                    // caller; finally still restores state.
                    context.Agent.Result = MakeResult(refreshed: false, error: DegradedApplyError);
                    return;
                }

                // A cancelled run is reported as degraded, not as success.
                var succeeded = result && (context.Cts == null || !context.Cts.IsCancellationRequested);
                // A run that returned true but was cancelled afterwards is still reported as
                // refreshed:false with the degraded error.
                context.Agent.Result = succeeded
                    ? MakeResult(refreshed: true)
                    : MakeResult(refreshed: false, error: DegradedApplyError);
            }
            finally
            {
                // Restored in finally so an exception or cancellation cannot leave filter events
                // forced on or the file marked as loading.
                Ctrl.WP.SetFileLoading(context, false);
                if (publisher != null && savedEnableFilterEvents.HasValue)
                    publisher.EnableFilterEvents = savedEnableFilterEvents.Value;
                Ctrl.UI?.InvalidateRibbon();
            }
        }


        /// <summary>
        /// Applies the new values to the stored filter without any refresh: ReInit, the cancellation
        /// check and RaiseFilterValuesChanged. Returns false when cancelled or when there is no
        /// publisher to raise the change on.
        /// </summary>
        private static bool ApplyWithoutRefresh(ICallContext context, IFilterEventsPublisher events,
            FilterValues existing, FilterValues filterValues)
        {
            // ReInit runs before the cancellation check, so a cancelled call may already have
            // changed the stored filter.
            existing.ReInit(filterValues);
            if (context.Cts?.IsCancellationRequested == true) return false;

            // Without a publisher no change event is raised, and this is reported as a failed
            // apply.
            if (events == null) return false;

            events.RaiseFilterValuesChanged(context, filterValues);
            return true;
        }

        /// <summary>
        /// Reports a validation failure through the structured Agent.Result.
        /// </summary>
        private static void Fail(ICallContext context, int filterId, string error)
        {
            // Failures carry no filter_name or values, only the id and the reason.
            context.Agent.Result = new { filter_id = filterId, applied = false, error };
        }
    }
}
