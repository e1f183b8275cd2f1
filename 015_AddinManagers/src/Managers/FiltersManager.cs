/*
 * Holds the add-in's filter values and carries filter changes through to the widgets, reports,
 * budgets and dynamic ranges that depend on them. GetFilter finds stored values in the table,
 * global or per-widget collection. UpdateValues_Async is the main path. It stores the new values,
 * then refreshes dynamic ranges, reports and budgets. It then runs a pass over table widgets and a
 * second pass over the other widgets, fetches any missing dependency data and finally raises the
 * public change event. Everything is read through ControlObjects, so that must be assigned first,
 * and the Raise methods only fire when EnableFilterEvents is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI;
using AddinInterfaces.Api.Manager;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Budgets;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Reports;
using AddinInterfaces.Models.Widgets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talvezo.DotNet.Models.Ribbons;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.dotnet.Models.Schema.Reports;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.WinUtils.HttpServices;
using Talvezo.DotNet.WinUtils.UserData;
using ICallContext = AddinInterfaces.Interfaces.ICallContext;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.ColorParser;
using AddinInterfaces.Models.Utils;
using Talvezo.DotNet.Utils;
using Microsoft.Extensions.Logging;
using WorksheetInfo = AddinInterfaces.Models.WorksheetInfo;

namespace AddinManagers.Managers
{
    public class FiltersManager : IFilters, IFilterEventsPublisher, IFilterEventsSubscriber
    {
        /// <summary>
        /// Event name sent to analytics on a regular filter change; _listAnalyticName is sent
        /// instead when the values are ListOnly.
        /// </summary>
        private readonly string _filterAnalyticName;
        private readonly string _listAnalyticName;

        /// <summary>
        /// ControlObjects is not set here and is read without a null check, so it must be assigned
        /// before any lookup or update runs.
        /// </summary>
        public FiltersManager(string filterAnalyticName, string listAnalyticName)
        {
            _filterAnalyticName = filterAnalyticName;
            _listAnalyticName = listAnalyticName;
        }

        /// <summary>
        /// Shared hub that every lookup, refresh and recalculation in this class goes through.
        /// </summary>
        public ControlObjects ControlObjects { get; set; }

        public event FilterDisplayNameChanged FilterDisplayNameChanged;
        public event FilterRibbonRemoved FilterRibbonRemoved;
        public event FilterRibbonAdded FilterRibbonAdded;
        public event FilterValuesChanged FilterValuesChanged;
        public event FilterCustomOrderChanged FilterCustomOrderChanged;
        public event FilterAddedRemoved FilterAdded;
        public event FilterAddedRemoved FilterRemoved;

        /// <summary>
        /// Gate for every Raise method: while false, which is the default, events are dropped and
        /// no subscriber runs.
        /// </summary>
        public bool EnableFilterEvents { get; set; }

        /// <summary>
        /// IsTable is checked before IsGlobal, so a table filter flagged global is still found in
        /// TableFilters; anything else is looked up on the widget named by WidgetKey. The result is
        /// null when filterInfo is null, the widget key is unknown or the collection holds no
        /// matching field.
        /// </summary>
        public FilterValues GetFilter(string file, FilterBaseInfo filterInfo)
        {
            if (filterInfo == null)
            {
                return null;
            }
            FilterValues ret = null;
            if (filterInfo.IsTable)
            {
                ret = ControlObjects.TableFilters.FindById(file, filterInfo.Field);
            }
            else if (filterInfo.IsGlobal)
            {
                ret = ControlObjects.GlobalFilters.FindById(file, filterInfo.Field);
            }
            else
            {
                LogHelper.Info("DoWidgetFilter for " + filterInfo.WidgetKey);
                var widget = ControlObjects.WP.Widgets.For(file).GetWidgetByKey(filterInfo.WidgetKey);
                if (widget == null)
                {
                    LogHelper.Warn("Widget key " + filterInfo.WidgetKey + " not found.");
                    return ret;
                }
                ret = widget.CustomWidgetFilters.FindById(filterInfo.Field);
            }
            return ret;
        }

        /// <summary>
        /// Builds the lookup info from a FilterBase, using KeyForFilterFunction as the widget key
        /// and Id as the field. TableFilter is forced to IsTable with IsGlobal false; any other
        /// filter keeps its own IsGlobal, which sends it either to GlobalFilters or to the widget
        /// lookup.
        /// </summary>
        public FilterValues GetFilter(string file, FilterBase filterBase)
        {
            if (filterBase is TableFilter)
            {
                return GetFilter(file,
                    new FilterBaseInfo(new WidgetBaseInfo(file, filterBase.KeyForFilterFunction, false, false), filterBase.Id, false)
                    { IsTable = true });
            }
            return GetFilter(file, new FilterBaseInfo(new WidgetBaseInfo(file, filterBase.KeyForFilterFunction, false, false),
                          filterBase.Id, filterBase.IsGlobal));
        }

        /// <summary>
        /// A global filter is recalculated by the global collection; any other filter is
        /// recalculated through the widget that owns its function, and nothing happens if that
        /// widget key is unknown.
        /// </summary>
        public void ForceRecalculate(ICallContext context, IFilter filter)
        {
            if (filter.IsGlobal)
            {
                ControlObjects.GlobalFilters.RecalculateFilter(context, filter);
                return;
            }
            
            ControlObjects.WP.Widgets.For(context).GetWidgetByKey(filter.KeyForFilterFunction)?.ForceFunctionRecals(context.RunningApp);
        }

        /// <summary>
        /// If not found return false.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="newValues"></param>
        /// <returns>False when the new values have no filter.</returns>
        protected bool UpdateFilter(ICallContext context, FilterValues newValues, bool forceUpdate = false)
        {
            var filter = newValues.Filter;
            if (filter == null)
            {
                LogHelper.Error("Update values error-> filter not found");
                return false;
            }

            // Returns false only when newValues carries no filter. If no stored filter matches, it
            // still returns true and nothing changes. ReInit runs only when forced or when HasDiff
            // finds a change, so identical values leave the stored filter untouched.
            var f = GetFilter(context.FilePath, filter);
            if (f != null && (forceUpdate|| f.HasDiff(newValues)))
            {
                f.ReInit(newValues);
            }
            return true;
        }

        public async Task UpdateValues_Async(ICallContext callContext, FilterValues newValues, bool forceUpdate = false)
        {
            // The feature flag chooses the accumulated-data path; the same flag is passed to the
            // second CleanDataAndRecalc pass below.
            var useNewDataStructure = callContext.UI.AddinManager.HasFeatureFlag("addin_functions_new_data_structure");
            if (useNewDataStructure)
            {
                try
                {
                    // Dumps the function widgets' (tables=false) accumulated data before the
                    // stored values change; a failure is logged and the update continues.
                    WidgetsForFilter(callContext, newValues, false).DumpAccumulatedData(ControlObjects);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "UpdateValues_Async->DumpAccumulatedData before updating values");
                }
            }

            // Stops before any refresh or event when newValues has no filter.
            if (!UpdateFilter(callContext, newValues, forceUpdate))
            {
                LogHelper.Error("UpdateValues_Async -> failed for " + newValues.SafeNameOrNull);
                return;
            }

            // Delete all files contains Payload CallParams in path attribute file.
            if (callContext.CallParams.SaveDataPayload)
            {
                // Empties the payload directory before new requests run, so only payloads from
                // this update remain there.
                FilesUtils.DeleteFilesFromDir(ControlObjects.AppContext.PayloadDir);
            }
            
            try
            {
                try
                {
                    // Missing function values read as zero for the whole refresh; the outermost
                    // finally turns this off again even if a step throws.
                    ControlObjects.Functions?.ReturnZeroWhenMissingMode(true);

                    // Always good to keep dynamic tables updated on filter change as they could be on formulas of filter.
                    try
                    {
                        // Dynamic ranges, then reports, then budgets are each refreshed inside
                        // their own try, so one failure does not stop the later refreshes or the
                        // widget passes.
                        if (ControlObjects.DynamicRangesData != null)
                        {
                            LogHelper.Info("UpdateValues_Async -> refresh data for dynamic tables.");
                            await ControlObjects.DynamicRangesData.RefreshData(callContext).ConfigureAwait(false);
                            await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, "UpdateValues_Async->UpdateDynamicRanges");
                    }

                    try
                    {
                        if (ControlObjects.ReportsManager != null)
                        {
                            // Always good to keep reports updated on filter change as they could be on formulas of filter.
                            LogHelper.Info("UpdateValues_Async -> refresh data for reports.");
                            await ControlObjects.ReportsManager.RefreshReports(callContext, true).ConfigureAwait(false);
                            await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, "UpdateValues_Async->UpdateReports");
                    }

                    try
                    {
                        if (ControlObjects.BudgetsManager != null)
                        {
                            // Always good to keep budgets updated on filter change as they could be on formulas of filter.
                            LogHelper.Info("UpdateValues_Async -> refresh data for budgets.");
                            await ControlObjects.BudgetsManager.RefreshBudgets(callContext, true).ConfigureAwait(false);
                            await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, "UpdateValues_Async->UpdateBudgets");
                    }
                    
                    try
                    {
                        // First pass: table widgets. ListOnly values only force a recalculation;
                        // otherwise data is cleared before recalculating. This pass passes
                        // track=true, so the analytics event is sent once per update.
                        var widgets = WidgetsForFilter(callContext, newValues, true);
                        if (!newValues.ListOnly)
                            await CleanDataAndRecalc(callContext, widgets);
                        else
                            widgets.ForceRecalc(callContext, forceFunctions: true);
                        
                        // The after-apply event is raised in the finally block, so it still fires
                        // when the pass throws.
                        ControlObjects.GlobalEventsPublisher.RaiseBeforeFilterApply(callContext);
                        await DoFilterValuesChangedAsync(callContext, widgets, newValues, true, true).ConfigureAwait(false);
                        await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result
                        if (ControlObjects.HighlightObjectsManager != null)
                        {
                            await ControlObjects.HighlightObjectsManager.RefreshHighlights(callContext);
                        }
                    }
                    finally
                    {
                        await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result

                        ControlObjects.GlobalEventsPublisher.RaiseAfterFilterApply(callContext);
                    }

                    try
                    {
                        if (!callContext.Cts.IsCancellationRequested)
                        {
                            // Second pass: non-table widgets, whose data comes from the function
                            // data source. The finally below raises the after-apply event even
                            // when the cancellation check skips this body.
                            var widgets = WidgetsForFilter(callContext, newValues, false);

                            // Only this pass passes useNewDataStructure, so accumulated data is
                            // reloaded for these widgets and not for the table widgets.
                            if (!newValues.ListOnly)
                                await CleanDataAndRecalc(callContext, widgets, useNewDataStructure);
                            else
                                widgets.ForceRecalc(callContext, forceFunctions: true);

                            ControlObjects.GlobalEventsPublisher.RaiseBeforeFilterApply(callContext);
                            await DoFilterValuesChangedAsync(callContext, widgets, newValues, false, false).ConfigureAwait(false);

                            // This must happen after because the dynamic range update will change the number of rows, causing issues
                            // in some of the widgets,
                            await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result
                            // Zero suppression changes row counts, so it runs only after both
                            // widget passes have finished.
                            if (ControlObjects.DynamicRangesData != null)
                            {
                                LogHelper.Info("UpdateValues_Async -> suppressing zeros for dynamic ranges");
                                await ControlObjects.DynamicRangesData.SuppressZeros(callContext).ConfigureAwait(false);
                                await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result
                            }
                        }
                    }
                    finally
                    {
                        await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result

                        ControlObjects.GlobalEventsPublisher.RaiseAfterFilterApply(callContext);
                    }

                    // Subscribers hear about the change and missing dependencies are fetched only
                    // when the operation was not cancelled.
                    if (!callContext.Cts.IsCancellationRequested)
                    {
                        await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result
                        RaiseFilterValuesChanged(callContext, newValues);

                        await TryUpdateMissingFilterDependencies(callContext).ConfigureAwait(false);
                        await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result
                    }
                }
                catch (Exception ex)
                {
                    // Errors from the passes are logged and not rethrown, so the caller's task
                    // still completes normally.
                    ExceptionUtils.LogExceptionError(ex, "UpdateValues_Async");
                }
            }
            finally
            {
                // Returns to the UI context before turning the zero-when-missing mode off.
                await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result
                ControlObjects.Functions?.ReturnZeroWhenMissingMode(false);
            }
        }

        /// <summary>
        /// Gathers every widget that recorded missing values and moves its pending
        /// RequestDataQueries into one FunctionDataQueries per widget. For example, a widget with
        /// queries under two file names gets two AddFromOther calls but one GetFunctionPartialData
        /// request. Returns false only when cancelled between widget requests; it returns true
        /// otherwise, even after a logged exception.
        /// </summary>
        private async Task<bool> TryUpdateMissingFilterDependencies(ICallContext callContext)
        {
            try
            {
                var widgetToFunctionsDependencies = new Dictionary<Widget, FunctionDataQueries>();
                foreach (Widget value in ControlObjects.WP.Widgets.For(callContext).Values)
                {
                    // This one has missing dependencies
                    if (value.ClientKeyToMissingValues.Any())
                    {
                        if (!widgetToFunctionsDependencies.ContainsKey(value))
                        {
                            widgetToFunctionsDependencies[value] = new FunctionDataQueries();
                        }
                        // Move missing values to request queries
                        foreach (string fileName in value.RequestDataQueries.Keys)
                        {
                            FunctionDataQuery dataQuery = value.RequestDataQueries[fileName];
                            // Merges each file's fields with the query's AggType; the third
                            // argument is passed as an empty string.
                            widgetToFunctionsDependencies[value].AddFromOther(fileName, dataQuery.Fields,
                                "", dataQuery.AggType);
                        }
                        
                        // Both collections are cleared before any fetch starts, so the moved
                        // queries live only in widgetToFunctionsDependencies from here on.
                        value.RequestDataQueries.Clear();
                        value.ClientKeyToMissingValues.Clear();
                    }
                }

                await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result
                
                // Get new data from engine
                foreach (var widget in widgetToFunctionsDependencies.Keys)
                {
                    // Cancellation is checked before each widget's request; widgets already
                    // fetched keep their new data.
                    if (callContext.Cts.IsCancellationRequested)
                    {
                        return false;
                    }
                    LogHelper.Info("GetFunctionPartialData try get for=" + widget.SchemaName);
                    await ControlObjects.WP.GetFunctionPartialData(callContext, widget, 
                            widgetToFunctionsDependencies[widget], new AnalyticsDataExcel(AnalyticsConstants.REFRESH_FILTER_DEPENDENCY, callContext))
                        .ConfigureAwait(false);
                
                    await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "TryUpdateMissingFilterDependencies");
            }
            await ControlObjects.UI.SynchronizationContext; // insure UI (STA) thread is used to set the result
            return true;
        }

        /// <summary>
        /// Clears all widget data so values from the old filter cannot be reused. With the new data
        /// structure, accumulated data is reloaded between the clear and the forced recalculation.
        /// </summary>
        private async Task CleanDataAndRecalc(ICallContext context, Widgets widgets, bool useNewDataStructure = false)
        {
            widgets.CleanAllData();
            if (useNewDataStructure)
            {
                await widgets.ReloadAccumulatedData(ControlObjects, context);
            }
            widgets.ForceRecalc(context, forceFunctions: true, useNewDataStructure: useNewDataStructure);
        }

        /// <summary>
        /// Chooses the widgets a filter affects, and the tables flag is passed to
        /// GetObjectsByTableField to narrow each set. A TableFilter uses its TableId template, a
        /// table ribbon filter uses its widget's schema TemplateId (0 when it is not a number), a
        /// global filter uses each field's TemplateId and a filter of any other kind uses its own
        /// widget.
        /// </summary>
        private Widgets WidgetsForFilter(ICallContext context, FilterValues filterValues, bool tables)
        {
            var widgets = new Widgets();
            if (filterValues.Filter is TableFilter)
            {
                LogHelper.Info("DoFilterValuesChangedAsync->tableFilter");
                var tableWidgets = ControlObjects.WP.Widgets.For(context)
                    .GetWidgetsForTemplateId(context.FilePath, filterValues.Filter.TableId)
                    .GetObjectsByTableField(context.FilePath, tables);
                widgets.AddRange(tableWidgets.Values);
            }
            else if (filterValues.Filter.DisplayNameResolver != null && 
                     filterValues.Filter.DisplayNameResolver.RibbonObjectType == RibbonObjectType.Table)
            {
                var tableWidgets = ControlObjects.WP.Widgets
                    .For(context)
                    .GetWidgetsForTemplateId(context.FilePath, filterValues.Widget.Schema.TemplateId.ToIntOrZero())
                    .GetObjectsByTableField(context.FilePath, tables);
                widgets.AddRange(tableWidgets.Values);
            }
            else if (filterValues.Filter.IsGlobal)
            {
                foreach (var field in filterValues.Filter.Fields)
                {
                    // Fields without a template are skipped, so a global filter whose fields have
                    // no TemplateId selects no widgets.
                    if (field.TemplateId == null)
                        continue;
                    var tableWidgets = ControlObjects.WP.Widgets.For(context).GetWidgetsForTemplateId(context.FilePath, field.TemplateId.Value).GetObjectsByTableField(context.FilePath, tables);
                    
                    if (context.Cts.IsCancellationRequested)
                    {
                        // On cancellation the widgets gathered so far are returned, which may be
                        // only part of the set.
                        return widgets;
                    }
                    widgets.AddRange(tableWidgets.Values);
                }
            }
            else
            {
                var pageCreator = ControlObjects.WP.Widgets.For(context).GetWidgetByKey(filterValues.Widget.Key);
                widgets.AddRange(new List<Widget>() { pageCreator });
            }

            return widgets;
        }

        /// <summary>
        /// Fetches fresh data for the selected widgets of the current file: table data when tables
        /// is true, function data otherwise. ListOnly values only recalculate and fetch nothing.
        /// Errors are logged and not rethrown.
        /// </summary>
        protected async Task DoFilterValuesChangedAsync(ICallContext context, Widgets widgets,
            FilterValues filterValues,
            bool tables,
            bool track = true)
        {
            LogHelper.Info($"DoFilterValuesChangedAsync - tables={tables}");
            try
            {
                
                if (track)
                {
                    // Analytics is sent before the cancellation check, so a cancelled update is
                    // still tracked.
                    ControlObjects.API.SendTrackAnalytics(new AnalyticsDataExcel(filterValues.ListOnly ? _listAnalyticName : _filterAnalyticName, context), context.Cts.Token);
                }
                if (context.Cts.IsCancellationRequested)
                {
                    return;
                }

                if (filterValues.ListOnly)
                {
                    LogHelper.Info("ListOnly => Recalc widgets.");
                    widgets.ForceRecalc(context);
                    return;
                }


                LogHelper.Info("Start ApplyFilters Collect Data");
                if (tables)
                {
                    // Only new table widgets of context.FilePath are fetched, and the fetch call
                    // is skipped when there are none.
                    var origTableWidgets = widgets.GetNewTableWidgetsByFileName(context.FilePath);

                    if (origTableWidgets.Any())
                        await ControlObjects.TablesData.GetDataWithDependencies(context, origTableWidgets).ConfigureAwait(false);
                }
                else
                {
                    var origFunctionWidgets = widgets.GetFunctionWidgetsByFileName(context.FilePath);

                    if (origFunctionWidgets.Any())
                        await ControlObjects.FunctionsData.GetDataWithDependencies(context, origFunctionWidgets).ConfigureAwait(false);
                }

                // A cancellation during the fetch ends the method before the end log line.
                if (context.Cts.IsCancellationRequested)
                {
                    LogHelper.Info("Operation cancelled before rendering.");
                    return;
                }
                LogHelper.Info("End Recalculating Data");
            }
            
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "Apply filters.");
            }
            finally
            {
                LogHelper.Info("EndOperation->ApplyFilters");
            }
        }
        /// <summary>
        /// Each Raise method does nothing while EnableFilterEvents is false, and the ?.Invoke call
        /// skips events with no subscribers.
        /// </summary>
        public void RaiseFilterDisplayNameChanged(ICallContext args, IRibbonObject filter, string oldDisplayName)
        {
            if (!EnableFilterEvents)
                return;
            FilterDisplayNameChanged?.Invoke(args, filter, oldDisplayName);
        }
        public void RaiseFilterRibbonAdded(ICallContext args, IRibbonObject filter)
        {
            if (!EnableFilterEvents)
                return;
            FilterRibbonAdded?.Invoke(args, filter);
        }

        public void RaiseFilterRibbonRemoved(ICallContext context, IRibbonObject filter)
        {
            if (!EnableFilterEvents)
                return;
            FilterRibbonRemoved?.Invoke(context, filter);
        }

        public void RaiseFilterAdded(ICallContext context, IFilter filter)
        {
            if (!EnableFilterEvents)
                return;

            FilterAdded?.Invoke(context, filter);
        }

        public void RaiseFilterRemoved(ICallContext context, IFilter filter)
        {
            if (!EnableFilterEvents)
                return;

            FilterRemoved?.Invoke(context, filter);
        }

        /// <summary>
        /// UpdateValues_Async calls this after both widget passes when the operation was not
        /// cancelled.
        /// </summary>
        public void RaiseFilterValuesChanged(ICallContext context, FilterValues values)
        {
            if (!EnableFilterEvents)
                return;
            FilterValuesChanged?.Invoke(context, values);
        }

        /// <summary>
        /// prev carries the previous custom order and may be null.
        /// </summary>
        public void RaiseFilterRibbonCustomOrderChanged(ICallContext args, IRibbonObject filter, int? prev)
        {
            if (!EnableFilterEvents)
                return;
            FilterCustomOrderChanged?.Invoke(args, filter, prev);
        }
    }
}
