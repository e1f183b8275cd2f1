/*
 * Looks up the stored values of table, global and widget filters, and runs the whole refresh that
 * follows a change of filter values. UpdateValues_Async is the main path. It flushes accumulated
 * widget data and copies the new values into the stored filter through UpdateFilter. It then
 * refreshes dynamic ranges, reports and budgets, and runs two recalculation passes: tables first,
 * then functions with optional metrics. Each pass is wrapped in before and after filter-apply
 * events. Last, it raises FilterValuesChanged and requests data again for widgets still missing
 * values. ControlObjects must be assigned before any lookup, and the Raise methods publish only
 * while EnableFilterEvents is true.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.Models.Performance;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using DotNetUtils;
using ExcelExtensions;

namespace AddinManagers.Managers
{
    /// <summary>
    /// Serves as the filter lookup service, the filter event publisher and the subscriber surface
    /// at once, so the same event fields are used for all three roles.
    /// </summary>
    public class FiltersManager : IFilters, IFilterEventsPublisher, IFilterEventsSubscriber
    {
        /// <summary>
        /// The two names are the analytics event names: DoFilterValuesChangedAsync sends the list
        /// name when the values are ListOnly and the filter name otherwise.
        /// </summary>
        public FiltersManager(string filterAnalyticName, string listAnalyticName)
        {
            _filterAnalyticName = filterAnalyticName;
            _listAnalyticName = listAnalyticName;
        }

        /// <summary>
        /// Every method reaches its collaborators through this container without a null check, so
        /// it has to be set after construction and before the first call.
        /// </summary>
        public ControlObjects ControlObjects { get; set; }
        public IFilterStorage Storage { get; set; }
        private readonly string _filterAnalyticName;
        private readonly string _listAnalyticName;

        /// <summary>
        /// IsTable is tested before IsGlobal, so a table flag wins even when both are set; other
        /// filters are looked up in the custom filters of the widget. The result is null for null
        /// info or an unknown widget, and whatever FindById returns otherwise.
        /// </summary>
        public FilterValues GetFilter(string file, FilterBaseInfo filterInfo)
        {
            if (filterInfo == null)
            {
                return null;
            }

            FilterValues values = null;
            if (filterInfo.IsTable)
            {
                values = ControlObjects.TableFilters.FindById(file, filterInfo.Field);
            }
            else if (filterInfo.IsGlobal)
            {
                values = ControlObjects.GlobalFilters.FindById(file, filterInfo.Field);
            }
            else
            {
                LogHelper.Info($"DoWidgetFilter for {filterInfo.WidgetKey}");
                // Widgets are resolved per file, so the same key in another workbook is a
                // different widget.
                var widget = ControlObjects.WP.Widgets.For(file).GetWidgetByKey(filterInfo.WidgetKey);
                if (widget == null)
                {
                    LogHelper.Warn($"Widget key {filterInfo.WidgetKey} not found.");
                    return values; // returns null
                }

                values = widget.CustomWidgetFilters.FindById(filterInfo.Field);
            }

            return values;
        }

        /// <summary>
        /// Converts a filter object into a FilterBaseInfo and reuses the overload above. A
        /// TableFilter is tagged IsTable, which forces the table lookup; any other filter carries
        /// its own IsGlobal flag. In both cases the filter's KeyForFilterFunction is wrapped in the
        /// WidgetBaseInfo.
        /// </summary>
        public FilterValues GetFilter(string file, FilterBase filterBase)
        {
            if (filterBase is TableFilter)
            {
                var filterInfo = new FilterBaseInfo(
                    new WidgetBaseInfo(file, filterBase.KeyForFilterFunction, false, false),
                    filterBase.Id, false) { IsTable = true };
                return GetFilter(file, filterInfo);
            }

            var filterInfo2 = new FilterBaseInfo(
                new WidgetBaseInfo(file, filterBase.KeyForFilterFunction, false, false),
                filterBase.Id,
                filterBase.IsGlobal);
            return GetFilter(file, filterInfo2);
        }

        /// <summary>
        /// Global filters are recalculated by the global filter collection. Otherwise the
        /// caller-info cache is cleared first and the widget keyed by KeyForFilterFunction forces
        /// its function recalculations; a missing widget is skipped by the null-conditional call.
        /// </summary>
        public void ForceRecalculate(ICallContext context, IFilter filter)
        {
            if (filter.IsGlobal)
            {
                ControlObjects.GlobalFilters.RecalculateFilter(context, filter);
            }
            else
            {
                ControlObjects.CallerInfoProvider?.ClearCache();
                var widget = ControlObjects.WP.Widgets.For(context).GetWidgetByKey(filter.KeyForFilterFunction);
                widget?.ForceFunctionRecals(context.RunningApp, ControlObjects.NameRangesManager, false);
            }
        }

        /// <summary>
        /// Returns false only when newValues has no Filter. When no stored values exist for the
        /// filter it still returns true and changes nothing. Stored values are re-initialised only
        /// when forced or when HasDiff reports a change.
        /// </summary>
        protected bool UpdateFilter(ICallContext context, FilterValues newValues, bool forceUpdate = false)
        {
            var filter = newValues.Filter;
            if (filter == null)
            {
                LogHelper.Error($"Update values error-> filter not found");
                return false;
            }

            var filterValue = GetFilter(context.FilePath, filter);
            if (filterValue != null)
            {
                if (forceUpdate || filterValue.HasDiff(newValues))
                {
                    filterValue.ReInit(newValues);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false when any refresh step fails or reports failure. Exceptions inside the main
        /// try are logged and do not escape, so callers only see the boolean result.
        /// </summary>
        public async Task<bool> UpdateValues_Async(ICallContext callContext,
            FilterValues newValues, bool forceUpdate = false)
        {
            bool res = true;

            // Resumes on the UI synchronization context before widgets are touched. Every later
            // await that uses ConfigureAwait(false) is followed by this same await so the next
            // step runs back on that context.
            await ControlObjects.UI.SynchronizationContext;

            // Computed once for the whole update. It is true only for a global filter with the
            // Excel functions feature flag on, and it decides whether metric widgets are included
            // and whether unloaded metrics are fetched later.
            var selectsMetrics = SelectsMetrics(newValues.Filter, ExcelExtensions.FeatureFlags.MetricFeatureFlags.IsExcelFunctionsEnabled);
            try
            {
                // Flushes accumulated data of the affected non-table widgets while they still
                // reflect the old values. A failure is only logged, so the value update still goes
                // ahead.
                WidgetsForFilter(callContext, newValues, false, selectsMetrics).DumpAccumulatedData(ControlObjects);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"UpdateValues_Async->DumpAccumulatedData before updating values", null);
            }

            // This early return comes before ReturnZeroWhenMissingMode is switched on, so the
            // outer finally that switches it off is not needed on this path.
            if (!UpdateFilter(callContext, newValues, forceUpdate))
            {
                LogHelper.Error($"UpdateValues_Async -> failed for {newValues.SafeNameOrNull}");
                return false;
            }

            // When payload saving is requested, the payload directory is emptied before new data
            // is fetched.
            if (callContext.CallParams.SaveDataPayload)
            {
                ControlObjects.AppContext.PayloadDir.DeleteFilesFromDir();
            }

            try
            {
                // Set ReturnZeroWhenMissing flag
                ControlObjects.Functions?.ReturnZeroWhenMissingMode(true);

                // Dynamic ranges, reports and budgets each sit in their own try, so one failing
                // source marks the result false without stopping the others.
                try
                {
                    // Refresh other dependencies
                    if (ControlObjects.DynamicRangesData != null)
                    {
                        LogHelper.Info("UpdateValues_Async -> refresh data for dynamic tables.");
                        // The continuation may run off the UI thread because of
                        // ConfigureAwait(false), hence the return to the UI context on the next
                        // line.
                        await ControlObjects.DynamicRangesData.RefreshData(callContext, null).ConfigureAwait(false);
                        await ControlObjects.UI.SynchronizationContext;
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError($"UpdateValues_Async->UpdateDynamicRanges", null);
                    res = false;
                }

                try
                {
                    if (ControlObjects.ReportsManager != null)
                    {
                        LogHelper.Info("UpdateValues_Async -> refresh data for reports.");
                        // A false result from the reports refresh is treated like an exception:
                        // the overall result becomes false and processing continues.
                        if (!await ControlObjects.ReportsManager.RefreshReports(callContext, true, null).ConfigureAwait(false))
                        {
                            LogHelper.Warn("UpdateValues_Async -> reports refresh reported failure.");
                            res = false;
                        }

                        await ControlObjects.UI.SynchronizationContext;
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError($"UpdateValues_Async->UpdateReports", null);
                    res = false;
                }

                try
                {
                    if (ControlObjects.BudgetsManager != null)
                    {
                        LogHelper.Info("UpdateValues_Async -> refresh data for budgets.");
                        // The budgets refresh result is not inspected, so only an exception marks
                        // this step as failed.
                        await ControlObjects.BudgetsManager.RefreshBudgets(callContext, true, null).ConfigureAwait(false);

                        await ControlObjects.UI.SynchronizationContext;
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError($"UpdateValues_Async->UpdateBudgets", null);
                    res = false;
                }

                // Holds the exception of the tables pass so AfterFilterApply can be raised in the
                // finally before it is rethrown. ExceptionDispatchInfo keeps the original stack
                // trace, and the outer catch then logs it and skips the functions pass.
                Exception df = null;
                try
                {
                    // tables is true here, so WidgetsForFilter adds no metric widgets even when
                    // selectsMetrics is true.
                    var widgets = WidgetsForFilter(callContext, newValues, true, selectsMetrics);
                    // ListOnly changes only the recalc: widgets are recalculated without clearing
                    // their data. Otherwise data is cleaned and recalculated without the
                    // accumulated-data reload.
                    if (newValues.ListOnly)
                    {
                        ControlObjects.CallerInfoProvider.ClearCache();
                        widgets.ForceRecalc(callContext, true);
                    }
                    else
                    {
                        await CleanDataAndRecalc(callContext, widgets);
                    }

                    ControlObjects.GlobalEventsPublisher.RaiseBeforeFilterApply(callContext);
                    // This first pass uses the default track value, so the analytics event is sent
                    // once per update; the second pass passes false.
                    if (!await DoFilterValuesChangedAsync(callContext, widgets, newValues, true).ConfigureAwait(false))
                    {
                        LogHelper.Warn("UpdateValues_Async -> tables recalculation reported failure.");
                        res = false;
                    }

                    await ControlObjects.UI.SynchronizationContext;
                    if (ControlObjects.HighlightObjectsManager != null)
                    {
                        await ControlObjects.HighlightObjectsManager.RefreshHighlights(callContext);
                    }
                }
                catch (Exception ex)
                {
                    df = ex;
                }
                finally
                {
                    await ControlObjects.UI.SynchronizationContext;
                    ControlObjects.GlobalEventsPublisher.RaiseAfterFilterApply(callContext);
                    if (df != null)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(df).Throw();
                    }
                }

                // Second pass, for function and metric widgets. Its finally raises
                // AfterFilterApply on the UI context even when cancellation skipped the body.
                Exception re = null;
                try
                {
                    if (!callContext.Cts.IsCancellationRequested)
                    {
                        if (selectsMetrics)
                        {
                            // Unloaded metrics are fetched before the widget set is collected; a
                            // null FunctionsData turns into an already completed task.
                            await (ControlObjects.FunctionsData?.LoadUnloadedMetrics(callContext) ?? Task.CompletedTask).ConfigureAwait(false);
                        }

                        await ControlObjects.UI.SynchronizationContext;
                        // The widget set is collected again after the metric load instead of
                        // reusing the first one, this time with tables false so metric widgets can
                        // be added.
                        var widgets = WidgetsForFilter(callContext, newValues, false, selectsMetrics);

                        if (selectsMetrics)
                        {
                            // Dimension change must clear previously unreachable filters.
                            ControlObjects.UnreachedFilters?.Clear(callContext.FilePath);
                        }

                        if (newValues.ListOnly)
                        {
                            ControlObjects.CallerInfoProvider?.ClearCache();
                            widgets.ForceRecalc(callContext, true);
                        }
                        else
                        {
                            // Passing true makes CleanDataAndRecalc reload accumulated data for
                            // the non-metric widgets before forcing recalculation.
                            await CleanDataAndRecalc(callContext, widgets, true);
                        }

                        ControlObjects.GlobalEventsPublisher.RaiseBeforeFilterApply(callContext);
                        if (!await DoFilterValuesChangedAsync(callContext, widgets, newValues, false, false).ConfigureAwait(false))
                        {
                            LogHelper.Warn("UpdateValues_Async -> functions recalculation reported failure.");
                            res = false;
                        }

                        await ControlObjects.UI.SynchronizationContext;
                        if (ControlObjects.DynamicRangesData != null)
                        {
                            LogHelper.Info("UpdateValues_Async -> suppressing zeros for dynamic ranges");
                            // Zero suppression runs only after the functions pass has produced new
                            // values for the dynamic ranges.
                            await ControlObjects.DynamicRangesData.SuppressZeros(callContext).ConfigureAwait(false);
                            await ControlObjects.UI.SynchronizationContext;
                        }
                    }
                }
                catch (Exception ex)
                {
                    re = ex;
                }
                finally
                {
                    await ControlObjects.UI.SynchronizationContext;
                    ControlObjects.GlobalEventsPublisher.RaiseAfterFilterApply(callContext);
                    if (re != null)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(re).Throw();
                    }
                }

                // Subscribers and the missing-dependency refresh are skipped after cancellation,
                // so FilterValuesChanged is only raised for a completed update.
                if (!callContext.Cts.IsCancellationRequested)
                {
                    await ControlObjects.UI.SynchronizationContext;
                    RaiseFilterValuesChanged(callContext, newValues);
                    if (!await TryUpdateMissingFilterDependencies(callContext).ConfigureAwait(false))
                    {
                        LogHelper.Warn("UpdateValues_Async -> missing-dependency refresh reported failure.");
                        res = false;
                    }

                    await ControlObjects.UI.SynchronizationContext;
                }
            }
            catch (Exception ex)
            {
                // Catches rethrown pass exceptions as well as step failures, logs them and turns
                // them into a false result.
                ex.LogExceptionError($"UpdateValues_Async", null);
                res = false; // We want this method not to throw
            }
            finally
            {
                // Always switches ReturnZeroWhenMissingMode off on the UI context, pairing with
                // the switch-on at the start of the try.
                await ControlObjects.UI.SynchronizationContext;
                ControlObjects.Functions?.ReturnZeroWhenMissingMode(false);
            }

            return res;
        }

        /// <summary>
        /// Collects the pending data queries of all widgets that still have missing values,
        /// clears them and requests the missing data again for each such widget.
        /// </summary>
        /// <param name="callContext">current-call context of filter changes</param>
        /// <returns>true when succeeded</returns>
        private async Task<bool> TryUpdateMissingFilterDependencies(ICallContext callContext)
        {
            // Works in two phases: it first collects and clears the pending queries of every
            // widget, then issues one partial-data request per collected widget.
            try
            {
                // Keyed by widget, so the ContainsKey check keeps one query set per widget even if
                // the same widget is enumerated twice.
                var widgetsForDataQueries = new Dictionary<Widget, FunctionDataQueries>();
                foreach (var w in ControlObjects.WP.Widgets.For(callContext).Values)
                {
                    if (w.ClientKeyToMissingValues.Any())
                    {
                        if (!widgetsForDataQueries.ContainsKey(w))
                        {
                            widgetsForDataQueries[w] = new FunctionDataQueries();
                        }

                        // Merges each pending request's fields and aggregation type into the
                        // widget's query set. The widget's pending requests and missing-value map
                        // are then cleared, so the requests below replace them instead of adding
                        // to them.
                        foreach (var reqKey in w.RequestDataQueries.Keys)
                        {
                            var req = w.RequestDataQueries[reqKey];
                            widgetsForDataQueries[w].AddFromOther(reqKey, req.Fields, aggType: req.AggType);
                        }

                        w.RequestDataQueries.Clear();
                        w.ClientKeyToMissingValues.Clear();
                    }
                }

                await ControlObjects.UI.SynchronizationContext;

                // Requests run one widget at a time in dictionary order. Cancellation stops the
                // remaining ones but still returns true, so it is not reported as a failure.
                foreach (var w in widgetsForDataQueries.Keys)
                {
                    if (callContext.Cts.IsCancellationRequested)
                    {
                        return true;
                    }

                    LogHelper.Info($"GetFunctionPartialData try get for={w.SchemaName}");
                    await ControlObjects.WP.GetFunctionPartialData(callContext, w, widgetsForDataQueries[w],
                        new AnalyticsDataExcel(AnalyticsConstants.REFRESH_FILTER_DEPENDENCY, callContext)).ConfigureAwait(false);
                    await ControlObjects.UI.SynchronizationContext;
                }

                await ControlObjects.UI.SynchronizationContext;
                return true;
            }
            catch (Exception ex)
            {
                // The queries cleared in the first phase are not restored here; the caller only
                // receives false.
                ex.LogExceptionError("TryUpdateMissingFilterDependencies");
                await ControlObjects.UI.SynchronizationContext;
                return false;
            }
        }

        /// <summary>
        /// Clears all data of the given widgets, optionally reloads accumulated data, clears the
        /// caller-info cache and forces recalculation, passing the same useNewDataStructure flag to
        /// ForceRecalc.
        /// </summary>
        private async Task CleanDataAndRecalc(ICallContext context, Widgets widgets, bool useNewDataStructure = false)
        {
            widgets.CleanAllData();
            if (useNewDataStructure)
            {
                // Metric widgets are filtered out by Config.IsMetric, so only the others are
                // wrapped in a temporary Widgets set whose accumulated data is reloaded.
                await new Widgets(widgets.Values.Where(w => !w.Config.IsMetric()), ControlObjects)
                    .ReloadAccumulatedData(ControlObjects, context);
            }

            ControlObjects.CallerInfoProvider?.ClearCache();
            widgets.ForceRecalc(context, true, useNewDataStructure);
        }

        /// <summary>
        /// Metric widgets are affected by filter changes only when the metrics feature
        /// is enabled and the filter is global.
        /// </summary>
        internal static bool SelectsMetrics(FilterBase filter, bool metricsEnabled)
        {
            // Example: metricsEnabled true with a global filter gives true; a widget filter, a
            // null filter or a disabled flag gives false.
            return metricsEnabled && filter != null && filter.IsGlobal;
        }

        /// <summary>
        /// Picks widgets by filter kind in a fixed order: a TableFilter, then a filter whose
        /// display-name resolver is a logical template, then a global filter, and otherwise the
        /// single widget of the values. The tables flag is passed to GetObjectsByTableField, and
        /// metric widgets of the file are added first only when tables is false and includeMetrics
        /// is true.
        /// </summary>
        private Widgets WidgetsForFilter(ICallContext context, FilterValues filterValues, bool tables, bool includeMetrics)
        {
            Widgets widgets = new Widgets
            {
                Ctrl = ControlObjects
            };
            if (!tables && includeMetrics)
            {
                widgets.AddRange(ControlObjects.WP.Widgets.For(context).GetMetricWidgetsByFileName(context.FilePath).Values);
            }

            if (filterValues.Filter is TableFilter)
            {
                LogHelper.Info("DoFilterValuesChangedAsync->tableFilter");
                var tableFilterOwners =
                    ControlObjects.WP.Widgets.For(context)
                        .GetWidgetsForTemplateId(context.FilePath, filterValues.Filter.TableId)
                        .GetObjectsByTableField(context.FilePath, tables);
                widgets.AddRange(tableFilterOwners.Values);
            }
            else if (filterValues.Filter.DisplayNameResolver != null &&
                     filterValues.Filter.DisplayNameResolver.RibbonObjectType == RibbonObjectType.LogicalTemplate)
            {
                var widgetOwners =
                    ControlObjects.WP.Widgets.For(context)
                        .GetWidgetsForTemplateId(context.FilePath, filterValues.Widget.Schema.TemplateId.ToIntOrZero())
                        .GetObjectsByTableField(context.FilePath, tables);
                widgets.AddRange(widgetOwners.Values);
            }
            else if (filterValues.Filter.IsGlobal)
            {
                // Only fields with a TemplateId add widgets. A cancellation inside the loop
                // returns the widgets gathered so far rather than an empty set.
                foreach (var field in filterValues.Filter.Fields)
                {
                    if (field.TemplateId != null)
                    {
                        var templateOwnersWidgets =
                            ControlObjects.WP.Widgets.For(context).GetWidgetsForTemplateId(
                                    context.FilePath, field.TemplateId.Value)
                                .GetObjectsByTableField(context.FilePath, tables);
                        if (context.Cts.IsCancellationRequested)
                        {
                            return widgets;
                        }

                        widgets.AddRange(templateOwnersWidgets.Values);
                    }
                }
            }
            else
            {
                // A widget filter affects only the widget whose key the values carry.
                widgets.AddRange(new List<Widget>() { ControlObjects.WP.Widgets.For(context).GetWidgetByKey(filterValues.Widget.Key) });
            }

            return widgets;
        }

        /// <summary>
        /// Returns false only when an exception is caught; cancellation returns true. ListOnly
        /// values only recalculate the widgets, while other values fetch data with dependencies
        /// from the source chosen by tables.
        /// </summary>
        protected async Task<bool> DoFilterValuesChangedAsync(ICallContext context,
            Widgets widgets, FilterValues filterValues, bool tables, bool track = true)
        {
            bool retVal = true;
            LogHelper.Info($"DoFilterValuesChangedAsync - tables={tables}");

            try
            {
                if (track)
                {
                    // The analytics name follows the ListOnly flag: the list name for list-only
                    // changes, the filter name for the rest.
                    ControlObjects.API.SendTrackAnalytics(new AnalyticsDataExcel(
                            filterValues.ListOnly ? _listAnalyticName : _filterAnalyticName, context),
                        context.Cts.Token);
                }

                if (!context.Cts.IsCancellationRequested)
                {
                    if (filterValues.ListOnly)
                    {
                        LogHelper.Info("ListOnly => Recalc widgets.");
                        ControlObjects.CallerInfoProvider.ClearCache();
                        widgets.ForceRecalc(context, false);
                    }
                    else
                    {
                        LogHelper.Info("Start ApplyFilters Collect Data");
                        if (tables)
                        {
                            // The tables pass fetches only for new table widgets of the file
                            // through TablesData. The other pass fetches for the function widgets
                            // returned by GetFunctionWidgetsByFileName through FunctionsData, and
                            // both calls are skipped when no widget qualifies.
                            var widgetsNew = widgets.GetNewTableWidgetsByFileName(context.FilePath);
                            if (widgetsNew.Any())
                            {
                                await ControlObjects.TablesData.GetDataWithDependencies(context, widgetsNew)
                                    .ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            var widgetsLegacyOrMetric = widgets.GetFunctionWidgetsByFileName(context.FilePath, true);
                            if (widgetsLegacyOrMetric.Any())
                            {
                                await ControlObjects.FunctionsData
                                    .GetDataWithDependencies(context, widgetsLegacyOrMetric).ConfigureAwait(false);
                            }
                        }

                        // Checked after the data fetch, so an update cancelled during the fetch
                        // ends quietly without a logged error.
                        if (context.Cts.IsCancellationRequested)
                        {
                            LogHelper.Info($"Operation cancelled before rendering.");
                            return true; // We don't want this result to be considered as error
                        }

                        LogHelper.Info("End Recalculating Data");
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Apply filters.", null);
                retVal = false;
            }
            finally
            {
                LogHelper.Info($"EndOperation->ApplyFilters");
            }

            return retVal;
        }

        #region Filters Manager Custom Events

        public event FilterDisplayNameChanged FilterDisplayNameChanged;
        /// <summary>
        /// Like every Raise method here, this returns at once while EnableFilterEvents is false,
        /// and otherwise invokes the handlers only when at least one is attached.
        /// </summary>
        public void RaiseFilterDisplayNameChanged(ICallContext args, IRibbonObject filter, string oldDisplayName)
        {
            if (!EnableFilterEvents)
            {
                return;
            }

            FilterDisplayNameChanged?.Invoke(args, filter, oldDisplayName);
        }

        public event FilterRibbonRemoved FilterRibbonRemoved;
        public void RaiseFilterRibbonRemoved(ICallContext context, IRibbonObject filter)
        {
            if (!EnableFilterEvents)
            {
                return;
            }

            FilterRibbonRemoved?.Invoke(context, filter);
        }

        public event FilterRibbonAdded FilterRibbonAdded;
        public void RaiseFilterRibbonAdded(ICallContext args, IRibbonObject filter)
        {
            if (!EnableFilterEvents)
            {
                return;
            }

            FilterRibbonAdded?.Invoke(args, filter);
        }

        public event FilterValuesChanged FilterValuesChanged;
        /// <summary>
        /// An auto-property that starts false, so no filter events are published until it is set to
        /// true.
        /// </summary>
        public bool EnableFilterEvents { get; set; }

        /// <summary>
        /// Raised by RaiseFilterRibbonCustomOrderChanged with the previous order value, which may
        /// be null.
        /// </summary>
        public event FilterCustomOrderChanged FilterCustomOrderChanged;

        /// <summary>
        /// FilterAdded and FilterRemoved share the FilterAddedRemoved delegate and are raised by
        /// RaiseFilterAdded and RaiseFilterRemoved.
        /// </summary>
        public event FilterAddedRemoved FilterAdded;

        public event FilterAddedRemoved FilterRemoved;
        public void RaiseFilterAdded(ICallContext context, IFilter filter)
        {
            if (!EnableFilterEvents)
            {
                return;
            }

            FilterAdded?.Invoke(context, filter);
        }

        public void RaiseFilterRemoved(ICallContext context, IFilter filter)
        {
            if (!EnableFilterEvents)
            {
                return;
            }

            FilterRemoved?.Invoke(context, filter);
        }

        /// <summary>
        /// UpdateValues_Async calls this only after both recalculation passes finish without
        /// cancellation.
        /// </summary>
        public void RaiseFilterValuesChanged(ICallContext context, FilterValues values)
        {
            if (!EnableFilterEvents)
            {
                return;
            }

            FilterValuesChanged?.Invoke(context, values);
        }

        public void RaiseFilterRibbonCustomOrderChanged(ICallContext args, IRibbonObject filter, int? prev)
        {
            if (!EnableFilterEvents)
            {
                return;
            }

            FilterCustomOrderChanged?.Invoke(args, filter, prev);
        }
        #endregion // FiltersManager Custom Events
    }
}
