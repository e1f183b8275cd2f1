/*
 * Registers workbook functions and metrics as widgets, keeps their control names among the
 * workbook's defined names, saves the functions that formulas call, and drives refreshes that
 * fetch data and recalculate Excel cells. Save, close, rename and widget-delete events update
 * three dictionaries of per-file state, keyed by file path without regard to case.
 * AutoAddAllFunctions records which functions kept an existing control name and which formula
 * scans ended early. PersistCalledFunctions reads those records at save, delete and refresh time.
 * RefreshData recalculates, loops fetch-and-recalc cycles through GetDataWithDependencies, reports
 * orphaned configs and cleans stale names, and may call itself once for functions added as
 * missing.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Metrics;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Refresh;
using AddinInterfaces.Models.Widgets;
using AddinInterfaces.Interfaces;
using WELRAREX.FeatureFlags;
using Talvezo.DotNet.ServerModels;
using DotNetUtils;
using Talvezo.DotNet.Utils.Json;
using ExcelExtensions;
using ExcelExtensions.Facade;
using ExcelExtensions.FeatureFlags;
using Talvezo.DotNet.WinUtils;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Excel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace TelteBex.Functions
{
    /// <summary>
    /// The fields _ctrl, _islogged and _calculationModeSwitcher are not declared in this class, so
    /// they come from DataManagerBase. Most Excel calls here first await
    /// _ctrl.UI.SynchronizationContext, and code that ran with ConfigureAwait(false) returns to
    /// that context before it touches the workbook again.
    /// </summary>
    public class FunctionDataManager : DataManagerBase, AddinInterfaces.Interfaces.Data.IServerDataProvider
    {
        /// <summary>
        /// Schema ids the user deleted this session, grouped by file path. The inner dictionary is
        /// used as a set and every value stored is 0. RegisterMissingFunctions skips these ids, and
        /// LiftRemoval takes an id out again when the user adds it back through AddOrUpdate.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<int, byte>> _removedFunctionIds;
        // Files whose formulas were not all read this session, so a functions_unused
        // save can not overwrite records for the unread formulas.
        private readonly HashSet<string> _incompleteFormulaScans;
        // Functions the current registration kept because their control name already
        // named them, by file. Flagged when the formula read completes, so a read that
        // ends early keeps none.
        private readonly Dictionary<string, HashSet<string>> _keptFunctionKeys;
        /// <summary>
        /// The HResult that the COM catch filters here treat as "no matching cells". unchecked is
        /// needed because the hex literal is larger than int.MaxValue and must wrap to a negative
        /// int.
        /// </summary>
        private const int NoCellsFound = unchecked((int)0x800A03EC);

        /// <summary>
        /// Event handlers are attached once per instance and nothing in this class detaches them.
        /// </summary>
        public FunctionDataManager(ControlObjects ctrl) : base(ctrl)
        {
            // The ignore-case comparer lets paths that differ only in letter case share one entry,
            // in all three per-file dictionaries.
            _removedFunctionIds = new ConcurrentDictionary<string, ConcurrentDictionary<int, byte>>(StringComparer.OrdinalIgnoreCase);
            _incompleteFormulaScans = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _keptFunctionKeys = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            ctrl.GlobalEvents.FileShouldRefreshChanged += GlobalEvents_FileShouldRefreshChanged;
            ctrl.GlobalEvents.FileBeforeSave += GlobalEvents_FileBeforeSave;
            ctrl.GlobalEvents.BeforeWorkbookClose += GlobalEvents_BeforeWorkbookClose;
            ctrl.GlobalEvents.FileSavedAs += GlobalEvents_FileSavedAs;
            // Widget events are optional. Without them, user deletes never add to
            // _removedFunctionIds, and registration replays every function in the catalog.
            if (ctrl.WidgetEvents != null)
            {
                ctrl.WidgetEvents.BeforeWidgetDelete += WidgetEvents_BeforeWidgetDelete;
            }
        }

        // Without this the registry kept one entry per workbook ever opened, forever.
        private void GlobalEvents_BeforeWorkbookClose(ICallContext context)
        {
            if (context == null || context.FilePath == null) return;
            // Every per-file registry drops its entry for the closing file. The two registries
            // held on _ctrl may be null, so they are removed with null-conditional calls.
            _removedFunctionIds.TryRemove(context.FilePath, out _);
            _keptFunctionKeys.Remove(context.FilePath);
            _incompleteFormulaScans.Remove(context.FilePath);
            _ctrl.UnreachedFilters?.Remove(context.FilePath);
            _ctrl.WidgetlessMetricCells?.Remove(context.FilePath);
        }
        
        // Without this the functions excluded by user deletes were lost on rename,
        // because the registry is keyed by FilePath.
        private void GlobalEvents_FileSavedAs(ICallContext context, string prevFileName)
        {
            if (context == null || context.FilePath == null || prevFileName == null) return;
            // The removed-id set moves from the old path to the new one. Any set already stored
            // under the new path is replaced, not merged.
            if (_removedFunctionIds.TryRemove(prevFileName, out var ids))
            {
                _removedFunctionIds[context.FilePath] = ids;
            }
            // Unreached filters for the old name are dropped, while widgetless metric cells move
            // to the new name.
            _ctrl.UnreachedFilters?.Remove(prevFileName);
            _ctrl.WidgetlessMetricCells?.Move(prevFileName, context.FilePath);
        }

        private ConcurrentDictionary<int, byte> RemovedFunctionIds(string file)
        {
            // A null path maps to the empty-string key, the same key MarkFormulaScanIncomplete and
            // IsFormulaScanIncomplete use. A missing set is created on first use, so callers can
            // add to it without checking.
            return _removedFunctionIds.GetOrAdd(file ?? string.Empty, _ => new ConcurrentDictionary<int, byte>());
        }

        private void WidgetEvents_BeforeWidgetDelete(ICallContext context, Widget widget)
        {
            try
            {
                // Only widgets whose config is a new formula go on. Metric widgets and other kinds
                // return here without persisting anything.
                if (context == null || widget == null || !WidgetHelpers.IsNewFormula(widget.Config)) { return; }
                // Only a saved or called one enters the exclusion: this event also fires
                // when a widget that was still in memory left the workbook, and excluding
                // that one hid it after the user set the function up again.
                var excluded = !widget.OnlyInMemory || widget.CalledByFormula;
                // With the flag cleared, the unused-key filter in PersistCalledFunctions no longer
                // treats this widget as called by a formula.
                widget.CalledByFormula = false;
                // Fires before the control name is removed: a file saved now keeps the
                // definition of the called functions.
                PersistCalledFunctions(context);
                if (excluded)
                {
                    // TryAdd ignores a second delete of the same id, so deleting schema 7 twice
                    // leaves one entry for 7.
                    RemovedFunctionIds(context.FilePath).TryAdd(widget.SchemaId, 0);
                    LogHelper.Info($"{nameof(WidgetEvents_BeforeWidgetDelete)} -> {widget.Key} excluded from the open-path replay");
                }
                else
                {
                    LogHelper.Debug($"{nameof(WidgetEvents_BeforeWidgetDelete)} -> {widget.Key} was in memory only and uncalled; not excluded");
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(WidgetEvents_BeforeWidgetDelete));
            }
        }

        private void GlobalEvents_FileBeforeSave(ICallContext context)
        {
            try
            {
                // Called functions are saved before the accumulated data is dumped and the
                // file-system cache is cleaned, all inside one catch, so a failure in one step
                // skips the steps after it.
                PersistCalledFunctions(context);
                var widgets = _ctrl.WP.Widgets.For(context);
                widgets.DumpAccumulatedData(_ctrl);
                widgets.CleanFileSystemCache(_ctrl);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "GlobalEvents_FileBeforeSave");
            }
        }

        /// <summary>
        /// async void because it is an event handler. The whole body sits in try/catch, because an
        /// exception escaping an async void method is not observed by any caller.
        /// </summary>
        private async void GlobalEvents_FileShouldRefreshChanged(ICallContext context, ShouldRefreshChangedEventArgs args)
        {
            try
            {
                // Only a change that turns refresh on, for the "RefreshTables" reason, does
                // anything. Every other reason is ignored.
                if (args.ShouldRefresh && args.RefreshReason == "RefreshTables")
                {
                    // Takes widgets marked as a new version that are not already refreshing.
                    // Afterwards IsNewVersion is cleared, so a repeated event does not reload them
                    // again.
                    var widgets = _ctrl.WP.Widgets.For(context)
                                            .Where(w =>
                                                 w.Value.IsNewVersion &&
                                                    !w.Value.IsRefreshing)
                                            .Select(pair => pair.Value)
                                            .ToList();
                    var functionsWidget = new Widgets(widgets, _ctrl);
                    LogHelper.Info($"GlobalEvents_FileShouldRefreshChanged: Processing {widgets.Count} widgets for dump and reload. File={context.FilePath}, Reason={args.RefreshReason}");
                    functionsWidget.DumpAccumulatedData(_ctrl);
                    await functionsWidget.ReloadAccumulatedData(_ctrl, context);
                    functionsWidget.SetIsNewVersion(false);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "GlobalEvents_FileShouldRefreshChanged");
            }
        }

        /// <summary>
        /// Runs one refresh of the given function widgets. With deleteAndRecalcData it first clears
        /// their data and forces a recalc in manual calculation mode. It then loops fetch cycles,
        /// reports unloaded configs, saves called functions and may add missing functions. Returns
        /// true on success and false when any step throws; the finally always resets the
        /// missing-data mode and the refreshing flag.
        /// </summary>
        public override async Task<bool> RefreshData(ICallContext context, bool deleteAndRecalcData, Widgets functions, bool refreshPivotsAndConnections, AnalyticsData analytics = null)
        {
            try
            {
                BackFillCtrl(functions);
                await _ctrl.UI.SynchronizationContext;
                LogHelper.Info("RefreshData -> file is " + context.RunningApp.File);
                functions.SetIsRefreshing(true);
                // Shared by both TriggerDeletedFunctionRecalc passes of this call, so each stored
                // config is force-recalculated at most once per RefreshData.
                var removedThisCallRecalcUsage = new HashSet<string>(); // Track for efficient second pass
                if (deleteAndRecalcData)
                {
                    _ctrl.Functions.ReturnZeroWhenMissingMode(true); // silence DR_ERR_MISS_DATA on missing cells during bulk recalc driven by global filter changes.
                    functions.CleanAllData();
                    FunctionPerformanceCalculateInfo entities = null;

                    // The last performance summary, when there is one, is passed to ForceRecalc
                    // and OnForceRecalcEnded with IsPriorApi set to true. When there is no
                    // summary, entities stays null.
                    var entitiesFromAPi = _ctrl.PerformanceManager?.GetLastSummary(context)?.Refresh?.FunctionRefreshSummary;

                    if (entitiesFromAPi != null)
                    {
                        entities = new FunctionPerformanceCalculateInfo
                        {
                            Entities = entitiesFromAPi,
                            IsPriorApi = true,
                            StopPerformanceAfterForceFunctionCall = false
                        };
                    }

                    _ctrl.CallerInfoProvider?.ClearCache();
                    // Dropping this file's captured deleted cells before the recalc means
                    // DetectAndReportDeletedUnloadedFunctions later sees only the cells captured
                    // during this refresh.
                    UDFCntx._capturedDeletedCells.TryRemove(context.FilePath, out _);

                    bool runHardRecalc = true; 
                    
                    // Manual mode covers the forced recalc and the first deleted-config pass. An
                    // exception skips the later switch back to automatic mode, and the wrapper
                    // overload of RefreshData switches back in its finally.
                    _calculationModeSwitcher.SwitchToManualMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, "FunctionDataManager.RefreshData");
                    BeforeDataFill(context, functions);

                    functions.ForceRecalc(context, true, runHardRecalc, entities);
                    TriggerDeletedFunctionRecalc(context, functions, removedThisCallRecalcUsage);
                    AfterDataFill(context, functions);

                    _calculationModeSwitcher.SwitchToAutomaticMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, "FunctionDataManager.RefreshData");
                    functions.OnForceRecalcEnded(entities);
                }

                LogHelper.Info($"RefreshData -> {context.FilePath} -> widget count={functions.Count}");
                // Turned off before fetching, so missing cells report missing data again and the
                // fetch cycles can see what is still outstanding.
                _ctrl.Functions.ReturnZeroWhenMissingMode(false);
                // ConfigureAwait(false) may resume off the UI thread, so the next line returns to
                // the UI context before any further Excel calls.
                await GetDataWithDependencies(context, functions).ConfigureAwait(false);

                await _ctrl.UI.SynchronizationContext;
                // This second pass catches configs whose widgets disappeared during the fetch
                // cycles. Configs already claimed in the first pass are skipped through the shared
                // set.
                TriggerDeletedFunctionRecalc(context, functions, removedThisCallRecalcUsage);
                _ctrl.WP.StopAndProcessAfterMessageFilter(context, refreshPivotsAndConnections);
                await DetectAndReportDeletedUnloadedFunctions(context, functions);
                PersistCalledFunctions(context);

                // When Param is not a RefreshContextParams, the null-coalescing default means
                // missing functions are added.
                if ((context.Param as RefreshContextParams)?.AddMissingFunctions ?? true)
                {
                    // Stale control names are cleaned before missing functions are added, so names
                    // created for the added functions are not at risk in this pass.
                    CleanupUnusedFunctionNamedRanges(context);
                    var addedWidgets = await TryAddMissingFunctions(context, analytics);
                    if (addedWidgets != null && addedWidgets.Any())
                    {
                        var ids = string.Join(",", addedWidgets.Select(w => w.Key));
                        LogHelper.Info($"{GetType().Name}.TryAddMissingFunctions - functions with missing ids = {ids} were added, clearing relevant errors and refreshing the functions");

                        _ctrl.DataErrorsAPI.ClearAllForType(context.FilePath, DataErrorType.function_missing_in_file_ID);

                        // AddMissingFunctions is set to false before the recursive call, so the
                        // nested RefreshData skips this block and the recursion stops after one
                        // level.
                        var refreshContextParams = context.Param as RefreshContextParams;
                        if (refreshContextParams != null)
                        {
                            refreshContextParams.AddMissingFunctions = false;
                        }
                        else
                        {
                            context.Param = new RefreshContextParams { AddMissingFunctions = false };
                        }

                        // Only the newly added widgets are refreshed, with the same recalc and
                        // pivot options as the outer call.
                        await RefreshData(context, deleteAndRecalcData, new Widgets(addedWidgets) { Ctrl = _ctrl },
                            refreshPivotsAndConnections, analytics).ConfigureAwait(false);

                        await _ctrl.UI.SynchronizationContext;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "RefreshData");
            }
            finally
            {
                // Runs on every exit, including after an exception, so missing cells go back to
                // raising the missing-data error.
                _ctrl.Functions.ReturnZeroWhenMissingMode(false); // back to DR_ERR_MISS_DATA on missing cells
                functions.SetIsRefreshing(false);            }
            // Reached only when the catch ran.
            return false;
        }

        public override async Task AutoAddAllFunctions(ICallContext context)
        {
            // Does nothing without a context, outside new-functions mode, or once cancellation has
            // been requested.
            if (context == null || !_ctrl.WP.IsNewFunctionsMode(context) || context.Cts.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // Item1 of the result holds the catalog schemas. An empty or null list ends the
                // call with a log line, before the UI context is entered.
                var result = await _ctrl.FunctionsAPI.GetFunctions(context).ConfigureAwait(false);
                var schemas = result.Item1;
                if (schemas == null || !schemas.Any())
                {
                    LogHelper.Info("AutoAddAllFunctions -> no functions available for " + context.FilePath);
                    return;
                }

                await _ctrl.UI.SynchronizationContext;
                var wb = context.RunningApp.Document.AsWorkbook();
                var stopwatch = Stopwatch.StartNew();
                // Screen updating is off only while registration runs. It is restored in the
                // finally, and only when it was actually turned off, which the non-null tuple
                // shows.
                var screenUpdating = TryTurnScreenUpdatingOff(context);
                try
                {
                    RegisterMissingFunctions(context, wb, schemas, stopwatch);
                }
                finally
                {
                    if (screenUpdating.HasValue)
                    {
                        RestoreScreenUpdating(screenUpdating.Value.App, screenUpdating.Value.Previous);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(AutoAddAllFunctions));
            }
        }

        /// <summary>
        /// Returns the facade and the previous ScreenUpdating value. Returns null when either call
        /// throws, and then the caller has nothing to restore.
        /// </summary>
        private static (IExcelAppFacade App, bool Previous)? TryTurnScreenUpdatingOff(ICallContext context)
        {
            try
            {
                var app = context.RunningApp.GetExcelAppFacade();
                var previous = app.ScreenUpdating;
                app.ScreenUpdating = false;
                return (app, previous);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "AutoAddAllFunctions -> could not turn ScreenUpdating off; registering with it on");
                return null;
            }
        }

        /// <summary>
        /// Tries a direct assignment first. If that throws, it asks the facade to queue the change,
        /// and it logs a warning when the change was neither applied nor queued.
        /// </summary>
        private static void RestoreScreenUpdating(IExcelAppFacade app, bool previous)
        {
            try
            {
                app.ScreenUpdating = previous;
                return;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "AutoAddAllFunctions -> could not restore ScreenUpdating synchronously; queuing it");
            }

            var queued = false;
            try
            {
                queued = app.TryEnableScreenUpdatingAsync(previous);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "AutoAddAllFunctions -> could not queue the ScreenUpdating restore");
            }
            if (!queued)
            {
                LogHelper.Warn($"{nameof(AutoAddAllFunctions)} -> ScreenUpdating restore to {previous} was neither applied nor queued; ScreenUpdating remains off until the next refresh");
            }
        }

        /// <summary>
        /// Registers a widget for each catalog schema not yet present in the file, in three phases.
        /// It indexes the file's existing function widgets by id and name, decides for each schema
        /// whether to skip, rewrite a control name or add a widget, and then flags which kept
        /// functions the formulas call. Each schema has its own catch, so one failure does not stop
        /// the loop.
        /// </summary>
        private void RegisterMissingFunctions(ICallContext context, Workbook wb, WidgetSchemas schemas, Stopwatch stopwatch)
        {
            var fileKey = context.FilePath ?? string.Empty;
            // A new registration starts with no incomplete mark for the file. Marks added during
            // this run decide whether PersistCalledFunctions may write the unused list.
            _incompleteFormulaScans.Remove(fileKey);
            // Replaces any earlier kept set for the file, so only functions kept by this
            // registration can be recorded as unused.
            var keptKeys = _keptFunctionKeys[fileKey] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var registeredById = new Dictionary<int, Widget>();
            var boundNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> metricNames = null;
            HashSet<string> storedKeys = null;
            var hasSavedFunctions = false;

            foreach (var pair in _ctrl.WP.Widgets.For(context).GetFunctionWidgetsByFileName(context.FilePath, false))
            {
                var existing = pair.Value;
                // True as soon as any existing function widget for the file has been saved. It is
                // used below to decide whether new widgets start in memory only.
                hasSavedFunctions |= existing != null && !existing.OnlyInMemory;
                // Widgets without a positive schema id are not indexed, so a catalog schema can
                // never match them by id.
                if (existing != null && existing.SchemaId > 0)
                {
                    registeredById[existing.SchemaId] = existing;
                    var existingName = WidgetHelpers.SafeSchemaName(existing);
                    if (!string.IsNullOrWhiteSpace(existingName))
                    {
                        boundNames.Add(existingName);
                    }
                }
            }

            _removedFunctionIds.TryGetValue(fileKey, out var removedIds);
            var kept = new List<Widget>();
            HashSet<string> knownUnused = null;
            var registered = 0;
            var failedWrites = 0;
            var consecutiveFailedWrites = 0;
            var aborted = false;

            foreach (var schema in schemas)
            {
                if (context.Cts.IsCancellationRequested)
                {
                    break;
                }
                // Checked before each schema. Three rejected control-name writes in a row stop the
                // loop. For example, fail, fail, success resets the counter to 0, while fail,
                // fail, fail stops it before the next schema.
                if (consecutiveFailedWrites >= AutoAddMaxConsecutiveFailedWrites)
                {
                    LogHelper.Warn($"{nameof(AutoAddAllFunctions)} -> Excel rejected {consecutiveFailedWrites} control-name writes in a row; stopping registration for this open");
                    aborted = true;
                    break;
                }

                try
                {
                    if (string.IsNullOrWhiteSpace(schema.Name))
                    {
                        LogHelper.Warn($"{nameof(AutoAddAllFunctions)} -> skipping function id={schema.Id} with empty name");
                        continue;
                    }

                    // The function already has a widget. Only its control name is written again,
                    // and only when the name is gone from the workbook; the write counts as a
                    // registration.
                    if (registeredById.TryGetValue(schema.Id, out var existing) && existing != null)
                    {
                        if (wb.TryGetNamedValue(existing.WidgetControlNamedRange) == null)
                        {
                            TrackWrite(WriteControlName(wb, existing), ref failedWrites, ref consecutiveFailedWrites);
                            registered++;
                        }
                        continue;
                    }

                    // Schemas the user deleted this session stay out until AddOrUpdate lifts the
                    // removal.
                    if (removedIds != null && removedIds.ContainsKey(schema.Id))
                    {
                        LogHelper.Info($"{nameof(AutoAddAllFunctions)} -> skipping function id={schema.Id}: removed by the user this session");
                        continue;
                    }

                    // Another function already uses this name, so adding this schema would give
                    // two functions one name.
                    if (boundNames.Contains(schema.Name))
                    {
                        LogHelper.Info($"{nameof(AutoAddAllFunctions)} -> skipping function id={schema.Id}: name '{schema.Name}' already bound in workbook (DR-50530)");
                        continue;
                    }

                    // Built once, on the first schema that reaches this check, and reused for the
                    // rest of the loop.
                    metricNames = metricNames ?? MetricHoldingNames(context, wb);
                    if (metricNames.Contains(schema.Name))
                    {
                        LogHelper.Info($"{nameof(AutoAddAllFunctions)} -> skipping function id={schema.Id}: its name holds a metric (DR-54473)");
                        continue;
                    }

                    storedKeys = storedKeys ?? StoredFunctionKeys(wb);
                    // A new widget is saved, not in memory only, when its key is already stored,
                    // or when nothing is stored yet although the file has saved functions. For
                    // example, if the stored keys hold the key for id 7, schema 7 gets false. If
                    // the stored keys are empty and a saved widget exists, every schema gets
                    // false. If the stored keys hold only other ids, the schema gets true.
                    var onlyInMemory = !(storedKeys.Count == 0 && hasSavedFunctions)
                        && !storedKeys.Contains(WidgetBaseInfo.BuildWidgetKey(schema.Id, 0));

                    var widget = AddNewFunction(context, wb, schema, onlyInMemory, out var controlWritten, out var nameKept);
                    // A kept control name counts as a successful write and resets the
                    // consecutive-failure count.
                    TrackWrite(controlWritten, ref failedWrites, ref consecutiveFailedWrites);
                    // The control name already named this function. A kept function already listed
                    // as unused in storage is not scanned for formula calls again.
                    if (nameKept)
                    {
                        keptKeys.Add(widget.Key);
                        knownUnused = knownUnused ?? KnownUnusedFunctionKeys(wb);
                        if (!knownUnused.Contains(widget.Key))
                        {
                            kept.Add(widget);
                        }
                    }

                    // Indexing the new widget by id and by name makes a repeated id or name later
                    // in the list take the existing-widget or skip path.
                    registeredById[schema.Id] = widget;
                    boundNames.Add(schema.Name);
                    registered++;
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, $"{nameof(AutoAddAllFunctions)} -> failed to register function id={schema.Id}");
                }
            }

            // Stopping early leaves some schemas unregistered, so the unused list must not be
            // written for this file.
            if (aborted || context.Cts.IsCancellationRequested)
            {
                MarkFormulaScanIncomplete(context, "registration stopped early");
            }

            // Runs even after an early stop, over the functions kept so far.
            FlagKeptFunctionsUsedByFormulas(context, wb, kept);
            // written is registered minus failed writes. For example, 10 registered with 2
            // rejected writes logs written=8.
            LogHelper.Info($"{nameof(AutoAddAllFunctions)} -> registered {registered} function(s) for {context.FilePath} in {stopwatch.ElapsedMilliseconds} ms (written={registered - failedWrites}, failedWrites={failedWrites}, aborted={aborted})");
        }

        private HashSet<string> KnownUnusedFunctionKeys(Workbook wb)
        {
            try
            {
                // Returns an empty set when storage returns null or throws. Then every kept
                // function is scanned for formula calls.
                return new HashSet<string>(_ctrl.DataStorage.LoadUnusedFunctionKeys(wb) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, nameof(KnownUnusedFunctionKeys));
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        // Marks each kept function whose control name a formula in the workbook calls.
        private void FlagKeptFunctionsUsedByFormulas(ICallContext context, Workbook wb, List<Widget> kept)
        {
            if (kept.Count == 0)
            {
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            // Indexed by control name so each formula match is a single lookup. If two kept
            // widgets share a control name, the later one wins.
            var byControlName = new Dictionary<string, Widget>(StringComparer.OrdinalIgnoreCase);
            foreach (var widget in kept)
            {
                byControlName[widget.WidgetControlNamedRange] = widget;
            }

            var formulaCount = 0;
            // ReadFormulas is lazy. The break below disposes the enumerator, which runs its
            // finally blocks and releases the sheet and area COM objects.
            foreach (var formula in ReadFormulas(context, wb))
            {
                formulaCount++;
                // String literals, bracketed workbook or table references and quoted sheet names
                // are blanked, so a function name inside text does not count as a call.
                // Upper-casing does not affect the lookup, because the dictionary ignores case.
                foreach (Match match in MetricFunctions.FunctionLookupMatches(StringLiteral.Replace(formula, "\"\"").ToUpperInvariant(), _ctrl.Functions.DrGetNewFunctionRecognizerRegEx))
                {
                    // Strips an implicit-intersection @, parentheses and whitespace around the
                    // matched name.
                    var name = match.Groups[1].Value.Trim().TrimStart('@', '(').TrimEnd(')').Trim();
                    // Keeps the text after the last '!', so a sheet-qualified reference matches
                    // too. When there is no '!', LastIndexOf returns -1 and Substring(0) keeps the
                    // whole name; "SHEET1!SALES" becomes "SALES".
                    name = name.Substring(name.LastIndexOf('!') + 1);
                    if (byControlName.TryGetValue(name, out var widget))
                    {
                        widget.CalledByFormula = true;
                        // Each name is flagged once, and the dictionary shrinks until it is empty.
                        byControlName.Remove(name);
                    }
                }

                // Once every kept function has been found, the remaining formulas are not read.
                if (byControlName.Count == 0)
                {
                    break;
                }
            }

            LogHelper.Info($"{nameof(AutoAddAllFunctions)} -> formulas use {kept.Count - byControlName.Count} of {kept.Count} kept function(s), {formulaCount} formulas read in {stopwatch.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// A lazy iterator over the formula text of every scanned worksheet. The sheets are listed
        /// on the first MoveNext, not at the call. Cancellation is checked before each area and
        /// marks the scan incomplete. Each sheet's area objects are released after that sheet, and
        /// all sheets are released when enumeration ends or is disposed early. The method is
        /// virtual so a subclass can supply formulas without Excel.
        /// </summary>
        protected virtual IEnumerable<string> ReadFormulas(ICallContext context, Workbook wb)
        {
            var sheets = WorksheetsToScan(context, wb);
            try
            {
                foreach (var sheet in sheets)
                {
                    var areas = FormulaAreas(context, sheet);
                    try
                    {
                        for (var index = 1; index <= areas.Count; index++)
                        {
                            if (context.Cts.IsCancellationRequested)
                            {
                                MarkFormulaScanIncomplete(context, "cancelled");
                                yield break;
                            }

                            foreach (var formula in AreaFormulas(context, areas, index))
                            {
                                yield return formula;
                            }
                        }
                    }
                    finally
                    {
                        areas.Release();
                    }
                }
            }
            finally
            {
                foreach (var sheet in sheets)
                {
                    Release(sheet);
                }
            }
        }

        protected void MarkFormulaScanIncomplete(ICallContext context, string reason)
        {
            // The mark lasts until the next RegisterMissingFunctions or the workbook's close, and
            // it blocks the unused-function write in PersistCalledFunctions.
            _incompleteFormulaScans.Add(context.FilePath ?? string.Empty);
            LogHelper.Warn("ReadFormulas -> " + reason + "; functions used only by the unread formulas stay unflagged until a Refresh");
        }

        protected bool IsFormulaScanIncomplete(ICallContext context)
        {
            return _incompleteFormulaScans.Contains(context.FilePath ?? string.Empty);
        }

        /// <summary>
        /// Returns the worksheets to scan, and the caller owns them and must release them. Chart
        /// sheets, which are not Worksheet, and the storage and agent sheets are released at once.
        /// A sheet whose name cannot be read is released, marks the scan incomplete and is skipped,
        /// while the loop goes on.
        /// </summary>
        private List<Worksheet> WorksheetsToScan(ICallContext context, Workbook wb)
        {
            var result = new List<Worksheet>();
            Sheets worksheets = null;
            try
            {
                worksheets = wb.Worksheets;
                var count = worksheets.Count;
                for (var index = 1; index <= count; index++)
                {
                    object item = worksheets[index];
                    try
                    {
                        var sheet = item as Worksheet;
                        if (sheet == null || IsSystemSheet(sheet.Name))
                        {
                            Release(item);
                            continue;
                        }
                        result.Add(sheet);
                    }
                    catch (Exception ex)
                    {
                        Release(item);
                        ExceptionUtils.LogExceptionWarn(ex, "ReadFormulas -> reading a worksheet's name");
                        MarkFormulaScanIncomplete(context, "a worksheet's name could not be read");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "ReadFormulas -> listing worksheets");
                MarkFormulaScanIncomplete(context, "the worksheets could not be listed");
            }
            finally
            {
                Release(worksheets);
            }
            return result;
        }

        private bool IsSystemSheet(string name)
        {
            // Both comparisons ignore case.
            return StringUtils.CmpNoCase(name, _ctrl.DataStorage.StorageContainerName) || StringUtils.CmpNoCase(name, "__dr_agent");
        }

        /// <summary>
        /// Always returns an object. On a sheet with no formulas, or after a failure, Count stays 0
        /// and the caller's loop does nothing. Objects already obtained before a failure are still
        /// released through Release.
        /// </summary>
        private SheetFormulaAreas FormulaAreas(ICallContext context, Worksheet sheet)
        {
            var areas = new SheetFormulaAreas();
            try
            {
                areas.Used = sheet.UsedRange;
                areas.Formulas = areas.Used.SpecialCells(XlCellType.xlCellTypeFormulas, Type.Missing);
                areas.Areas = areas.Formulas.Areas;
                areas.Count = areas.Areas.Count;
            }
            catch (COMException ex) when (ex.HResult == NoCellsFound)
            {
                // The sheet has no formulas.
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "ReadFormulas -> listing a sheet's formula areas");
                MarkFormulaScanIncomplete(context, "a sheet's formulas could not be listed");
            }
            return areas;
        }

        /// <summary>
        /// Range.Formula gives a string for a one-cell area and a two-dimensional object array for
        /// a larger one. The loop uses the array's own bounds and keeps only string entries. A
        /// failure returns what was collected and marks the scan incomplete.
        /// </summary>
        private List<string> AreaFormulas(ICallContext context, SheetFormulaAreas areas, int index)
        {
            var result = new List<string>();
            Range area = null;
            try
            {
                area = areas.Areas[index];
                object formula = area.Formula;
                if (formula is string single)
                {
                    result.Add(single);
                }
                else if (formula is object[,] block)
                {
                    var lastRow = block.GetUpperBound(0);
                    var lastColumn = block.GetUpperBound(1);
                    for (var row = block.GetLowerBound(0); row <= lastRow; row++)
                    {
                        for (var column = block.GetLowerBound(1); column <= lastColumn; column++)
                        {
                            if (block[row, column] is string text)
                            {
                                result.Add(text);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "ReadFormulas -> reading a formula area");
                MarkFormulaScanIncomplete(context, "a formula area could not be read");
            }
            finally
            {
                Release(area);
            }
            return result;
        }

        private static void Release(object comObject)
        {
            // Non-COM or null values are ignored, so partly filled holders can be released.
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                MarshalHelpers.ReleaseComObject(comObject);
            }
        }

        // Saves the called in-memory functions to the file and records the kept ones
        // no formula calls.
        /// <summary>
        /// Published items are kept by the publish-object manager; this provider has none.
        /// </summary>
        public List<string> GetSheetNamesWithDeletedPublishItems(ICallContext context) => new List<string>();

        /// <summary>
        /// Writes in-memory widgets that a formula called to the file's stored configs, then
        /// records which kept functions no formula calls. It returns early when the file has no
        /// function widgets, and it skips the unused list when the formula scan was incomplete or
        /// no registration ran this session.
        /// </summary>
        public void PersistCalledFunctions(ICallContext context)
        {
            try
            {
                object document = context.RunningApp.Document;
                var widgets = _ctrl.WP.Widgets.For(context);
                if (widgets.GetFunctionWidgetsByFileName(context.FilePath, false).Count == 0)
                {
                    return;
                }

                var called = widgets.CalledOnlyInMemory;
                if (called.Count > 0)
                {
                    // After saving, storage is read again and only widgets whose key is actually
                    // stored are marked as persisted. The log therefore shows how many of the
                    // called functions were saved.
                    _ctrl.DataStorage.SaveWidgetConfigs(document, called.AllConfigs, true);
                    var saved = MarkPersisted(document, called.Values);
                    LogHelper.Info($"{nameof(PersistCalledFunctions)} -> saved {saved} of {called.Count} called function(s) to dr_control for {context.FilePath}");
                }

                if (IsFormulaScanIncomplete(context))
                {
                    LogHelper.Info("PersistCalledFunctions -> uncalled functions not recorded: the formula scan was incomplete");
                    return;
                }

                // No kept set means AutoAddAllFunctions has not run for this file, so there is
                // nothing to record.
                if (!_keptFunctionKeys.TryGetValue(context.FilePath ?? string.Empty, out var keptKeys))
                {
                    return;
                }

                // The unused list takes only kept, in-memory, uncalled new-formula widgets. Saved
                // widgets and widgets registered with a new control name are never listed.
                var unused = widgets.GetFunctionWidgetsByFileName(context.FilePath, false).Values
                    .Where(w => w != null && w.OnlyInMemory && !w.CalledByFormula && WidgetHelpers.IsNewFormula(w.Config) && keptKeys.Contains(w.Key))
                    .Select(w => w.Key)
                    .ToList();
                if (!_ctrl.DataStorage.SaveUnusedFunctionKeys(document, unused))
                {
                    LogHelper.Warn("PersistCalledFunctions -> the dr_functions_unused write was rejected; the record stays stale until the next save");
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(PersistCalledFunctions));
            }
        }

        /// <summary>
        /// Lets a function the user adds again take part in the next registration.
        /// </summary>
        private void LiftRemoval(ICallContext context, int id)
        {
            if (_removedFunctionIds.TryGetValue(context.FilePath ?? string.Empty, out var ids))
            {
                ids.TryRemove(id, out _);
            }
        }

        private void PersistUserAdded(Workbook wb, Widget widget)
        {
            // Only widgets still in memory only are saved; a saved widget is left as it is.
            if (widget == null || !widget.OnlyInMemory)
            {
                return;
            }

            try
            {
                _ctrl.DataStorage.SaveWidgetConfigs(wb, new WidgetConfigs(new[] { widget.Config }), true);
                MarkPersisted(wb, new[] { widget });
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(PersistUserAdded));
            }
        }

        /// <summary>
        /// Flips OnlyInMemory only for widgets whose key storage now returns. A save that did not
        /// land leaves the widget in memory only, so a later save can try again. Returns the number
        /// marked.
        /// </summary>
        private int MarkPersisted(object document, IEnumerable<Widget> widgets)
        {
            var storedKeys = StoredFunctionKeys(document);
            var marked = 0;
            foreach (var widget in widgets)
            {
                if (storedKeys.Contains(widget.Key))
                {
                    widget.OnlyInMemory = false;
                    marked++;
                }
            }
            return marked;
        }

        /// <summary>
        /// Keys of stored configs of the Function kind. Null configs, null keys and other kinds are
        /// left out, and there is an empty set when storage holds nothing.
        /// </summary>
        private HashSet<string> StoredFunctionKeys(object document)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var configs = _ctrl.DataStorage.LoadWidgetConfigs(document);
            if (configs == null)
            {
                return keys;
            }

            foreach (var config in configs)
            {
                if (config?.Key != null && config.Kind == WidgetKind.Function)
                {
                    keys.Add(config.Key);
                }
            }
            return keys;
        }

        /// <summary>
        /// Counts a rejected write in both totals. A success resets only the consecutive count, so
        /// failedWrites keeps the total for the log.
        /// </summary>
        private static void TrackWrite(bool written, ref int failedWrites, ref int consecutiveFailedWrites)
        {
            if (written)
            {
                consecutiveFailedWrites = 0;
                return;
            }

            failedWrites++;
            consecutiveFailedWrites++;
        }

        private bool WriteControlName(Workbook wb, Widget widget)
        {
            // The control name holds the widget's tick value. False means the name manager
            // rejected the write.
            return _ctrl.NameRangesManager.TryAddNamedValue(wb, widget.WidgetControlNamedRange, widget.WidgetControlTick);
        }

        // Reports stored function configs that no widget was loaded for: a known deleted
        // schema gets its error directly, any other one is asked for with a probe request.
        public async Task DetectAndReportDeletedUnloadedFunctions(ICallContext context, Widgets loadedFunctions)
        {
            var widgetConfigs = _ctrl.DataStorage.LoadWidgetConfigs(context.RunningApp.Document)?.GetFunctions();
            if (widgetConfigs == null || widgetConfigs.Count == 0)
            {
                return;
            }

            // Falls back to the passed widgets when no collection exists for the context.
            var currentWidgets = _ctrl.WP.Widgets.For(context)?.GetFunctionWidgetsByFileName(context.FilePath, false) ?? loadedFunctions;
            // Takes the captured cells out of the map, so each capture is reported at most once.
            UDFCntx._capturedDeletedCells.TryRemove(context.FilePath, out var capturedCells);

            foreach (var config in widgetConfigs)
            {
                // A config with a widget in either collection is loaded and needs no report.
                if (currentWidgets.GetFunctionByKey(config.Key) != null || loadedFunctions.GetFunctionByKey(config.Key) != null)
                {
                    continue;
                }
                if (context.Cts.IsCancellationRequested)
                {
                    break;
                }

                // Clears earlier missing-in-file errors for this key, so the report below replaces
                // them and does not add to them.
                var errors = _ctrl.DataErrorsAPI.Get(context.FilePath);
                if (errors != null)
                {
                    var ticketIds = errors.Values
                        .Where(e => e.DataErrorType == DataErrorType.function_missing_in_file_ID && WidgetBaseInfo.GetWidgetKeyFromNameRangeFunctionValue(e.Id) == config.Key)
                        .Select(e => e.TicketId)
                        .ToList();
                    if (ticketIds.Count > 0)
                    {
                        _ctrl.DataErrorsAPI.ClearForIds(context.FilePath, ticketIds);
                    }
                }

                string capturedCell = null;
                if (capturedCells != null)
                {
                    capturedCells.TryGetValue(config.Key, out capturedCell);
                }

                // A deleted schema already cached with one of these two codes gets its error
                // directly, without a server call.
                if (OrphanSchemaCache.KnownDeletedSchemas.TryGetValue(context.FilePath, out var deletedSchemas)
                    && deletedSchemas.TryGetValue(config.Key, out var deletedInfo)
                    && (deletedInfo.ErrorCode == "function_not_found" || deletedInfo.ErrorCode == "schema_unavailable"))
                {
                    _ctrl.FunctionsAPI.EmitDeletedFunctionError(context, config.Key, deletedInfo.ErrorCode, deletedInfo.SchemaName, capturedCell, null);
                    continue;
                }

                LogHelper.Debug($"DetectAndReportDeletedUnloadedFunctions: cache miss for {config.Key} on {context.FilePath}");
                // IdOrZeroFromKey gives 0 when the key holds no id. The temporary widget exists
                // only for the probe and is never added to the collection.
                var id = WidgetBaseInfo.IdOrZeroFromKey(config.Key);
                var widget = new Widget(context.FilePath, config.Key, WidgetKind.Function)
                {
                    Config = config,
                    Schema = new WidgetSchema { Id = id, Name = config.WidgetName }
                };
                // The captured cell is tied to the probe's single query key, so the error for the
                // response can point at that cell.
                var callerCells = capturedCell == null ? null : new Dictionary<string, string> { { ProbeClientKey, capturedCell } };
                var request = JsonUtils.Serialize(BuildProbeRequest(ProbeClientKey), true, false, false);
                // Probes are awaited one at a time, in config order.
                await _ctrl.FunctionsAPI.GetFunctionData(context, widget, request, false, callerCells, null, null);
            }
        }

        // Readiness attempts for the widget of a probe request.
        public const int ProbeMaxAttempts = 3;

        // Client key of the single query in a probe request.
        internal const string ProbeClientKey = "0";

        // Set while a detached off-UI warm task is running; exchange-guarded so
        // a timed-out task still in flight does not stack another one.
        private int _warmInFlight;

        // Fetch -> recalc cycles a refresh may run while data is still missing.
        private const int MaxRefreshCycles = 10;

        // Rejected control-name writes in a row that stop a registration.
        private const int AutoAddMaxConsecutiveFailedWrites = 3;

        /// <summary>
        /// Flag read by IsCleanupGuardByConfigEnabled to choose the config-based cleanup.
        /// </summary>
        private const string CleanupGuardByConfigFlag = "functions__cleanup_guard_by_config";

        /// <summary>
        /// Three alternatives: a double-quoted string, a bracketed part that may hold one nested
        /// bracket level and quote-escaped characters, and a single-quoted name with doubled quotes
        /// that is directly followed by '!'. The lookahead keeps the '!' in the text, so the sheet
        /// stripping in FlagKeptFunctionsUsedByFormulas still works.
        /// </summary>
        private static readonly Regex StringLiteral = new Regex(@"""[^""]*""|\[(?:'.|[^\[\]']|\[(?:'.|[^\[\]'])*\])*\]|'(?:[^']|'')*'(?=!)", RegexOptions.Compiled);

        /// <summary>
        /// Only these codes from a probe are copied onto the widget AddUnlistedMetric adds.
        /// Matching is ordinal and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> ProbeReasonCodes = new HashSet<string>(StringComparer.Ordinal)
        {
            "METRIC_NOT_FOUND",
            "ACCESS_DENIED",
            "SEMANTIC_LAYER_NOT_ENABLED"
        };

        /// <summary>
        /// Allows an optional leading '=' and either '.' or ',' before the fraction, which may be
        /// absent. For example, ="widget_12_0_tt_3.5" and "widget_12_0_tt_3" both match.
        /// </summary>
        private static readonly Regex ControlTickValue = new Regex(@"^=?""widget_\d+_\d+_tt_\d+([.,]\d+)?""$", RegexOptions.Compiled);

        // Reads the exit flag from the cache only, without touching the network:
        //   true/false - the cached value, or false when there is no flag context
        //   null       - the value is not cached yet; the caller treats the exit as
        //                off and evaluates again on the next cycle
        protected virtual bool? IsStalledRefreshExitEnabled()
        {
            try
            {
                if (!TryBuildFeatureFlagsContext(out var ctx))
                {
                    LogHelper.Info($"{nameof(IsStalledRefreshExitEnabled)} -> no valid flag context (org/user unset); exit stays off");
                    return false;
                }

                // A cache-only lookup. A miss returns null and never waits for the network.
                if (!UnleashFeatureFlagsProvider.TryGetCachedEnabled("functions__stalled_refresh_exit", ctx, out var flag))
                {
                    LogHelper.Info($"{nameof(IsStalledRefreshExitEnabled)} -> flag not warm yet; exit stays off this cycle");
                    return null;
                }

                return flag;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, $"{nameof(IsStalledRefreshExitEnabled)} — fail-closed to false");
                return false;
            }
        }

        // Kicks off (at most one at a time) a warm of the flag cache off the UI
        // thread, bounded by a 10s timeout. The detached task only uses the flag
        // context captured before it starts.
        protected virtual void WarmRefreshFeatureFlags()
        {
            FeatureFlagsContext ctx;
            try
            {
                // Without a flag context there is nothing to warm.
                if (!TryBuildFeatureFlagsContext(out ctx)) { return; }
                // Nothing to warm when the flag is already cached.
                if (UnleashFeatureFlagsProvider.TryGetCachedEnabled("functions__stalled_refresh_exit", ctx, out _))
                {
                    return;
                }
                // Sets the marker to 1 only if it was 0. A non-zero previous value means a warm
                // task is still running, possibly past its timeout, and this call returns.
                if (Interlocked.CompareExchange(ref _warmInFlight, 1, 0) != 0) { return; }

                // The task is discarded. Its own catches log failures, so nothing is left
                // unobserved.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                        {
                            await UnleashFeatureFlagsProvider
                                .PrefetchAsync(new[] { "functions__stalled_refresh_exit" }, ctx, cts.Token)
                                .ConfigureAwait(false);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        LogHelper.Debug($"{nameof(WarmRefreshFeatureFlags)} — warm timed out; will retry next refresh");
                    }
                    catch (Exception exTask)
                    {
                        ExceptionUtils.LogExceptionWarn(exTask, nameof(WarmRefreshFeatureFlags));
                    }
                    finally
                    {
                        // Cleared in the finally, so a timed-out or failed warm lets the next
                        // refresh try again.
                        Volatile.Write(ref _warmInFlight, 0);
                    }
                });
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, $"{nameof(WarmRefreshFeatureFlags)} — continuing without a warm flag");
            }
        }

        // Builds the flag identity from the organization and user of the add-in's settings.
        // Returns false when either is not set: there is nothing to send the lookup for,
        // and the caller must treat the flag as off.
        private bool TryBuildFeatureFlagsContext(out FeatureFlagsContext ctx)
        {
            ctx = null;
            var settings = _ctrl?.AppContext?.ConfigSettings;
            // A zero organization or user id counts as unset.
            if (settings == null || settings.OrganizationId == 0 || settings.UserId == 0)
            {
                return false;
            }
            ctx = new FeatureFlagsContext(
                organizationId: settings.OrganizationId,
                userId: settings.UserId,
                environment: settings.GetEnvironment());
            return true;
        }

        // Opt-in switch for the config-based orphan-name cleanup; off when the flag
        // can not be read.
        protected virtual bool IsCleanupGuardByConfigEnabled()
        {
            try
            {
                var settings = _ctrl?.AppContext?.ConfigSettings;
                // Unlike TryBuildFeatureFlagsContext, missing settings become zero ids and an
                // empty environment, and the lookup goes through IsEnabled instead of the
                // cache-only call.
                var ctx = new FeatureFlagsContext(
                    organizationId: settings?.OrganizationId ?? 0,
                    userId: settings?.UserId ?? 0,
                    environment: settings?.GetEnvironment() ?? string.Empty);
                return UnleashFeatureFlagsProvider.IsEnabled(CleanupGuardByConfigFlag, ctx);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, $"{nameof(IsCleanupGuardByConfigEnabled)} — fail-closed to false");
                return false;
            }
        }

        // Flag-on cleanup path: a function control name is deleted only when no stored
        // config row holds its function and no in-memory widget owns it. Nothing is
        // deleted when the file holds no function configs at all.
        private void CleanupUnusedFunctionNamedRangesByConfig(ICallContext context)
        {
            try
            {
                var widgetConfigs = _ctrl.DataStorage.LoadWidgetConfigs(context.RunningApp.Document)?.GetFunctions() ?? new WidgetConfigs();
                LogHelper.Info($"{GetType().Name}.{nameof(CleanupUnusedFunctionNamedRangesByConfig)}. Live function configs: {widgetConfigs.Count}");
                // With no stored function configs every name would look orphaned, so nothing is
                // deleted.
                if (widgetConfigs.Count == 0) { return; }

                var widgets = _ctrl.WP.Widgets.For(context);
                var workbook = context.RunningApp.Document.AsWorkbook();
                // Requires the leading '=' and a '.' decimal part, so it is narrower than
                // ControlTickValue.
                var regex = new Regex(@"=""widget_\d+_\d+_tt_\d+\.\d+""", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

                var nameRangeManager = _ctrl.NameRangesManager;
                var namesCandidates = nameRangeManager.GetNamesWithValuesByValueRegex(workbook, regex);
                foreach (var nameWithValue in namesCandidates)
                {
                    try
                    {
                        var key = WidgetBaseInfo.GetWidgetKeyFromNameRangeFunctionValue(nameWithValue.ValueText);
                        var hasConfig = widgetConfigs.GetForWidget(key) != null;
                        // A name is deleted only when its key has no config row and no in-memory
                        // widget owns it. When there is no widget at all, the null-conditional
                        // gives null, which is not true, so the name is deleted.
                        if (!hasConfig
                            && widgets.GetFunctionByKey(key)?.OnlyInMemory != true)
                        {
                            // A widget that only lives in memory has no config row yet,
                            // so its control name is kept.
                            nameRangeManager.SafeDelete(workbook, nameWithValue.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"{GetType().Name}.{nameof(CleanupUnusedFunctionNamedRangesByConfig)} - Could not remove unused name range with value = {nameWithValue.ValueText}");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(CleanupUnusedFunctionNamedRangesByConfig)} - Failed!");
            }
        }
        
        protected virtual bool IsEmptyDataDiagnosticsEnabled()
        {
            try
            {
                var settings = _ctrl?.AppContext?.ConfigSettings;
                // Same context rules as IsCleanupGuardByConfigEnabled: zero ids when settings are
                // missing, and false when the lookup throws.
                var ctx = new WELRAREX.FeatureFlags.FeatureFlagsContext(
                    organizationId: settings?.OrganizationId ?? 0,
                    userId: settings?.UserId ?? 0,
                    environment: settings?.GetEnvironment() ?? string.Empty);
                return WELRAREX.FeatureFlags.UnleashFeatureFlagsProvider
                    .IsEnabled("functions__empty_data_diagnostics", ctx);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "IsEmptyDataDiagnosticsEnabled — fail-closed to false");
                return false;
            }
        }
        
        /// <summary>
        /// Adds widgets for the given configs' metrics in one catalog request. A listed metric goes
        /// through AddOrUpdate with its schema; an unlisted one is probed and added from its stored
        /// config. Failures other than cancellation are logged and swallowed, and cancellation
        /// propagates to the caller.
        /// </summary>
        public override async Task LoadMetrics(ICallContext context, WidgetConfigs allConfigs)
        {
            var metricConfigs = allConfigs?.GetMetrics();
            // IsNullOrEmpty also covers a null result, so no configs and the feature off both
            // return at once.
            if (metricConfigs.IsNullOrEmpty() || !MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                return;
            }

            try
            {
                var result = await _ctrl.FunctionsAPI.GetMetrics(context, metricConfigs.AllIds).ConfigureAwait(false);
                // An unsuccessful or missing status ends the load without adding anything.
                if (result.Item2?.Success != true)
                {
                    return;
                }

                foreach (var config in metricConfigs)
                {
                    if (context.Cts.IsCancellationRequested) return;

                    var schema = result.Item1?.FirstOrDefault(s => s.Id == config.Id);
                    if (schema != null)
                    {
                        await AddOrUpdate(context, config, schema);
                    }
                    else
                    {
                        // Absent from the catalog: the file's own record is the last source of truth.
                        await AddUnlistedMetric(context, config);
                    }
                }

                await _ctrl.UI.SynchronizationContext;

                var widgets = _ctrl.WP.Widgets.For(context);
                // Existence-check errors are cleared only when every requested metric now has a
                // widget. A single missing one keeps them.
                if (metricConfigs.All(c => widgets.GetWidgetByKey(c.Key, WidgetKind.Metric) != null))
                {
                    _ctrl.DataErrorsAPI?.ClearAllForType(context.FilePath, DataErrorType.function_existence_check_failed);
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Fire-and-forget otherwise: the next refresh retries.
                LogHelper.Warn($"LoadMetrics failed: {ex.GetType().Name}");
            }
        }

        public override async Task LoadUnloadedMetrics(ICallContext context)
        {
            // The UI context is entered first and entered again in the finally, so the caller
            // always resumes on the UI thread, even after an error.
            await _ctrl.UI.SynchronizationContext;
            if (!MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                return;
            }

            try
            {
                try
                {
                    var unloaded = UnloadedStoredMetrics(context);
                    if (unloaded.Count == 0)
                    {
                        return;
                    }

                    LogHelper.Info($"LoadUnloadedMetrics -> {unloaded.Count} stored metric(s) not loaded, asking the catalog again");
                    await LoadMetrics(context, unloaded).ConfigureAwait(false);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    LogHelper.Warn("LoadUnloadedMetrics failed: " + ex.GetType().Name + " StackTrace=" + ex.StackTrace);
                    ExceptionUtils.LogExceptionDebug(ex, "LoadUnloadedMetrics failed", null, false);
                }
            }
            finally
            {
                await _ctrl.UI.SynchronizationContext;
            }
        }

        private WidgetConfigs UnloadedStoredMetrics(ICallContext context)
        {
            var unloaded = new WidgetConfigs();
            // Stored metric configs with no Metric widget in the collection. Returns an empty set
            // when storage or its metrics are missing.
            var stored = _ctrl.DataStorage?.LoadWidgetConfigs(context.RunningApp.Document)?.GetMetrics();
            if (stored.IsNullOrEmpty())
            {
                return unloaded;
            }

            var widgets = _ctrl.WP.Widgets.For(context);
            unloaded.AddRange(stored.Where(c => widgets.GetWidgetByKey(c.Key, WidgetKind.Metric) == null));
            return unloaded;
        }

        /// <summary>
        /// Recalculates DR.METRIC cells that have no widget. The registry is filled from a
        /// worksheet search the first time for each file, and cells that no longer hold a metric
        /// call are forgotten. With the feature off, the file's cells are dropped and nothing is
        /// recalculated.
        /// </summary>
        private void RecalcWidgetlessMetricCells(ICallContext context)
        {
            var registry = _ctrl.WidgetlessMetricCells;
            if (registry == null)
            {
                return;
            }

            if (!MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                registry.Remove(context.FilePath);
                return;
            }

            if (!registry.IsSeeded(context.FilePath))
            {
                SeedWidgetlessMetricCells(context, registry);
            }

            try
            {
                var cells = registry.For(context.FilePath);
                if (cells.Count == 0)
                {
                    return;
                }

                LogHelper.Debug($"Recalculating {cells.Count} DR.METRIC cell(s) with no widget");
                foreach (var cell in cells)
                {
                    if (!CalculateCell(context, cell))
                    {
                        registry.Forget(context.FilePath, cell);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("RecalcWidgetlessMetricCells failed: " + ex.GetType().Name + " StackTrace=" + ex.StackTrace);
                LogHelper.Debug($"RecalcWidgetlessMetricCells failed: {ex}");
            }
        }

        /// <summary>
        /// A COM refusal leaves the file unmarked, so the search runs again at the next refresh.
        /// Any other failure marks it as seeded, so it is not tried again this session. A null
        /// result, meaning no workbook, also leaves it unmarked.
        /// </summary>
        private void SeedWidgetlessMetricCells(ICallContext context, WidgetlessMetricCells registry)
        {
            try
            {
                var cells = FindMetricErrorCells(context);
                if (cells == null)
                {
                    return;
                }

                var count = 0;
                foreach (var cell in cells)
                {
                    registry.Record(context.FilePath, cell);
                    count++;
                }
                // Marked only after every found cell is recorded.
                registry.MarkSeeded(context.FilePath);
                LogHelper.Debug($"Found {count} DR.METRIC error cell(s) in the workbook");
            }
            catch (COMException ex)
            {
                LogHelper.Warn($"SeedWidgetlessMetricCells: Excel refused the search, HResult=0x{ex.HResult:X8}; retried at the next refresh");
            }
            catch (Exception ex)
            {
                LogHelper.Warn("SeedWidgetlessMetricCells failed: " + ex.GetType().Name + "; not retried this session");
                LogHelper.Debug($"SeedWidgetlessMetricCells failed: {ex}");
                registry.MarkSeeded(context.FilePath);
            }
        }

        // Addresses of the error cells whose formula calls DR.METRIC, on every worksheet.
        protected virtual IEnumerable<string> FindMetricErrorCells(ICallContext context)
        {
            var cells = new List<string>();
            var wb = context.RunningApp?.Document.AsWorkbook();
            if (wb == null)
            {
                return null;
            }

            var worksheets = wb.Worksheets;
            try
            {
                var count = worksheets.Count;
                for (var index = 1; index <= count; index++)
                {
                    var sheet = (Worksheet)worksheets[index];
                    Range used = null;
                    Range found = null;
                    Range errors = null;
                    Areas areas = null;
                    try
                    {
                        used = sheet.UsedRange;
                        // A cheap test: sheets whose formulas never mention DR.METRIC are skipped
                        // before the error-cell search.
                        found = used.Find("DR.METRIC", Type.Missing, XlFindLookIn.xlFormulas, XlLookAt.xlPart, Type.Missing, XlSearchDirection.xlNext, Type.Missing, Type.Missing, Type.Missing);
                        if (found == null)
                        {
                            continue;
                        }

                        try
                        {
                            // Only formula cells whose value is an error are searched. When there
                            // are none, the sheet is skipped, and the finally still releases what
                            // was taken.
                            errors = used.SpecialCells(XlCellType.xlCellTypeFormulas, XlSpecialCellsValue.xlErrors);
                        }
                        catch (COMException ex) when (ex.HResult == NoCellsFound)
                        {
                            continue;
                        }

                        areas = errors.Areas;
                        for (var areaIndex = 1; areaIndex <= areas.Count; areaIndex++)
                        {
                            var area = areas[areaIndex];
                            try
                            {
                                object formula = area.Formula;
                                // Area.Row and Area.Column give the area's top-left cell, which
                                // MetricCallCells offsets by the position in the formula array.
                                cells.AddRange(MetricCallCells(sheet.Name, area.Row, area.Column, formula));
                            }
                            finally
                            {
                                ReleaseCom(area);
                            }
                        }
                    }
                    finally
                    {
                        ReleaseCom(areas);
                        ReleaseCom(errors);
                        ReleaseCom(found);
                        ReleaseCom(used);
                        ReleaseCom(sheet);
                    }
                }
            }
            finally
            {
                ReleaseCom(worksheets);
            }
            return cells;
        }

        private static void ReleaseCom(object comObject)
        {
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                Marshal.ReleaseComObject(comObject);
            }
        }

        /// <summary>
        /// Yields a sheet-qualified address for each cell whose formula calls DR.METRIC outside
        /// text. For an area whose top-left cell is row 5, column 3, entry [2,1] of a block with
        /// lower bounds 1 gives column 3 + 1 - 1 = 3 and row 5 + 2 - 1 = 6. The method is lazy, and
        /// AddRange enumerates it at once.
        /// </summary>
        internal static IEnumerable<string> MetricCallCells(string sheet, int row, int column, object formula)
        {
            var columns = new CallerStringHelper();
            if (formula is object[,] block)
            {
                for (var r = block.GetLowerBound(0); r <= block.GetUpperBound(0); r++)
                {
                    for (var c = block.GetLowerBound(1); c <= block.GetUpperBound(1); c++)
                    {
                        if (block[r, c] is string text && MetricFunctions.HasMetricCallOutsideText(text))
                        {
                            yield return $"{sheet}!{columns.GetColumnLetter(column + c - block.GetLowerBound(1))}{row + r - block.GetLowerBound(0)}";
                        }
                    }
                }
            }
            else if (formula is string single && MetricFunctions.HasMetricCallOutsideText(single))
            {
                yield return $"{sheet}!{columns.GetColumnLetter(column)}{row}";
            }
        }

        // False when the cell no longer holds a DR.METRIC call; a refused recalc keeps the cell.
        protected virtual bool CalculateCell(ICallContext context, string cell)
        {
            // A cell without a sheet part returns false, so the registry forgets it.
            UnreachedFilterMap.SplitCell(UnreachedFilterMap.NormalizeCell(cell), out var sheetName, out var address);
            if (sheetName.Length == 0)
            {
                return false;
            }

            Worksheet sheet = null;
            Range range = null;
            try
            {
                var wb = context.RunningApp.Document.AsWorkbook();
                sheet = wb?.TryGetWorksheetByName(sheetName) as Worksheet;
                range = sheet != null ? sheet.Range[address] : null;
                // A missing sheet or range, or a formula that no longer calls DR.METRIC, also
                // returns false.
                if (range == null || !MetricFunctions.HasMetricCallOutsideText(range.Formula as string))
                {
                    return false;
                }

                // Dirty marks the cell for recalculation so that Calculate recomputes it even when
                // Excel considers it up to date.
                range.Dirty();
                range.Calculate();
                return true;
            }
            catch (COMException ex)
            {
                LogHelper.Debug($"CalculateCell: Excel refused the recalc, HResult=0x{ex.HResult:X8}; kept for the next refresh");
                return true;
            }
            finally
            {
                ReleaseCom(range);
                ReleaseCom(sheet);
            }
        }

        internal void SyncUnreachedFilterCards(ICallContext context)
        {
            var filters = _ctrl.UnreachedFilters?.For(context.FilePath);
            if (filters == null)
            {
                return;
            }

            // With the feature off, the filters are cleared first, so Sync runs against an empty
            // set.
            if (!MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                filters.Clear();
            }

            try
            {
                UnreachedFilterCards.Sync(_ctrl, context.FilePath, filters);
                var groups = filters.Groups;
                if (groups.Count > 0)
                {
                    LogHelper.Info($"Unreached global filters -> {groups.Count} filter/metric pair(s) over {groups.Sum(g => g.CellCount)} cell(s)");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("SyncUnreachedFilterCards failed: " + ex.GetType().Name + " StackTrace=" + ex.StackTrace);
                LogHelper.Debug($"SyncUnreachedFilterCards failed: {ex}");
            }
        }

        // Adds a stored metric the catalog did not list. One probe request runs first,
        // and a known reason code from it is kept on the added widget.
        private async Task AddUnlistedMetric(ICallContext context, WidgetConfig config)
        {
            // The probe widget is never added. Its attempt override limits readiness retries to
            // ProbeMaxAttempts.
            var probe = new Widget(context.FilePath, config.Key, config.Kind)
            {
                Config = config,
                ReadinessAttemptsOverride = ProbeMaxAttempts
            };
            var request = JsonUtils.Serialize(BuildProbeRequest(ProbeClientKey), true, false, false);
            await _ctrl.FunctionsAPI.GetFunctionData(context, probe, request, false, null, null, null);

            // A separate widget is added, and it takes only the probe's error code, when that code
            // is one of the known reasons.
            var widget = new Widget(context.FilePath, config.Key, config.Kind) { Config = config };
            if (probe.MetricErrorCode != null && ProbeReasonCodes.Contains(probe.MetricErrorCode))
            {
                widget.MetricErrorCode = probe.MetricErrorCode;
            }

            // The widget is added on the UI thread.
            await _ctrl.UI.SynchronizationContext;
            _ctrl.WP.Widgets.For(context).AddOrReplaceWidget(context, widget);
        }

        // A request with one query for all values under the given client key.
        internal static FunctionDataRequest BuildProbeRequest(string clientKey)
        {
            var probeQueries = new FunctionDataQueries();
            probeQueries.AddFromParams(clientKey,
                new List<KeyValuePair<string, object>>
                {
                    new KeyValuePair<string, object>(NewFunctionHelpers.AllValues, NewFunctionHelpers.AllValues)
                },
                address: null, aggType: null);
            // The request holds the one query built above.
            return new FunctionDataRequest { Queries = new FunctionDataQueriesList(probeQueries.Values) };
        }

        // Stored widget configs that this session neither produced a widget for nor reloaded,
        // claimed at most once per file via `alreadyRecalced` so the second RefreshData pass is a no-op.
        internal IReadOnlyList<WidgetConfig> TakeDeletedConfigsToRecalc(
            ICallContext context, Widgets loadedFunctions, HashSet<string> alreadyRecalced)
        {
            var widgetConfigs = _ctrl.DataStorage.LoadWidgetConfigs(context.RunningApp.Document)?.GetFunctions();
            if (widgetConfigs == null || widgetConfigs.Count == 0)
            {
                return Array.Empty<WidgetConfig>();
            }

            // The fallback to loadedFunctions applies only when the collection for the context is
            // null.
            var currentWidgets = _ctrl.WP.Widgets.For(context)?.GetFunctionWidgetsByFileName(context.FilePath) ?? loadedFunctions;
            var recalcCandidates = new List<WidgetConfig>();
            foreach (var config in widgetConfigs)
            {
                if (currentWidgets.GetFunctionByKey(config.Key) == null
                    && loadedFunctions.GetFunctionByKey(config.Key) == null
                    && alreadyRecalced.Add(config.Key))
                {
                    recalcCandidates.Add(config);
                }
            }
            return recalcCandidates;
        }

        /// <summary>
        /// For each claimed config, a widget that is never added to the collection is built only to
        /// force recalculation of the cells that still use that config.
        /// </summary>
        private void TriggerDeletedFunctionRecalc(ICallContext context, Widgets loadedFunctions,
            HashSet<string> alreadyRecalced)
        {
            foreach (var config in TakeDeletedConfigsToRecalc(context, loadedFunctions, alreadyRecalced))
            {
                var id = WidgetBaseInfo.IdOrZeroFromKey(config.Key);
                var widgetData = new Widget(context.FilePath, config.Key, WidgetKind.Function)
                {
                    Config = config,
                    Schema = new WidgetSchema { Id = id, Name = config.WidgetName }
                };
                widgetData.ForceFunctionRecals(context.RunningApp, _ctrl.NameRangesManager, false);
            }
        }

        /// <summary>
        /// Gets the missing functions from the ribbon handler registered as
        /// "used_functions_tables_ribbon" and adds each through the widget provider. Functions that
        /// cannot be added are logged and skipped, and the rest are checked against the
        /// organization. Returns the widgets added so far, and an empty list when the handler is
        /// missing or nothing is missing.
        /// </summary>
        private async Task<List<Widget>> TryAddMissingFunctions(ICallContext context, AnalyticsData analytics = null)
        {
            var addedWidgets = new List<Widget>();
            try
            {
                if (!(_ctrl.MenuManager.TryGetHandler("used_functions_tables_ribbon") is IMissingFunctionsProvider provider))
                {
                    LogHelper.Error($"{GetType().Name}.TryAddMissingFunctions - IMissingFunctionsProvider could not be found!");
                    return addedWidgets;
                }

                var missingFunctions = (await provider.GetMissingFunctions(context)).ToList();
                if (!missingFunctions.Any())
                {
                    return addedWidgets;
                }

                foreach (var function in missingFunctions)
                {
                    var newFunction = await _ctrl.WP.TryAddMissingObject(context, function);

                    if (newFunction == null)
                    {
                        LogHelper.Error($"{GetType().Name}.TryAddMissingFunctions - function with key={function.Key} could not be added!");
                        continue;
                    }

                    addedWidgets.Add(newFunction);
                }

                await ReportMissingFunctionsInOrganization(context, missingFunctions);
            }
            catch (Exception ex)
            {             
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(this.TryAddMissingFunctions)}");
            }

            return addedWidgets;
        }
    
        protected void CleanupUnusedFunctionNamedRanges(ICallContext context)
        {
            // With the flag on, only the config-based rule runs and this method returns.
            if (IsCleanupGuardByConfigEnabled())
            {
                CleanupUnusedFunctionNamedRangesByConfig(context);
                return;
            }
            try
            {
                var widgets = _ctrl.WP.Widgets.For(context);
                var workbook = context.RunningApp.Document.AsWorkbook();
                var regex = new Regex(@"=""widget_\d+_\d+_tt_\d+\.\d+""", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

                LogHelper.Info($"{GetType().Name}.{nameof(this.CleanupUnusedFunctionNamedRanges)}. Number of Name Ranges: {workbook.Names.Count}");

                var nameRangeManager = _ctrl.NameRangesManager;
                var namesCandidates = nameRangeManager.GetNamesWithValuesByValueRegex(workbook, regex);
                foreach (var nameWithValue in namesCandidates)
                {
                    var name = nameWithValue.Name;
                    var value = nameWithValue.ValueText;

                    try
                    {
                        var key = Widget.GetWidgetKeyFromNameRangeFunctionValue(value);
                        // This path deletes a control name whenever no loaded function widget has
                        // its key. It does not consult stored configs.
                        if (widgets.GetFunctionByKey(key) == null)
                        {
                            nameRangeManager.SafeDelete(workbook, name);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"{GetType().Name}.{nameof(this.CleanupUnusedFunctionNamedRanges)} - Could not remove unused name range with name = {name?.Name}");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(this.CleanupUnusedFunctionNamedRanges)} - Failed!");
            }
        }

        private async Task ReportMissingFunctionsInOrganization(ICallContext context, List<WidgetMissingItem> missingFunctions)
        {
            try
            {
                if (!missingFunctions.Any())
                {
                    return;
                }

                LogHelper.Warn(GetType().Name + ".TryAddMissingFunctions - Validating all missing functions they exist in organization or not");
                var missingKeys = new HashSet<string>(missingFunctions.Select(mf => mf.Key));
                var missingFunctionsInOrgTester = _ctrl.DataErrorsTester.GetByName("MissingFunctionInOrganization");
                // The tester's result is cleared, and the missing keys go in as the first item of
                // CustomInfo before validating with its cache.
                missingFunctionsInOrgTester.ClearResult();
                missingFunctionsInOrgTester.Result.CustomInfo = new Tuple<HashSet<string>, HashSet<string>>(missingKeys, null);
                missingFunctionsInOrgTester.UseCacheForValidate = true;
                await missingFunctionsInOrgTester.Validate(context, _ctrl);
                missingFunctionsInOrgTester.UseCacheForValidate = false;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".ReportMissingFunctionsInOrganization");
            }
        }

        /// <summary>
        /// Short form for a user-driven add: the widget starts as saved, not in memory only, and
        /// the write outcomes are discarded.
        /// </summary>
        private Widget AddNewFunction(ICallContext context, WidgetSchema schema)
        {
            return AddNewFunction(context, context.RunningApp.Document.AsWorkbook(), schema, false, out _, out _);
        }

        private Widget AddNewFunction(ICallContext context, Workbook wb, WidgetSchema schema, bool onlyInMemory, out bool controlWritten, out bool nameKept)
        {
            // The key comes from the schema id and 0. It is copied to Config.Key after
            // construction, because the key exists only once the widget is built.
            var widget = new Widget(context.FilePath, schema.Id, 0, WidgetKind.Function)
            {
                Schema = schema,
                OnlyInMemory = onlyInMemory,
                Config = new WidgetConfig
                {
                    NewFormula = true,
                    Kind = WidgetKind.Function,
                    WidgetName = schema.Name,
                    TableMode = false,
                }
            };
            widget.Config.Key = widget.Key;
            schema.InitSchema(widget.Key, AddFiltersForSchemas);
            // The widget enters the collection before its control name is written, so a rejected
            // write still leaves it registered.
            _ctrl.WP.Widgets.For(context).AddOrReplaceWidget(context, widget);

            // A control name that already holds this function is kept; otherwise one is written.
            nameKept = HoldsThisFunction(wb, widget);
            // When the name was kept, controlWritten is true without writing.
            controlWritten = nameKept || WriteControlName(wb, widget);
            return widget;
        }

        // True when the function's control name already holds this function's key.
        private static bool HoldsThisFunction(Workbook wb, Widget widget)
        {
            var existing = WorkbookNameValue(wb, widget.WidgetControlNamedRange);
            // Values that do not look like a control tick are not parsed.
            if (existing == null || !ControlTickValue.IsMatch(existing)) { return false; }

            WidgetBaseInfo.ParseNameRangeValue(existing, out string key);
            // The key comparison ignores case.
            if (!string.Equals(key, widget.Key, StringComparison.OrdinalIgnoreCase)) { return false; }

            LogHelper.Debug($"{nameof(AddNewFunction)} -> kept the existing control name {widget.WidgetControlNamedRange} for {widget.Key}");
            return true;
        }

        /// <summary>
        /// Returns the name's value text, or null when the name is missing or its value cannot be
        /// read. The Name COM object is released in every case.
        /// </summary>
        private static string WorkbookNameValue(Workbook wb, string name)
        {
            var workbookName = wb.TryGetNamedValue(name);
            if (workbookName == null)
            {
                return null;
            }

            try
            {
                return workbookName.Value;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "HoldsThisFunction -> reading the value of " + name);
                return null;
            }
            finally
            {
                if (Marshal.IsComObject(workbookName))
                {
                    MarshalHelpers.ReleaseComObject(workbookName);
                }
            }
        }

        /// <summary>
        /// Refreshes every function widget of the running file. Unloaded stored metrics are loaded
        /// first, so the list passed on is complete. Returns false when not logged in or on an
        /// error, and always switches calculation back to automatic mode in its finally.
        /// </summary>
        public async Task<bool> RefreshData(ICallContext context, bool deleteAndRecalcData, bool refreshPivotsAndConnections, AnalyticsData analytics = null)
        {
            if (context == null || !_islogged)
            {
                return false;
            }

            try
            {
                await LoadUnloadedMetrics(context).ConfigureAwait(false);
                await _ctrl.UI.SynchronizationContext;
                // The second argument is the metric feature flag. MetricHoldingNames passes true
                // to the same call to reach metric widgets.
                var functions = _ctrl.WP.Widgets.For(context).GetFunctionWidgetsByFileName(context.RunningApp.File, MetricFeatureFlags.IsExcelFunctionsEnabled);
                return await RefreshData(context, deleteAndRecalcData, functions, refreshPivotsAndConnections, analytics);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "RefreshFunctionsData");
            }
            finally
            {
                _calculationModeSwitcher.SwitchToAutomaticMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, "FunctionDataManager.RefreshData");
            }
            return false;
        }

        /// <summary>
        /// Adds or links the function with the given id on the user's request. In order: an
        /// existing widget for the id gets its control name back if missing and is saved. A widget
        /// already bound to the schema name is reused. A name holding a metric refuses the add.
        /// Otherwise a new saved widget is created. Every path that returns a widget lifts a
        /// session removal for the id.
        /// </summary>
        public async Task<Widget> AddOrUpdate(ICallContext context, int id, bool getData, bool ignoreEmptyOrError)
        {
            _ctrl.WidgetEventsPublisher.EnableWidgetEvents = true;
            _ctrl.FilterPublishEvents.EnableFilterEvents = true;

            var result = await _ctrl.API.GetWidgetSchema(context, id, WidgetBaseInfo.BuildWidgetKey(id, 0), WidgetKind.Function).ConfigureAwait(false);
            await _ctrl.UI.SynchronizationContext;

            var schema = result.Item1;
            // A schema the API cannot return ends the call before any workbook change.
            if (schema == null)
            {
                LogHelper.Error($"Can't find function id {id}");
                return null;
            }

            try
            {
                var wb = context.RunningApp.Document.AsWorkbook();
                var existing = _ctrl.WP.Widgets.For(context).GetFunctionsForSchemaId(context.FilePath, id);
                if (existing.IsNullOrEmpty())
                {
                    var sameName = _ctrl.WP.Widgets.For(context).GetFunctionByName(schema.Name);
                    if (sameName != null)
                    {
                        LogHelper.Info($"AddOrUpdate -> name '{schema.Name}' already bound in workbook (id={WidgetHelpers.SafeSchemaId(sameName)}); linking to it instead of adding id={id} (DR-50530)");
                        if (wb.TryGetNamedValue(sameName.WidgetControlNamedRange) == null)
                        {
                            sameName.SetWidgetControl(context.RunningApp, _ctrl.NameRangesManager);
                        }
                        PersistUserAdded(wb, sameName);
                        LiftRemoval(context, id);
                        return sameName;
                    }

                    if (HoldsMetric(wb, schema.Name))
                    {
                        LogHelper.Warn($"AddOrUpdate -> function id={id} not added: its name holds a metric (DR-54473)");
                        return null;
                    }

                    // Any defined name equal to the function name is removed before the new
                    // function is added.
                    _ctrl.NameRangesManager.SafeDeleteName(wb, schema.Name, false);
                    var added = AddNewFunction(context, schema);
                    LiftRemoval(context, id);
                    return added;
                }

                var widget = existing.FirstWidget();
                if (wb.TryGetNamedValue(widget.WidgetControlNamedRange) == null)
                {
                    widget.SetWidgetControl(context.RunningApp, _ctrl.NameRangesManager);
                }
                PersistUserAdded(wb, widget);
                LiftRemoval(context, id);
                return widget;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "AddOrUpdate");
            }
            return null;
        }

        /// <summary>
        /// Inserts or reuses a metric widget and returns a result that names the refusal reason on
        /// failure. Checks run in order: feature off, catalog unavailable, metric not found,
        /// control name taken or unwritable, invalid name, name held by another object or by a
        /// function.
        /// </summary>
        public override async Task<MetricInsertResult> AddOrUpdateMetric(ICallContext context, int metricId)
        {
            if (!MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                return MetricInsertResult.Refused(MetricInsertRefusal.FeatureDisabled, null, null);
            }

            var result = await _ctrl.FunctionsAPI.GetMetrics(context, new List<int> { metricId }).ConfigureAwait(false);
            await _ctrl.UI.SynchronizationContext;

            if (result.Item1 == null || result.Item2 == null || !result.Item2.Success)
            {
                return MetricInsertResult.Refused(MetricInsertRefusal.CatalogUnavailable, null, null);
            }

            var schema = result.Item1.FirstOrDefault(s => s != null && s.Id == metricId);
            if (schema == null)
            {
                return MetricInsertResult.Refused(MetricInsertRefusal.NotFound, null, null);
            }

            var wb = context.RunningApp.Document.AsWorkbook();
            var key = WidgetBaseInfo.BuildWidgetKey(metricId, 0);
            var numberFormat = MetricNumberFormat.ExcelCodeOrNull(schema.MetricNumberFormat);

            var existing = _ctrl.WP.Widgets.For(context).GetWidgetByKey(key, WidgetKind.Metric);
            if (existing != null)
            {
                var existingName = existing.WidgetControlNamedRange;
                var existingValue = _ctrl.NameRangesManager.TryGetNamedValueAsString(wb, existingName);
                // The existing widget's control name holds something other than this metric, so
                // the name is reported as taken.
                if (existingValue != null && !IsThisMetric(existingValue, key))
                {
                    return NameTaken(metricId, existingName, schema.Name);
                }
                // A missing control name is written again. A rejected write refuses the insert and
                // keeps the existing widget.
                if (existingValue == null && !WriteControlName(wb, existing))
                {
                    return MetricInsertResult.Refused(MetricInsertRefusal.ControlNameWriteFailed, existingName, schema.Name);
                }
                return MetricInsertResult.Inserted(existing, existingName, numberFormat);
            }

            // Builds the defined-name token from the display name. Null means no valid name can be
            // made.
            var name = MetricNameToken.FromDisplayName(schema.Name);
            if (name == null)
            {
                return MetricInsertResult.Refused(MetricInsertRefusal.InvalidName, null, schema.Name);
            }

            var heldValue = _ctrl.NameRangesManager.TryGetNamedValueAsString(wb, name);
            if (heldValue != null && !IsThisMetric(heldValue, key))
            {
                return NameTaken(metricId, name, schema.Name);
            }
            // A new-formula function whose control name or schema name matches also blocks the
            // insert.
            if (FunctionOwnsName(context, name))
            {
                return NameTaken(metricId, name, schema.Name);
            }

            var widget = new Widget(context.FilePath, metricId, 0, WidgetKind.Metric)
            {
                Schema = schema,
                Config = new WidgetConfig
                {
                    Metric = true,
                    NewFormula = false,
                    TableMode = false,
                    WidgetName = name
                }
            };
            widget.Config.Key = widget.Key;
            // The control name is written before the widget is added, so a rejected write leaves
            // no widget behind.
            if (!WriteControlName(wb, widget))
            {
                return MetricInsertResult.Refused(MetricInsertRefusal.ControlNameWriteFailed, name, schema.Name);
            }

            // Null checks here, unlike AddOrUpdate, which sets both switches directly.
            if (_ctrl.WidgetEventsPublisher != null)
            {
                _ctrl.WidgetEventsPublisher.EnableWidgetEvents = true;
            }
            if (_ctrl.FilterPublishEvents != null)
            {
                _ctrl.FilterPublishEvents.EnableFilterEvents = true;
            }

            _ctrl.WP.Widgets.For(context).AddOrReplaceWidget(context, widget);
            LogHelper.Info($"AddOrUpdateMetric -> metric id={metricId} inserted");
            return MetricInsertResult.Inserted(widget, name, numberFormat);
        }

        private bool HoldsMetric(Workbook wb, string name)
        {
            // True only when the name's value parses as a Metric control value.
            return WidgetBaseInfo.ParseNameRangeValue(_ctrl.NameRangesManager.TryGetNamedValueAsString(wb, name), out _) == WidgetKind.Metric;
        }

        /// <summary>
        /// Names that hold metrics: stored metric config names, plus control names of loaded metric
        /// widgets. An error is logged, and whatever was collected so far is returned.
        /// </summary>
        private HashSet<string> MetricHoldingNames(ICallContext context, Workbook wb)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var metricConfigs = _ctrl.DataStorage?.LoadWidgetConfigs(wb)?.GetMetrics();
                if (metricConfigs != null)
                {
                    foreach (var config in metricConfigs)
                    {
                        if (!string.IsNullOrWhiteSpace(config?.WidgetName))
                        {
                            names.Add(config.WidgetName);
                        }
                    }
                }

                foreach (var pair in _ctrl.WP.Widgets.For(context).GetFunctionWidgetsByFileName(context.FilePath, true))
                {
                    var widget = pair.Value;
                    if (widget != null && widget.Config != null && WidgetHelpers.IsMetric(widget.Config))
                    {
                        names.Add(widget.WidgetControlNamedRange);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "AutoAddAllFunctions -> reading metric names");
            }
            return names;
        }

        private static bool IsThisMetric(string namedValue, string key)
        {
            // The kind must be Metric and the parsed key must equal the given key; string ==
            // compares ordinally.
            return WidgetBaseInfo.ParseNameRangeValue(namedValue, out var parsedKey) == WidgetKind.Metric && parsedKey == key;
        }

        private bool FunctionOwnsName(ICallContext context, string name)
        {
            // Checks every widget for the context, not only those of one file.
            return _ctrl.WP.Widgets.For(context).Values.Any(w =>
                w != null && w.Config != null && WidgetHelpers.IsNewFormula(w.Config)
                && (MetricNameToken.SameName(w.WidgetControlNamedRange, name)
                    || MetricNameToken.SameName(WidgetHelpers.SafeSchemaName(w), name)));
        }

        private static MetricInsertResult NameTaken(int metricId, string name, string metricName)
        {
            LogHelper.Info($"AddOrUpdateMetric -> name already used by another object; metric id={metricId} not inserted (DR-54473)");
            return MetricInsertResult.Refused(MetricInsertRefusal.NameTaken, name, metricName);
        }

        /// <summary>
        /// Fills data for one widget inside the before and after fill events, in manual calculation
        /// mode, and restores the previous mode in the finally. Metric widgets also sync unreached
        /// filter cards, and global and table filters are recalculated afterwards. Returns false
        /// when not logged in or on an error.
        /// </summary>
        public override async Task<bool> GetPartialData(ICallContext context, Widget widget, FunctionDataRequest requestParams, AnalyticsData analyticsData, IList<Range> cellsToRecalc = null)
        {
            if (context == null || !_islogged)
            {
                return false;
            }

            LogHelper.Info("GetPartialData");
            try
            {
                widget.IsRefreshing = true;
                _ctrl.Functions.ReturnZeroWhenMissingMode(true);
                await _ctrl.UI.SynchronizationContext;
                _calculationModeSwitcher.SwitchToManualMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, "FunctionDataManager.GetPartialData", true);
                try
                {
                    BeforeDataFill(context, new Widgets(widget, _ctrl));
                    await FillWidgetPartialData(context, widget, requestParams, analyticsData, cellsToRecalc).ConfigureAwait(false);
                    await _ctrl.UI.SynchronizationContext;
                    AfterDataFill(context, new Widgets(widget, _ctrl));
                }
                finally
                {
                    await _ctrl.UI.SynchronizationContext;
                    _calculationModeSwitcher.SwitchToPreviousMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, "FunctionDataManager.GetPartialData");
                }
                if (WidgetHelpers.IsMetric(widget.Config))
                {
                    SyncUnreachedFilterCards(context);
                }
                _ctrl.WP.AddLastRefreshNow(context);
                LogHelper.Info("Recalculating all global filters");
                _ctrl.WP.GlobalFilterStorage.RecalculateAll(context);
                LogHelper.Info("Recalculating all table filters");
                _ctrl.WP.TableFilterStorage.RecalculateAll(context);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "GetPartialData");
            }
            finally
            {
                _ctrl.Functions.ReturnZeroWhenMissingMode(false);
                widget.IsRefreshing = false;
            }
            return false;
        }

        // Runs fetch -> recalc cycles until no data is missing, the cycle cap is reached,
        // or (with the stalled-exit flag on) the outstanding demand stops changing.
        public override async Task<bool> GetDataWithDependencies(ICallContext context, Widgets widgets)
        {
            if (context == null || !_islogged)
            {
                return false;
            }

            // Errors and the fetch retry budget are reset once per call, not per cycle.
            widgets.SetNoErrors();
            widgets.StartFetchRetryBudget();
            // Warming at the start gives the flag cache a chance to be ready by the first stalled
            // check.
            WarmRefreshFeatureFlags();

            var cycle = 1;
            var stalled = false;
            ulong outstandingKeys = 0;
            ulong erroredWidgets = 0;
            bool? stalledExitEnabled = null;
            ulong lastFingerprint = 0;
            var hasFingerprint = false;

            while (true)
            {
                LogHelper.Info($"FillWidgetsData -> cycle {cycle}");
                await _ctrl.UI.SynchronizationContext;
                _calculationModeSwitcher.SwitchToManualMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, "FunctionDataManager.GetDataWithDependencies", true);
                WidgetsPerformanceInfo performanceInfo;
                try
                {
                    BeforeDataFill(context, widgets);
                    performanceInfo = await FillWidgetsData(context, widgets, false, true).ConfigureAwait(false);
                    await _ctrl.UI.SynchronizationContext;
                    AfterDataFill(context, widgets);
                }
                finally
                {
                    await _ctrl.UI.SynchronizationContext;
                    _calculationModeSwitcher.SwitchToAutomaticMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, "FunctionDataManager.GetDataWithDependencies");
                }
                widgets.OnForceRecalcEnded(performanceInfo);

                cycle++;
                // Stops when no data is missing without an error, or when the cycle cap is passed.
                if (!widgets.HasMissingDataAndNotError || cycle > MaxRefreshCycles)
                {
                    break;
                }

                // A null answer leaves the field unset, so the flag is asked again after the next
                // cycle; a true or false answer is kept for the rest of the call.
                if (!stalledExitEnabled.HasValue)
                {
                    stalledExitEnabled = IsStalledRefreshExitEnabled();
                }
                if (!stalledExitEnabled.GetValueOrDefault())
                {
                    continue;
                }

                try
                {
                    // The loop stops when two cycles in a row leave the same outstanding-demand
                    // fingerprint and no widget errored. For example, fingerprint F after cycle 2
                    // and F again after cycle 3, with 0 errored widgets, stops before cycle 4.
                    var fingerprint = widgets.MissingDataFingerprint(ref outstandingKeys, ref erroredWidgets);
                    stalled = hasFingerprint && fingerprint == lastFingerprint && erroredWidgets == 0;
                    lastFingerprint = fingerprint;
                    hasFingerprint = true;
                }
                catch (Exception ex)
                {
                    // A failed fingerprint forgets the previous one, so two more clean cycles are
                    // needed before a stall can be detected.
                    ExceptionUtils.LogExceptionWarn(ex, "GetDataWithDependencies -> outstanding-demand fingerprint");
                    stalled = false;
                    hasFingerprint = false;
                }

                if (stalled)
                {
                    break;
                }
            }

            try
            {
                if (IsEmptyDataDiagnosticsEnabled())
                {
                    var functionCount = 0;
                    var emptyCount = 0;
                    foreach (var widget in widgets.Values)
                    {
                        if (widget != null && WidgetHelpers.IsNewFormula(widget.Config))
                        {
                            functionCount++;
                            if (widget.ServerRecordCount == 0)
                            {
                                emptyCount++;
                            }
                        }
                    }

                    if (emptyCount > 0)
                    {
                        // The first condition that holds names the exit: stalled, then still
                        // missing at the cap, then missing with errors, else nothing missing.
                        var reason = stalled ? "stalled"
                            : widgets.HasMissingDataAndNotError ? "cycle-cap"
                            : widgets.HasMissingData ? "missing-data-errored"
                            : "no-missing-data";
                        // cycle was incremented after the last pass, so cycle - 1 is the number of
                        // passes that ran.
                        LogHelper.Warn($"Refresh left DR functions empty -> cycles={cycle - 1} reason={reason} functions={functionCount} empty={emptyCount}");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "GetDataWithDependencies -> state log");
            }

            if (stalled)
            {
                LogHelper.Warn($"GetDataWithDependencies -> still missing after {cycle - 1} cycles exit=stalled outstandingKeys={outstandingKeys} erroredWidgets={erroredWidgets}");
            }
            else if (widgets.HasMissingDataAndNotError)
            {
                LogHelper.Warn($"GetDataWithDependencies -> still missing after {cycle - 1} cycles exit=cycle-cap");
            }

            await _ctrl.UI.SynchronizationContext;
            RecalcWidgetlessMetricCells(context);
            SyncUnreachedFilterCards(context);
            _ctrl.WP.AddLastRefreshNow(context);
            widgets.CleanAccumulatedMissingData();
            // Global and table filters are recalculated in manual mode, and calculation returns to
            // automatic mode afterwards.
            _calculationModeSwitcher.SwitchToManualMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, "FunctionDataManager.GetDataWithDependencies", true);
            LogHelper.Info("Recalculating all global filters");
            _ctrl.WP.GlobalFilterStorage.RecalculateAll(context);
            LogHelper.Info("Recalculating all table filters");
            _ctrl.WP.TableFilterStorage.RecalculateAll(context);
            _calculationModeSwitcher.SwitchToAutomaticMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, "FunctionDataManager.GetDataWithDependencies");
            return true;
        }

        /// <summary>
        /// Used by the base class's fill cycle. The summary is passed with IsPriorApi false, and
        /// the same object, possibly null, is returned as the performance info.
        /// </summary>
        protected override WidgetsPerformanceInfo ForceRecalc(Widgets widgets, ICallContext context, bool retry)
        {
            FunctionPerformanceCalculateInfo entities = null;
            var summary = _ctrl.PerformanceManager?.GetLastSummary(context)?.Refresh?.FunctionRefreshSummary;
            if (summary != null)
            {
                entities = new FunctionPerformanceCalculateInfo
                {
                    Entities = summary,
                    IsPriorApi = false,
                    StopPerformanceAfterForceFunctionCall = false
                };
            }

            _ctrl.CallerInfoProvider.ClearCache();
            widgets.ForceRecalc(context, retry, false, entities);
            return entities;
        }

        protected override void BeforeDataFill(ICallContext context, Widgets tables)
        {
            _ctrl.WidgetEventsPublisher.RaiseBeforeFunctionsDataRefresh(context, tables);
        }

        protected override void AfterDataFill(ICallContext context, Widgets tables)
        {
            _ctrl.WidgetEventsPublisher.RaiseAfterFunctionsDataRefresh(context, tables);
        }

        // COM objects behind one sheet's formula cells, released together.
        private sealed class SheetFormulaAreas
        {
            public Range Used;
            public Range Formulas;
            public Areas Areas;
            public int Count;

            /// <summary>
            /// Released from innermost to outermost. Release skips null fields, so a holder from a
            /// sheet without formulas releases without error.
            /// </summary>
            public void Release()
            {
                FunctionDataManager.Release(Areas);
                FunctionDataManager.Release(Formulas);
                FunctionDataManager.Release(Used);
            }
        }
    }
}
