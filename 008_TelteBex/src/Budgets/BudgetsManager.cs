/*
 * Manages the budgets embedded in an Excel workbook: it reads their metadata from workbook
 * storage, asks the budgets API for a command set per budget, applies those commands to the
 * workbook, and then passes the returned global filters and function data to the filter and
 * function handlers. RefreshBudgets first removes budgets whose named range no longer resolves,
 * then switches calculation to manual. It fetches commands for every dynamic budget in parallel
 * into a concurrent dictionary, and only then applies them one budget at a time before restoring
 * the calculation mode. RefreshBudget does the same for a single id, without the cleanup or the
 * mode switch. Removal clears the budget range and then deletes its name ranges, styles and
 * metadata; both sheet deletion and stale-range cleanup go through it. Detached-object repair is
 * handed to a BudgetRepairHandler built in the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AddinAPI.Urls;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Budgets;
using AddinInterfaces.Interfaces.Reports;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Budgets;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Reports;
using AddinInterfaces.Models.Widgets;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;
using Talvezo.DotNet.ServerModels;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace TelteBex.Budgets
{
    public partial class BudgetsManager : IBudgetsManager, IRepairObjectsHandler

    {
        private readonly IReportStylesHandler _reportStylesHandler;
        private readonly IBudgetsApi _budgetsApi;
        private readonly IBudgetNameRangesProvider _budgetNameRangeProvider;
        private readonly IBudgetMetadataHandler<Workbook, Worksheet> _budgetMetadataHandler;
        private readonly IReportCommandsActivator<Workbook> _commandsActivator;
        private readonly ControlObjects _ctrl;
        /// <summary>
        /// Built here rather than injected, and given the same API and metadata handler instances
        /// as this manager, so repair and refresh read and write the same storage.
        /// </summary>
        private readonly BudgetRepairHandler _repairHandler;
        private readonly IReportFunctionsHandler _reportFunctionsHandler;
        private readonly IReportFiltersHandler _reportFiltersHandler;
        private readonly ICalculationModeSwitcher _calculatorModeSwitcher;

        /// <summary>
        /// Only the API client and the repair handler are created here; every other collaborator
        /// comes from the caller or from ctrl.
        /// </summary>
        public BudgetsManager(ControlObjects ctrl, IBudgetNameRangesProvider budgetNameRangeProvider,
            IBudgetMetadataHandler<Workbook, Worksheet> budgetMetadataHandler,
            IReportCommandsActivator<Workbook> commandsActivator, IReportFunctionsHandler reportFunctionsHandler,
            IReportFiltersHandler reportFiltersHandler, IReportStylesHandler reportStylesHandler)
        {
            _budgetNameRangeProvider = budgetNameRangeProvider;
            _budgetMetadataHandler = budgetMetadataHandler;
            _commandsActivator = commandsActivator;
            // The URL set is keyed by the application context's machine key, so ctrl.AppContext
            // must already be populated when the manager is constructed.
            _budgetsApi = new BudgetsApi(ctrl.AppContext, ctrl, new BudgetsUrls(ctrl.AppContext.MachineKey));
            _ctrl = ctrl;
            _repairHandler = new BudgetRepairHandler(_ctrl, _budgetNameRangeProvider, _budgetsApi, _budgetMetadataHandler);
            _reportFunctionsHandler = reportFunctionsHandler;
            _reportFiltersHandler = reportFiltersHandler;
            _reportStylesHandler = reportStylesHandler;
            // Captured once from ctrl; both refresh paths and the finally block use this same
            // instance to switch modes and switch back.
            _calculatorModeSwitcher = _ctrl.CalculationModeSwitcher;
        }

        /// <summary>
        /// Exposes the same handler instance the manager uses internally;
        /// CheckAndHandleFiltersAvailability reads stored metadata through this property.
        /// </summary>
        public IBudgetMetadataHandler<Workbook, Worksheet> MetadataHandler => _budgetMetadataHandler;

        /// <summary>
        /// Registers this instance as an IRepairObjectsHandler; the Repair, Remove and
        /// GetDetachedObjects members at the end of the class forward to _repairHandler.
        /// </summary>
        public void Init()
        {
            _ctrl.DetachedObjectsManager.RegisterHandler(this);
        }

        /// <summary>
        /// Returns false when there is no metadata or when any step throws; otherwise it returns
        /// only the ApplyCommands outcome, so filter and function updates that finish without
        /// throwing do not affect the result.
        /// </summary>
        public async Task<bool> RefreshBudgets(ICallContext context, bool refreshWidgets, AnalyticsData analytics = null)
        {
            var res = false;
            // The Excel application is used only to read the screen-updating flag, which is
            // logged.
            var excelApp = context.RunningApp.App.AsExcelApp();
            var switchedToManualMode = false;
            try
            {
                var taskList = new List<Task>();
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                LogHelper.Info(GetType().Name + ".RefreshBudgets - Refreshing budgets");
                var screenUpdating = excelApp.SafeGetScreenUpdating();
                LogHelper.Info($"{GetType().Name}.{nameof(RefreshBudgets)} - screen updating = {screenUpdating}");
                var workbook = context.RunningApp.Document.AsWorkbook();
                var budgetsMetadata =
                    _budgetMetadataHandler.GetBudgetsMetadataFromStorage(workbook);
                // This return happens before any mode switch, so the finally block has nothing to
                // restore.
                if (budgetsMetadata.IsNullOrEmpty()) return false;

                // Concurrent because each Task.Run body adds to it independently; keyed by budget
                // id, so TryAdd keeps only the first command set for a repeated id.
                var budgetCommandsMapping = new ConcurrentDictionary<int, ReportAndCommands>();
                // Each stored budget whose named range has disappeared is removed here, including
                // its metadata, before any server call is made for it.
                foreach (var budgetMetadata in budgetsMetadata)
                {
                    TryCleanupUnusedBudget(workbook, budgetMetadata.Id);
                }

                // Re-read because the cleanup loop may have deleted metadata entries; using the
                // earlier list would request commands for removed budgets.
                budgetsMetadata = _budgetMetadataHandler.GetBudgetsMetadataFromStorage(workbook);
                // The manual mode switch happens only when at least one budget survived cleanup,
                // and the flag set next tells finally to undo it.
                if (budgetsMetadata.Count > 0)
                {
                    _calculatorModeSwitcher.SwitchToManualMode(context, _ctrl.PerformanceManager?.GetLastSummary(context)?.Refresh, $"{nameof(BudgetsManager)}.{nameof(RefreshBudgets)}", true);
                    switchedToManualMode = true;
                }

                //Refresh all budgets in a valid range
                foreach (var budgetMetadata in budgetsMetadata)
                {
                    // Non-dynamic budgets stay in the workbook untouched, yet they still count
                    // toward the manual mode switch above.
                    if (!budgetMetadata.IsDynamic)
                    {
                        LogHelper.Info($"{GetType().Name}.{nameof(RefreshBudgets)} - budget with id = {budgetMetadata.Id} is not dynamic, no refreshing.");
                        continue;
                    }
                    // One background task per dynamic budget, so the server requests run
                    // concurrently; each task times only its own command fetch.
                    var task = Task.Run(async () =>
                    {
                        // Filters are merged per template id, so budgets built from different
                        // templates can send different global filters.
                        var globalFilters = _ctrl.WP.GetMergedGlobalFilters(context.FilePath, budgetMetadata.TemplateId);
                        var performanceSummary = new BudgetPerformanceSummary() { Id = budgetMetadata.Id, Name = budgetMetadata.Name };
                        // Null when there is no performance manager or summary; AddOrUpdate is
                        // then skipped through the null-conditional.
                        var budgetsRefreshSummary = _ctrl.PerformanceManager?.GetLastSummary(context)?.Refresh?.BudgetsRefreshSummary;
                        performanceSummary.Start();
                        var commands = await GetCommandsForBudget(context, budgetMetadata,
                            globalFilters, analytics).ConfigureAwait(false);
                        performanceSummary.Stop();
                        budgetsRefreshSummary?.AddOrUpdate(performanceSummary);

                        await _ctrl.UI.SynchronizationContext;
                        // A null command set, from a thrown or failed fetch inside
                        // GetCommandsForBudget, is only logged; that budget is left out of the
                        // apply, filter and function steps.
                        if (commands == null)
                            LogHelper.Error(GetType().Name +
                                            $".{nameof(RefreshBudgets)} - error receiving commands for reportId = {budgetMetadata.Id}");
                        else
                            budgetCommandsMapping.TryAdd(budgetMetadata.Id, commands);
                    });
                    taskList.Add(task);
                }

                // If any task faults, WhenAll rethrows into the catch, the method returns false,
                // and no commands are applied, even those already fetched.
                await Task.WhenAll(taskList.ToArray());
                taskList.Clear();
                stopwatch.Stop();

                LogHelper.Info(GetType().Name +
                               $".{nameof(RefreshBudgets)} - Getting budgets commands from server elapsed-{stopwatch.ElapsedMilliseconds} milliseconds");

                var reportsBuilder = new StringBuilder();

                // Builds a log-only id list; ids 3 and 7 produce "3, 7, " in whatever order the
                // dictionary enumerates its keys.
                foreach (var budgetId in budgetCommandsMapping.Keys)
                    reportsBuilder.Append($"{budgetId}, ");

                LogHelper.Info(
                    $"{GetType().Name}.{nameof(RefreshBudgets)} - Starting applying commands for report Ids = {reportsBuilder}");
                //Apply commands in this thread
                res = ApplyCommands(context, budgetCommandsMapping.Values.ToList());

                LogHelper.Info(
                    $"{GetType().Name}.{nameof(RefreshBudgets)} - Finished applying commands. Success = {res}");

                LogHelper.Info(
                    $"{GetType().Name}.{nameof(RefreshBudgets)} - Starting updating filters for report Ids = {reportsBuilder}");
                // DistinctBy keeps the first filter seen for each id; if two budgets both return
                // filter id 5, only one copy reaches HandleFilters.
                var filters = budgetCommandsMapping.Values.SelectMany(bc => bc.GlobalFilters)
                    .DistinctBy(f => f.Id);
                // Called even when no budget returned filters, in which case it receives an empty
                // GeneralFilters collection.
                await _reportFiltersHandler.HandleFilters(context, new Talvezo.DotNet.Models.Filters.Filters
                    {
                        GlobalFilters =
                            new GeneralFilters(filters)
                    })
                    .ConfigureAwait(false);

                // ConfigureAwait(false) on the previous await drops the captured context, so
                // _ctrl.UI.SynchronizationContext is awaited before the work that follows.
                await _ctrl.UI.SynchronizationContext;

                LogHelper.Info(
                    $"{GetType().Name}.{nameof(RefreshBudgets)} - Finished updating filters for report Ids = {reportsBuilder}");

                //now we update the Functions with the data that turned from the commands
                LogHelper.Info(
                    $"{GetType().Name}.{nameof(RefreshBudgets)} - Starting updating functions for report Ids = {reportsBuilder}, refresh = {refreshWidgets}");
                // Functions are deduplicated by id in the same way as filters, first occurrence
                // winning.
                var functions = budgetCommandsMapping.Values.SelectMany(bc => bc.Functions)
                    .DistinctBy(f => f.Id);


                // The cast makes the list element type FunctionDataBase; GetAndUpdateFunctionsData
                // returns the widgets whose data it updated.
                var widgets = await _reportFunctionsHandler.GetAndUpdateFunctionsData(context, functions.Cast<FunctionDataBase>().ToList());

                // Widget refresh needs both a non-empty widget list and the caller's
                // refreshWidgets flag; otherwise the mode is restored only in finally.
                if (!widgets.IsNullOrEmpty() && refreshWidgets)
                {
                    // The previous calculation mode is restored before RefreshData, so the widget
                    // refresh runs under that mode rather than manual.
                    if (switchedToManualMode)
                    {
                        _calculatorModeSwitcher.SwitchToPreviousMode(context, _ctrl.PerformanceManager?.GetLastSummary(context)?.Refresh, $"{nameof(BudgetsManager)}.{nameof(RefreshBudgets)}");
                        switchedToManualMode = false; // we don't want to switch back to previous mode in the finally block
                    }
                    await _ctrl.FunctionsData.RefreshData(context, true, widgets).ConfigureAwait(false);

                    await _ctrl.UI.SynchronizationContext;
                }


                LogHelper.Info(
                    $"{GetType().Name}.{nameof(RefreshBudgets)} - Finished updating functions for report Ids = {reportsBuilder}, refresh = {refreshWidgets}");
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + $".{nameof(RefreshBudgets)}");
                return false;
            }
            finally
            {
                // Restores the calculation mode on every exit path that switched it, including
                // exceptions and runs with no widgets to refresh; the earlier reset of the flag
                // stops a second restore.
                if (switchedToManualMode)
                {
                    _calculatorModeSwitcher.SwitchToPreviousMode(context, _ctrl.PerformanceManager?.GetLastSummary(context)?.Refresh, $"{nameof(BudgetsManager)}.{nameof(RefreshBudgets)}");
                }
            }

            return res;
        }

        /// <summary>
        /// Applies each report's commands in list order and records per-report command timing; the
        /// first exception stops the loop and returns false, leaving later reports unapplied.
        /// </summary>
        public bool ApplyCommands(ICallContext context,
            List<ReportAndCommands> reportAndCommandsList)
        {
            try
            {
                var workbook = context.RunningApp.Document.AsWorkbook();
                // Same aggregate the fetch tasks write to, so fetch timing and command timing for
                // a budget id are merged through AddOrUpdate.
                var budgetRefreshSummaryAggregate = _ctrl.PerformanceManager?.GetLastSummary(context)?.Refresh?.BudgetsRefreshSummary;
                foreach (var reportAndCommands in reportAndCommandsList)
                {
                    // Commands.Count is read before applying; a null Commands list throws here and
                    // the whole call returns false.
                    var performanceSummary = new BudgetPerformanceSummary() { Id = reportAndCommands.Id, NumOfCommands = reportAndCommands.Commands.Count };
                    performanceSummary.StartCommandsPerformance();
                    // The boolean this call returns is not read here, so a true result from
                    // ApplyCommands means only that no report threw.
                    _commandsActivator.ApplyCommands(workbook, reportAndCommands);
                    performanceSummary.StopCommandsPerformance();
                    budgetRefreshSummaryAggregate?.AddOrUpdate(performanceSummary);
                }

            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + $".{nameof(ApplyCommands)}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Single-budget refresh: there is no stale-range cleanup and no calculation mode switch,
        /// and the result is the commands activator's own return value.
        /// </summary>
        public async Task<bool> RefreshBudget(ICallContext context, int reportId, bool refreshWidgets, AnalyticsData analytics = null)
        {
            var res = false;
            try
            {
                LogHelper.Info(GetType().Name + ".RefreshBudget - Refreshing budgets");
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                var workbook = context.RunningApp.Document.AsWorkbook();
                var budgetMetadata = _budgetMetadataHandler.GetBudgetMetadataFromStorage(workbook, reportId);
                // An id with no stored metadata returns false before any server call.
                if (budgetMetadata == null) return false;
                var mergedFiltersFromWidgetsAndWh =
                    _ctrl.WP.GetMergedGlobalFilters(context.FilePath, budgetMetadata.TemplateId);
                var reportAndCommands =
                    await GetCommandsForBudget(context, budgetMetadata, mergedFiltersFromWidgetsAndWh, analytics)
                        .ConfigureAwait(false);
                // Awaited before timing stops and commands are applied, because the fetch above
                // used ConfigureAwait(false).
                await _ctrl.UI.SynchronizationContext;

                stopWatch.Stop();
                LogHelper.Info(GetType().Name +
                               $".{nameof(RefreshBudget)} - Getting budgets commands from server elapsed-{stopWatch.ElapsedMilliseconds} milliseconds");

                LogHelper.Info(GetType().Name + $".{nameof(RefreshBudget)} - Starting applying commands for budget Id = {reportId}");
                // reportAndCommands can be null here when the fetch failed; the filter and
                // function steps below guard for that with null-conditionals.
                res = _commandsActivator.ApplyCommands(workbook, reportAndCommands);
                LogHelper.Info(GetType().Name + $".{nameof(RefreshBudget)} - Finish applying commands. Success = {res}");

                // Filters are sent only when the response contains at least one; unlike
                // RefreshBudgets, an empty set skips HandleFilters entirely.
                if (reportAndCommands?.GlobalFilters != null && reportAndCommands.GlobalFilters.Any())
                {
                    LogHelper.Info(GetType().Name +
                                   $".{nameof(RefreshBudgets)} - Starting updating filters for report Id = {reportAndCommands.Id}");
                    await _reportFiltersHandler.HandleFilters(context, new Talvezo.DotNet.Models.Filters.Filters
                        {
                            GlobalFilters = new GeneralFilters(reportAndCommands.GlobalFilters)
                        })
                        .ConfigureAwait(false);

                    await _ctrl.UI.SynchronizationContext;

                    LogHelper.Info(
                        $"{GetType().Name}.{nameof(RefreshBudgets)} - Finished updating filters for report Id = {reportAndCommands.Id}");
                }

                // Functions go through the same null and empty guard, so widget refresh is reached
                // only when the server returned functions.
                if (reportAndCommands?.Functions != null && reportAndCommands.Functions.Any())
                {
                    LogHelper.Info($"{GetType().Name}.{nameof(RefreshBudgets)} - Starting updating functions for report Id = {reportAndCommands.Id}, refresh = {refreshWidgets}");

                    var widgets = await _reportFunctionsHandler.GetAndUpdateFunctionsData(context, reportAndCommands.Functions.Cast<FunctionDataBase>().ToList());

                    if (!widgets.IsNullOrEmpty() && refreshWidgets)
                    {
                        await _ctrl.FunctionsData.RefreshData(context, true, widgets).ConfigureAwait(false);

                        await _ctrl.UI.SynchronizationContext;
                    }

                    LogHelper.Info(GetType().Name + $".{nameof(RefreshBudgets)} - Finished updating functions for report Id = {reportAndCommands.Id}, refresh = {refreshWidgets}");
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + $".{nameof(RefreshBudget)}");
                return false;
            }

            return res;
        }

        /// <summary>
        /// Removal order: clear the budget's main range, delete every name range the provider
        /// attributes to the budget, then delete its styles and finally its metadata. An exception
        /// is only logged, so any step after the failing one is left undone.
        /// </summary>
        public void RemoveBudget(Workbook workbook, int budgetId)
        {
            try
            {
                // If the named value or its range cannot be resolved, nothing is cleared and
                // removal continues with the name ranges.
                workbook.TryGetNamedValue(_budgetNameRangeProvider.GetBudgetNameRange(budgetId))?.SafeGetRange()?.Clear();
                // Collected into a HashSet, so each matching name is passed for deletion only
                // once.
                var namesToDelete = _ctrl.NameRangesManager
                    .GetNameValuesByPredicate(workbook,
                        value => _budgetNameRangeProvider.IsBudgetNameRange(value, budgetId)).ToHashSet();

                //now we delete the name ranges
                _ctrl.NameRangesManager.DeleteNameRanges(workbook, namesToDelete);
                _reportStylesHandler.DeleteReportStyles(workbook, budgetId);
                _budgetMetadataHandler.RemoveBudgetMetadataFromStorage(workbook, budgetId);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + $".{nameof(RemoveBudget)}");
            }
        }

        /// <summary>
        /// Always returns a model, never null; fields keep their defaults unless the file is a
        /// budget scenario and its tags supply them.
        /// </summary>
        public BudgetPeriodModel GetBudgetPeriod(ICallContext context)
        {
            var budgetPeriod = new BudgetPeriodModel();
            try
            {
                if (context.File != null && context.File.IsBudgetScenario())
                {
                    budgetPeriod.BudgetCycle = context.File.GetBudgetCycleTagValue()?.value?.ToString();
                    var periodTagValue = context.File.GetActivePeriodTagValue();
                    // The tag name is compared after ToLower, so "Year" or "YEAR" also match; the
                    // label must parse as an int, so label "24" gives BudgetYear 24 while a
                    // non-numeric label leaves it at 0.
                    if (periodTagValue?.name?.ToLower() == "year" && int.TryParse(periodTagValue.label, out var year))
                    {
                        budgetPeriod.BudgetYear = year;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + $".{nameof(GetBudgetPeriod)}");
            }

            return budgetPeriod;
        }

        public bool IsBudgetAvailable(ICallContext context)
        {
            try
            {
                var budgetPeriod = GetBudgetPeriod(context);
                // Available only when both parts were found: a positive year and a non-empty cycle
                // string.
                return budgetPeriod != null && budgetPeriod.BudgetYear > 0 && !string.IsNullOrEmpty(budgetPeriod.BudgetCycle);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + $".{nameof(IsBudgetAvailable)}");
                return false;
            }
        }

        /// <summary>
        /// Returns false and shows an info message as soon as the workbook holds any budget
        /// metadata; true means there are no budgets and the filter change may proceed.
        /// </summary>
        public bool CheckAndHandleFiltersAvailability(ICallContext context)
        {
            try
            {
                var workbook = context.RunningApp.Document.AsWorkbook();
                var budgetMetadatas =
                    MetadataHandler.GetBudgetsMetadataFromStorage(workbook);
                if (budgetMetadatas.Any())
                {
                    _ctrl.Alerts.InfoMessage(
                        "Adding or removing filters can only be done from the budget builder or through split action");
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionError(GetType().Name + $".{nameof(CheckAndHandleFiltersAvailability)}");
                return false;
            }
        }

        /// <summary>
        /// Only budgets whose named range resolves to a worksheet are included, and entries are
        /// added in ascending id order.
        /// </summary>
        public Dictionary<int, ReportSettingsModel> GetBudgetsSettings(Workbook workbook)
        {
            var budgetSettings = new Dictionary<int, ReportSettingsModel>();
            var budgetsMetadata = _budgetMetadataHandler.GetBudgetsMetadataFromStorage(workbook);
            foreach (var metadata in budgetsMetadata)
            {
                var sheet = workbook.TryGetNamedValue(_budgetNameRangeProvider.GetBudgetNameRange(metadata.Id))
                    ?.SafeGetRange()?.Worksheet;
                if (sheet != null)
                {
                    // The worksheet name is taken from the range's current sheet, not from stored
                    // metadata, so it follows sheet renames.
                    budgetSettings[metadata.Id] = new ReportSettingsModel
                    {
                        ReportId = metadata.Id, ReportName = metadata.Name, Worksheet = sheet.Name, IsDynamic = metadata.IsDynamic
                    };
                }
            }

            // Rebuilds the dictionary after sorting by id; for ids 9 and 2, entry 2 is added
            // first.
            return budgetSettings.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key,
                pair => pair.Value);
        }

        /// <summary>
        /// Every stored budget must have an entry in reportsSettings; a missing entry makes the
        /// result false but the loop continues, and entries for unknown ids are ignored.
        /// </summary>
        public bool UpdateBudgetsSettings(Workbook workbook,
            Dictionary<int, ReportSettingsModel> reportsSettings)
        {
            var success = true;
            var budgetsMetadata = _budgetMetadataHandler.GetBudgetsMetadataFromStorage(workbook);

            foreach (var budgetMetadata in budgetsMetadata)
            {
                if (!reportsSettings.TryGetValue(budgetMetadata.Id, out var settingModel))
                {
                    LogHelper.Error(
                        $"{GetType().Name}.{nameof(UpdateBudgetsSettings)} - reportId = {budgetMetadata.Id} could not be found ins Settings!");
                    success = false;
                    continue;
                }

                // Only IsDynamic is taken from the settings model; name and worksheet values in it
                // are not written back.
                if (!UpdateBudgetSettings(workbook, budgetMetadata, settingModel))
                {
                    success = false;
                }
            }

            return success;
        }

        public void HandleSheetDeletion(ICallContext context, string sheetName)
        {
            try
            {
                var workbook = context.RunningApp.Document.AsWorkbook();

                // Note: in case two sheets have the same name - one of which has a budget assigned to it and one in not, it's impossible to know which
                // of them was deleted when receiving the sheet activate event. We find the first budget metadata with the same sheet name so if it happens to be connected to
                // the wrong sheet - that will disrupt the proper flow.
                // Unique identifier is required to fix this.

                if (sheetName == null)
                {
                    // A null name cannot be matched, so nothing is removed.
                    return;
                }

                // The first budget whose name range mentions the sheet wins, and a range marked as
                // pointing to a deleted sheet also matches, regardless of sheetName.
                var budgetMetadata = _budgetMetadataHandler.GetBudgetsMetadataFromStorage(workbook)
                    .FirstOrDefault(metadata =>
                    {
                        var nameValue =
                            workbook.TryGetNamedValue(
                                _budgetNameRangeProvider.GetBudgetNameRange(metadata.Id));
                        return nameValue.ContainsSheetName(sheetName) || nameValue.ContainsDeletedSheetName();
                    });

                // Ids of zero or below are treated as no match, the same rule
                // TryCleanupUnusedBudget applies.
                if (budgetMetadata == null || budgetMetadata.Id <= 0)
                {
                    return;
                }

                LogHelper.Info(
                    $"{GetType().Name}.{nameof(HandleSheetDeletion)} - removing budget with id = {budgetMetadata.Id} under sheet name = {sheetName}");
                RemoveBudget(workbook, budgetMetadata.Id);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + $".{nameof(HandleSheetDeletion)}");
            }
        }

        #region Private methods

        /// <summary>
        /// Returns null when metadata is null or when the request throws; callers treat null as "no
        /// commands" rather than an error.
        /// </summary>
        public async Task<ReportAndCommands> GetCommandsForBudget(ICallContext context,
            ReportMetadata metadata, FilterValuesList globalFilters,
            AnalyticsData analytics = null)
        {
            try
            {
                if (metadata == null)
                {
                    LogHelper.Error(GetType().Name + $".{nameof(GetCommandsForBudget)} - metadata is null");
                    return null;
                }

                var workbook = context.RunningApp.Document.AsWorkbook();
                long? datePickerValueUnixDate = null;
                string datePickerValueFormat = null;
                // The date picker value and format are sent only when a value exists; otherwise
                // both request fields stay null.
                if (_ctrl.DatePickerManager.IsDatePickerValueExists(context))
                {
                    datePickerValueUnixDate = _ctrl.DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context);
                    // The format comes from the stored date picker settings and is null when none
                    // are stored.
                    datePickerValueFormat = _ctrl.DataStorage.GetDatePickerSettings(workbook)?.Format;
                }

                var result = await _budgetsApi.GetBudgetsCommands(context,
                        new BudgetCommandsRequest
                        {
                            GlobalFilters = globalFilters?.ToServerGlobalFilterObject(),
                            ReportMetadata = metadata,
                            DatePicker = datePickerValueUnixDate,
                            DatePickerFormat = datePickerValueFormat,
                            AddinVersion = _ctrl.AppContext.Version
                        },
                        analytics);
                // Only the first tuple item is used; the second part of the API result is
                // discarded.
                var reportAndCommands = result.Item1;
                if (reportAndCommands != null)
                {
                    // Sets ReportKind on the returned object before it reaches the commands
                    // activator.
                    reportAndCommands.ReportKind = "budegt";
                }
                return reportAndCommands;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + $".{nameof(GetCommandsForBudget)}");
            }

            return null;
        }

        /// <summary>
        /// Writes back a clone of the stored metadata, with the same id and only IsDynamic
        /// replaced; any exception is logged and reported as false.
        /// </summary>
        private bool UpdateBudgetSettings(Workbook workbook, ReportMetadata metadata,
            ReportSettingsModel reportSettings)
        {
            try
            {
                var updatedMetadata = metadata.CloneWithNewId(metadata.Id);
                updatedMetadata.IsDynamic = reportSettings.IsDynamic;

                _budgetMetadataHandler.UpdateBudgetMetadataInStorage(workbook, updatedMetadata);
            }
            catch (Exception e)
            {
                e.LogExceptionError(GetType().Name + $".{nameof(UpdateBudgetSettings)}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the budget's range is missing and RemoveBudget was called; ids of
        /// zero or below, existing ranges and exceptions all return false.
        /// </summary>
        bool TryCleanupUnusedBudget(Workbook workbook, int budgetId)
        {
            try
            {
                if (budgetId <= 0)
                {
                    return false;
                }
                // A null result covers both an unresolved name and a name whose range cannot be
                // read; either case leads to removal.
                var budgetNameRange = workbook.TryGetNamedValue(_budgetNameRangeProvider.GetBudgetNameRange(budgetId))?.SafeGetRange();
                // if budget name range not found, meaning - the the metadata is managed but unused, we should delete it
                if (budgetNameRange == null)
                {
                    LogHelper.Warn(GetType().Name + $".{nameof(TryCleanupUnusedBudget)} - budget with id = {budgetId} range not found. Removing it.");
                    RemoveBudget(workbook, budgetId);
                    return true;
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + $".{nameof(TryCleanupUnusedBudget)}");
            }
            return false;
        }

        #endregion Private methods

        #region IRepairObjectsHandler

        /// <summary>
        /// Detached-object members delegate directly to _repairHandler, which holds the same API
        /// and metadata handler instances as this manager.
        /// </summary>
        public Task<bool> Repair(ICallContext context, IDetachedObject obj) => _repairHandler.Repair(context, obj);
        public Task<bool> Remove(ICallContext context, IDetachedObject obj) => _repairHandler.Remove(context, obj);
        public List<IDetachedObject> GetDetachedObjects(ICallContext context, string worksheet = null) => _repairHandler.GetDetachedObjects(context, worksheet);

        public Type GetDetachObjectType() => _repairHandler.GetDetachObjectType();

        /// <summary>
        /// Passed through unchanged from the repair handler.
        /// </summary>
        public string AnalyticsStr => _repairHandler.AnalyticsStr;

        #endregion
    }
}
