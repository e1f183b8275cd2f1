/*
 * Keeps the reports stored in an Excel workbook in step with the server and with the sheet.
 * RefreshReports is the main path. It reads report metadata from workbook storage and drops
 * reports whose named range no longer resolves. It trims row ids whose row names now point to
 * deleted cells and saves the metadata back. It then fetches commands for each dynamic report in
 * parallel, applies them on the UI context, and pushes the merged global filters and function data
 * to their handlers. Settings, removal and sheet-deletion members work on the same metadata
 * storage and report named ranges. Init registers the instance with the detached-object and
 * highlight managers, whose repair members delegate to a ReportRepairHandler built in the
 * constructor.
 */
using AddinAPI.Urls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Reports;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Reports;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Performance;
using AddinManagers;
using Talvezo.DotNet.Infra;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;
using Talvezo.DotNet.ServerModels;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using AddinInterfaces.Interfaces.Highlight;
using System.Runtime.CompilerServices;

namespace TelteBex.Reports
{
    public partial class ReportsManager : IReportsManager, IRepairObjectsHandler, IHighlightObjectsHandler
    {
        private readonly IReportStylesHandler _reportStylesHandler;
        private readonly IReportMetadataHandler<Workbook, Worksheet> _metadataHandler;
        private readonly IReportNameRangesProvider _reportNameRangesProvider;
        /// <summary>
        /// Built in the constructor rather than injected, and handed to the repair handler, so
        /// refreshing and repairing share one API instance.
        /// </summary>
        private readonly IReportsApi _reportsApi;
        private readonly IReportCommandsActivator<Workbook> _commandsActivator;
        private readonly ControlObjects _ctrl;
        private readonly ReportRepairHandler _repairHandler;
        private readonly IReportFunctionsHandler _reportFunctionsHandler;
        private readonly IReportFiltersHandler _reportFiltersHandler;
        
        public ReportsManager(ControlObjects ctrl, IReportNameRangesProvider reportNameRangesProvider, IReportMetadataHandler<Workbook, Worksheet> metadataHandler, IReportCommandsActivator<Workbook> commandsActivator, IReportFunctionsHandler reportFunctionsHandler, IReportFiltersHandler reportFiltersHandler, IReportStylesHandler reportStylesHandler)
        {
            _metadataHandler = metadataHandler;
            _reportNameRangesProvider = reportNameRangesProvider;
            _commandsActivator = commandsActivator;
            // The URLs object is keyed by the application context's machine key.
            _reportsApi = new ReportsApi(ctrl.AppContext, ctrl, new ReportsUrls(ctrl.AppContext.MachineKey));
            _ctrl = ctrl;
            // Must run after _reportsApi and _ctrl are assigned, because the repair handler
            // receives them.
            _repairHandler = new ReportRepairHandler(_ctrl, _reportNameRangesProvider, _reportsApi, _metadataHandler);
            _reportFunctionsHandler = reportFunctionsHandler;
            _reportFiltersHandler = reportFiltersHandler;
            _reportStylesHandler = reportStylesHandler;
        }

        /// <summary>
        /// Registers this object with both managers, matching the two handler interfaces it
        /// implements, so they can call the Repair and Highlight members below.
        /// </summary>
        public void Init()
        {
            _ctrl.DetachedObjectsManager.RegisterHandler(this);
            _ctrl.HighlightObjectsManager.RegisterHandler(this);
        }

        public IReportMetadataHandler<Workbook, Worksheet> MetadataHandler => _metadataHandler;

        /// <summary>
        /// Returns the combined result of ApplyCommands, or false if anything throws. Filters and
        /// function data are pushed even when applying some commands failed. Reports whose fetch
        /// returned null are left out of every later step.
        /// </summary>
        public async Task<bool> RefreshReports(ICallContext context, bool refreshWidgets, AnalyticsData analytics = null)
        {
            try
            {
                LogHelper.Info($"{GetType().Name}.GetCommandsForReport - Refreshing reports");
                var updatingTasks = new List<Task>();
                var sw = new Stopwatch();
                sw.Start();
                var app = context.RunningApp.App.AsExcelApp();
                // The screen-updating value is read only so it can be logged.
                var screenUpdating = app.SafeGetScreenUpdating();
                LogHelper.Info($"{GetType().Name}.{nameof(RefreshReports)} - screen updating = {screenUpdating}");
                var workbook = context.RunningApp.Document.AsWorkbook();
                var reportsMetadata = _metadataHandler.GetReportsMetadataFromStorage(workbook);
                var reportCommandsMapping = new ConcurrentDictionary<int, ReportAndCommands>();
                var reportsDeleted = new List<int>();
                var currentScreenUpdatingStatus = false;
                // Sorts each stored report into one of two cases. If its named range no longer
                // resolves to a range, it is queued for deletion. Otherwise its row ids are
                // checked against the rows still in the range, and RowIds may be trimmed in place.
                foreach (var metadata in reportsMetadata)
                {
                    if (TryCleanupUnusedReport(workbook, metadata.Id))
                    {
                        reportsDeleted.Add(metadata.Id);
                    }
                    else
                    {
                        RepairReportMetadataRows(workbook, metadata);
                    }
                }

                // Removal happens after the loop because changing a List while a foreach
                // enumerates it throws.
                foreach (var reportToRemove in reportsDeleted)
                {
                    reportsMetadata.RemoveAll(x => x.Id == reportToRemove);
                }

                // Saving here persists both the pruned list and any in-place RowIds trimming
                // before any server call, so they are kept even if the refresh fails later.
                _metadataHandler.SaveReportsMetadataInStorage(workbook, reportsMetadata);
                // Calculation switches to manual only when at least one report remains. The flag
                // records this switch so that the previous mode is restored exactly once, either
                // before the widget refresh or in the finally block.
                if (reportsMetadata.Count > 0)
                {
                    _ctrl.CalculationModeSwitcher.SwitchToManualMode(context, _ctrl.PerformanceManager?.GetLastSummary(context)?.Refresh, $"{nameof(ReportsManager)}.{nameof(RefreshReports)}");
                    currentScreenUpdatingStatus = true;
                }

                try
                {
                    foreach (var reportMetadata in reportsMetadata)
                    {
                        // Non-dynamic reports get no commands, filters or function updates during
                        // a bulk refresh.
                        if (!reportMetadata.IsDynamic)
                        {
                            LogHelper.Info($"{GetType().Name}.{nameof(RefreshReports)} - report with id = {reportMetadata.Id} is not dynamic, no refreshing.");
                            continue;
                        }

                        // Each dynamic report is fetched on its own thread-pool task. The foreach
                        // variable is a fresh variable in each iteration, so every lambda captures
                        // its own metadata.
                        var task = Task.Run(async () =>
                        {
                            var filters = _ctrl.WP.GetMergedGlobalFilters(context.FilePath, reportMetadata.TemplateId);
                            var perfSummary = new ReportPerformanceSummary()
                            {
                                Id = reportMetadata.Id,
                                Name = reportMetadata.Name
                            };

                            // Null when there is no performance manager or no last refresh
                            // summary, and the timing is then dropped.
                            var perfSummaryAggregate = _ctrl.PerformanceManager?.GetLastSummary(context)?.Refresh?.ReportsRefreshSummary;
                            
                            perfSummary.Start();
                            var reportAndCommands = await GetCommandsForReport(context, reportMetadata, filters, analytics).ConfigureAwait(false);
                            perfSummary.Stop();
                            perfSummaryAggregate?.AddOrUpdate(perfSummary);
                            
                            // Resumes on the UI synchronization context before logging and
                            // recording the result.
                            await _ctrl.UI.SynchronizationContext;
                            if (reportAndCommands == null)
                            {
                                LogHelper.Error($"{GetType().Name}.{nameof(GetCommandsForReport)} - error receiving commands for reportId = {reportMetadata.Id}");
                            }
                            else
                            {
                                // Keyed by report id. A ConcurrentDictionary is used because
                                // results arrive from several tasks.
                                reportCommandsMapping.TryAdd(reportMetadata.Id, reportAndCommands);
                            }
                        });

                        updatingTasks.Add(task);
                    }

                    // An exception thrown inside a task, for example by the filter lookup,
                    // surfaces here and ends in the outer catch. The finally block still restores
                    // calculation first.
                    await Task.WhenAll(updatingTasks.ToArray());
                    updatingTasks.Clear();

                    sw.Stop();
                    LogHelper.Info($"{GetType().Name}.{nameof(RefreshReports)} - Getting reports commands from server elapsed-{sw.ElapsedMilliseconds} milliseconds");

                    // Builds the id list for the log lines only. For example, keys 3 and 7 give
                    // "3, 7, ", in dictionary enumeration order, not metadata order.
                    var sb = new StringBuilder();
                    foreach (var reportId in reportCommandsMapping.Keys)
                    {
                        sb.Append($"{reportId}, ");
                    }

                    LogHelper.Info($"{GetType().Name}.{nameof(RefreshReports)} - Starting applying commands for report Ids = {sb}");

                    // Commands are applied in the dictionary's enumeration order, one report after
                    // another, on the UI context.
                    var success = ApplyCommands(context, reportCommandsMapping.Values.ToList());

                    LogHelper.Info($"{GetType().Name}.{nameof(RefreshReports)} - Finish applying commands. Success = {success}");
                    LogHelper.Info($"{GetType().Name}.{nameof(RefreshReports)} - Starting updating filters for report Ids = {sb}");

                    // Global filters from all fetched reports are merged into one list. When two
                    // reports carry a filter with the same Id, DistinctBy keeps the first one met.
                    var generalFiltersLists = reportCommandsMapping.Values.SelectMany(bc => bc.GlobalFilters)
                        .DistinctBy(f => f.Id);
                    await _reportFiltersHandler.HandleFilters(context,
                        new Talvezo.DotNet.Models.Filters.Filters()
                        {
                            GlobalFilters = new GeneralFilters(generalFiltersLists)
                        }).ConfigureAwait(false);

                    await _ctrl.UI.SynchronizationContext;
                    LogHelper.Info($"{GetType().Name}.{nameof(RefreshReports)} - Finished updating filters for report Ids = {sb}");
                    LogHelper.Info($"{GetType().Name}.{nameof(RefreshReports)} - Starting updating functions for report Ids = {sb}, refresh = {refreshWidgets}");
                
                    // Functions are merged the same way, deduplicated by Id before fetching their
                    // data.
                    var functions = reportCommandsMapping.Values.SelectMany(bc => bc.Functions)
                        .DistinctBy(f => f.Id);
                    var widgets = await _reportFunctionsHandler.GetAndUpdateFunctionsData(context,
                            functions.Cast<FunctionDataBase>().ToList())
                        .ConfigureAwait(false);
                    await _ctrl.UI.SynchronizationContext;


                    // Calculation returns to its previous mode before the widget data refresh
                    // runs. The flag is cleared so the finally block does not restore it a second
                    // time.
                    if (!widgets.IsNullOrEmpty() && refreshWidgets)
                    {
                        if (currentScreenUpdatingStatus)
                        {
                            _ctrl.CalculationModeSwitcher.SwitchToPreviousMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, $"{nameof(ReportsManager)}.{nameof(RefreshReports)}");
                            currentScreenUpdatingStatus = false;
                        }
                        await _ctrl.FunctionsData.RefreshData(context, true, widgets, false).ConfigureAwait(false);
                        await _ctrl.UI.SynchronizationContext;
                    }

                    LogHelper.Info($"{GetType().Name}.{nameof(RefreshReports)} - Finished updating functions for report Ids = {sb}, refresh = {refreshWidgets}");
                    return success;
                }
                finally
                {
                    // Runs on every exit path, including exceptions, and restores calculation only
                    // if the widget branch has not already done so.
                    if (currentScreenUpdatingStatus)
                    {
                        _ctrl.CalculationModeSwitcher.SwitchToPreviousMode(context, _ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, $"{nameof(ReportsManager)}.{nameof(RefreshReports)}");
                        currentScreenUpdatingStatus = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(RefreshReports)}");
                return false;
            }
        }

        /// <summary>
        /// Refreshes a single report. Unlike RefreshReports it does no cleanup, row repair or
        /// calculation-mode switch. It refreshes whether or not the report is dynamic, and it
        /// records no command performance summary. It returns false when the id has no stored
        /// metadata or when anything throws.
        /// </summary>
        public async Task<bool> RefreshReport(ICallContext context, int reportId, bool refreshWidgets, AnalyticsData analytics = null)
        {
            try
            {
                LogHelper.Info($"{GetType().Name}.GetCommandsForReport - Refreshing reports");
                var sw = new Stopwatch();
                sw.Start();
                
                var workbook = context.RunningApp.Document.AsWorkbook();
                var metadata = _metadataHandler.GetReportMetadataFromStorage(workbook, reportId);

                if (metadata == null)
                {
                    return false;
                }
                
                var filters = _ctrl.WP.GetMergedGlobalFilters(context.FilePath, metadata.TemplateId);
                var reportAndCommands = await GetCommandsForReport(context, metadata, filters, analytics).ConfigureAwait(false);
                await _ctrl.UI.SynchronizationContext;

                sw.Stop();
                LogHelper.Info($"{GetType().Name}.{nameof(RefreshReport)} - Getting reports commands from server elapsed-{sw.ElapsedMilliseconds} milliseconds");
                LogHelper.Info($"{GetType().Name}.{nameof(RefreshReport)} - Starting applying commands for report Id = {reportId}");

                // reportAndCommands may be null after a failed fetch. The null-conditional checks
                // below then skip both the filter and the function steps.
                var success = _commandsActivator.ApplyCommands(workbook, reportAndCommands);

                LogHelper.Info($"{GetType().Name}.{nameof(RefreshReport)} - Finish applying commands. Success = {success}");

                if (reportAndCommands?.GlobalFilters != null && reportAndCommands.GlobalFilters.Any())
                {
                    LogHelper.Info($"{GetType().Name}.{nameof(RefreshReports)} - Starting updating filters for report Id = {reportAndCommands.Id}");
                    await _reportFiltersHandler.HandleFilters(context, new Talvezo.DotNet.Models.Filters.Filters()
                    {
                        GlobalFilters = new GeneralFilters(reportAndCommands.GlobalFilters)
                    }).ConfigureAwait(false);

                    await _ctrl.UI.SynchronizationContext;
                    LogHelper.Info($"{GetType().Name}.{nameof(RefreshReports)} - Finished updating filters for report Id = {reportAndCommands.Id}");
                }

                if (reportAndCommands?.Functions != null && reportAndCommands.Functions.Any())
                {
                    LogHelper.Info($"{GetType().Name}.{nameof(RefreshReport)} - Starting updating functions for report Id = {reportAndCommands.Id}, refresh = {refreshWidgets}");
                    var widgets = await _reportFunctionsHandler.GetAndUpdateFunctionsData(context,
                            reportAndCommands.Functions.Cast<FunctionDataBase>().ToList())
                        .ConfigureAwait(false);


                    // Unlike the bulk refresh, widget data is refreshed here under whatever
                    // calculation mode is current.
                    if (!widgets.IsNullOrEmpty() && refreshWidgets)
                    {
                        await _ctrl.FunctionsData.RefreshData(context, true, widgets, false).ConfigureAwait(false);
                        await _ctrl.UI.SynchronizationContext;
                    }

                    LogHelper.Info($"{GetType().Name}.{nameof(RefreshReports)} - Finished updating functions for report Id = {reportAndCommands.Id}, refresh = {refreshWidgets}");
                }

                return success;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(RefreshReport)}");
                return false;
            }
        }

        /// <summary>
        /// Builds one server request for a report and returns the first tuple item of the response,
        /// tagged with ReportKind "report". It returns null when metadata is null or when the call
        /// throws, so callers must handle null.
        /// </summary>
        public async Task<ReportAndCommands> GetCommandsForReport(ICallContext context, ReportMetadata metadata, FilterValuesList globalFilters, AnalyticsData analytics = null)
        {
            try
            {
                if (metadata == null)
                {
                    LogHelper.Error($"{GetType().Name}.{nameof(GetCommandsForReport)} - metadata is null");
                    return null;
                }
                
                long? datePickerValue = null;
                string datePickerFormat = null;
                var workbook = context.RunningApp.Document.AsWorkbook();
                // Date-picker fields are sent only when the workbook has a date-picker value;
                // otherwise both stay null.
                if (_ctrl.DatePickerManager.IsDatePickerValueExists(context))
                {
                    // The value travels as a Unix timestamp. The format comes from the workbook's
                    // stored settings and is null when those settings are missing.
                    datePickerValue = _ctrl.DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context);
                    datePickerFormat = _ctrl.DataStorage.GetDatePickerSettings(workbook)?.Format;
                }

                var result = await _reportsApi.GetReportCommands(context,
                    new ReportsCommandsRequest()
                    {
                        GlobalFilters = globalFilters?.ToServerGlobalFilterObjectIncludeAllFilters(),
                        ReportMetadata = metadata,
                        DatePicker = datePickerValue,
                        DatePickerFormat = datePickerFormat,
                        AddinVersion = _ctrl.AppContext.Version
                    }, analytics);
                // Only the first tuple item is used; the rest of the response is ignored here.
                var reportAndCommands = result.Item1;
                if (reportAndCommands != null)
                {
                    reportAndCommands.ReportKind = "report";
                }
                return reportAndCommands;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(GetCommandsForReport)}");
                return null;
            }
        }

        /// <summary>
        /// Applies each report's commands in list order. A report whose activator returns false
        /// marks the overall result false, but the later reports are still applied. An exception
        /// stops the remaining reports and returns false.
        /// </summary>
        public bool ApplyCommands(ICallContext context, List<ReportAndCommands> reportAndCommandsList)
        {
            LogHelper.Info($"{GetType().Name}.ApplyCommands - Started");
            var success = true;
            try
            {
                var wb = context.RunningApp.Document.AsWorkbook();
                foreach (var bc in reportAndCommandsList)
                {
                    // One summary per report records the command count and the time spent
                    // applying.
                    var perfSummary = new ReportPerformanceSummary()
                    {
                        Id = bc.Id,
                        NumOfCommands = bc.Commands.Count
                    };
                    
                    perfSummary.StartCommandsPerformance();
                    if (!_commandsActivator.ApplyCommands(wb, bc))
                    {
                        success = false;
                    }
                    perfSummary.StopCommandsPerformance();
                    
                    // Added under the same report Id that the fetch timing used in RefreshReports,
                    // through AddOrUpdate.
                    var perfSummaryAggregate = _ctrl.PerformanceManager?.GetLastSummary(context)?.Refresh?.ReportsRefreshSummary;
                    perfSummaryAggregate?.AddOrUpdate(perfSummary);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(ApplyCommands)}");
                return false;
            }

            if (success)
            {
                LogHelper.Info($"{GetType().Name}.{nameof(ApplyCommands)} - Ended Successfully");
            }
            return success;
        }

        #region Reports Settings

        /// <summary>
        /// Lists settings only for reports whose named range still resolves to a range on a
        /// worksheet; the others are skipped.
        /// </summary>
        public Dictionary<int, ReportSettingsModel> GetReportsSettings(Workbook workbook)
        {
            var result = new Dictionary<int, ReportSettingsModel>();
            var reportsMetadataList = _metadataHandler.GetReportsMetadataFromStorage(workbook);
            foreach (var metadata in reportsMetadataList)
            {
                var reportNamedRange = workbook.TryGetNamedValue(_reportNameRangesProvider.GetReportNameRange(metadata.Id));
                
                // The negated type pattern also covers a null name or range, so such reports are
                // skipped instead of throwing.
                if (reportNamedRange?.SafeGetRange()?.Worksheet is not Worksheet ws)
                {
                    continue;
                }
                
                result[metadata.Id] = new ReportSettingsModel()
                {
                    ReportId = metadata.Id,
                    ReportName = metadata.Name,
                    Worksheet = ws.Name,
                    IsDynamic = metadata.IsDynamic
                };
            }

            // Rebuilds the dictionary from pairs sorted by report id. For example, stored ids 5
            // then 2 are inserted as 2, then 5.
            return result.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// Walks the stored metadata, not the incoming dictionary, so ids present only in the
        /// dictionary are ignored. A stored report missing from the dictionary, or a failed update,
        /// makes the result false, but the remaining reports are still processed.
        /// </summary>
        public bool UpdateReportsSettings(Workbook workbook, Dictionary<int, ReportSettingsModel> reportsSettings)
        {
            var success = true;
            var reportsMetadataList = _metadataHandler.GetReportsMetadataFromStorage(workbook);
            foreach (var metadata in reportsMetadataList)
            {
                if (!reportsSettings.TryGetValue(metadata.Id, out var settingsModel))
                {
                    LogHelper.Error($"{GetType().Name}.{nameof(UpdateReportsSettings)} - reportId = {metadata.Id} could not be found ins Settings!");
                    success = false;
                }
                else if (!UpdateReportSettings(workbook, metadata, settingsModel))
                {
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// The report range is cleared while its name still exists, since the name is what locates
        /// the range. After that come the report's names, its styles and its metadata. An exception
        /// is logged and swallowed, leaving any later steps undone.
        /// </summary>
        public void RemoveReport(Workbook workbook, int reportId)
        {
            try
            {
                Name namer = workbook.TryGetNamedValue(_reportNameRangesProvider.GetReportNameRange(reportId));
                namer?.SafeGetRange()?.Clear();
                var namesToRemove = _ctrl.NameRangesManager
                    .GetNameValuesByPredicate(workbook,
                        n => _reportNameRangesProvider.IsReportNameRange(n, reportId)).ToHashSet();
                _ctrl.NameRangesManager.DeleteNameRanges(workbook, namesToRemove);
                _reportStylesHandler.DeleteReportStyles(workbook, reportId);
                _metadataHandler.RemoveReportMetadataFromStorage(workbook, reportId);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(RemoveReport)}");
            }
        }

        /// <summary>
        /// Only IsDynamic is taken from the settings model. The updated metadata keeps the same Id
        /// and is written back through the metadata handler. Returns false only when this throws.
        /// </summary>
        private bool UpdateReportSettings(Workbook workbook, ReportMetadata metadata, ReportSettingsModel reportSettings)
        {
            try
            {
                var metadataUpdated = metadata.CloneWithNewId(metadata.Id);
                metadataUpdated.IsDynamic = reportSettings.IsDynamic;
                _metadataHandler.UpdateReportMetadataInStorage(workbook, metadataUpdated);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + "." + nameof(UpdateReportSettings));
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Finds the first stored report whose named range refers to the deleted sheet, or to a
        /// sheet that is already gone, and removes that report. Only one report is removed per
        /// call. A null sheet name or a non-positive id does nothing.
        /// </summary>
        public void HandleSheetDeletion(ICallContext context, string sheetName)
        {
            try
            {
                var workbook = context.RunningApp.Document.AsWorkbook();
                if (sheetName == null)
                {
                    return;
                }
                
                var metadata = _metadataHandler.GetReportsMetadataFromStorage(workbook).FirstOrDefault(metadata =>
                {
                    var namedRange = workbook.TryGetNamedValue(_reportNameRangesProvider.GetReportNameRange(metadata.Id));
                    return namedRange.ContainsSheetName(sheetName) || namedRange.ContainsDeletedSheetName();
                });

                if (metadata is not { Id: > 0 })
                {
                    return;
                }

                LogHelper.Info($"{GetType().Name}.{nameof(HandleSheetDeletion)} - removing report with id = {metadata.Id} under sheet name = {sheetName}");
                RemoveReport(workbook, metadata.Id);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(HandleSheetDeletion)}");
            }
        }
        
        /// <summary>
        /// Only reports on the need to delete. It returns true when the report's named range no
        /// longer yields a range, and the caller removes the metadata. A non-positive id or an
        /// exception returns false, so the report is kept.
        /// </summary>
        public bool TryCleanupUnusedReport(Workbook workbook, int reportId)
        {
            try
            {
                if (reportId <= 0)
                {
                    return false;
                }

                Name? namedRange = workbook.TryGetNamedValue(_reportNameRangesProvider.GetReportNameRange(reportId));

                if (namedRange.SafeGetRange() == null)
                {
                    LogHelper.Warn($"{GetType().Name}.{nameof(TryCleanupUnusedReport)} - report with id = {reportId} range not found. Removing it.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(TryCleanupUnusedReport)}");
            }
            
            return false;
        }

        /// <summary>
        /// Compares the number of stored row ids with the number of rows in the report range. For
        /// example, 10 ids against 8 rows, or any other mismatch, triggers the name-based cleanup.
        /// Errors are logged and the metadata is left as it was.
        /// </summary>
        public void RepairReportMetadataRows(Workbook workbook, ReportMetadata metadata)
        {
            try
            {
                if (metadata.Id <= 0)
                {
                    return;
                }
                
                var namedRange = workbook.TryGetNamedValue(_reportNameRangesProvider.GetReportNameRange(metadata.Id));
                var rowsCount = namedRange.RefersToRange.Rows;
                if (metadata.RowIds.Count == rowsCount.Rows.Count)
                {
                    LogHelper.Info($"Report metadata for {metadata.Id} doesn't have deleted rows.");
                    return;
                }
                
                LogHelper.Info($"Report metadata for {metadata.Id} has deleted rows, updating metadata.");
                RemoveDeletedReportRows(workbook, metadata);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(RepairReportMetadataRows)}");
            }
        }

        /// <summary>
        /// Row names follow the pattern "dr_report_{id}_row_{rowId}". A name whose RefersTo
        /// contains "#REF!", Excel's marker for a reference to deleted cells, is deleted. Its
        /// suffix is then removed from RowIds; for example, "dr_report_4_row_17" removes "17". The
        /// metadata is changed in place, and it is the caller's job to save it.
        /// </summary>
        private void RemoveDeletedReportRows(Workbook workbook, ReportMetadata metadata)
        {
            List<string> rowsToRemove = new();
            var names =
                _ctrl.NameRangesManager.GetNamesByPredicate(workbook, value => value.Contains($"dr_report_{metadata.Id}_row"));
            foreach (var name in names)
            {
                LogHelper.Info(name.Name + " was deleted, updating metadata.");
                
                if (name.RefersTo.ToString().Contains("#REF!"))
                {
                    rowsToRemove.Add(name.Name.Remove(0,$"dr_report_{metadata.Id}_row_".Length));
                    name.Delete();
                }
            }

            // RowIds is changed only after the name scan has finished.
            if (rowsToRemove.Count > 0)
            {
                foreach (var rowToRemove in rowsToRemove)
                {
                    metadata.RowIds.Remove(rowToRemove);
                }
            }
        }

        #region Repair

        /// <summary>
        /// The repair members below all delegate to the ReportRepairHandler built in the
        /// constructor.
        /// </summary>
        public async Task<bool> Repair(ICallContext context, IDetachedObject obj)
            => await _repairHandler.Repair(context, obj);

        public async Task<bool> Remove(ICallContext context, IDetachedObject obj)
            => await _repairHandler.Remove(context, obj);
        public List<IDetachedObject> GetDetachedObjects(ICallContext context, string worksheet = null) => _repairHandler.GetDetachedObjects(context, worksheet);
        public Type GetDetachObjectType()
        => _repairHandler.GetDetachObjectType();

        public string AnalyticsStr
            => _repairHandler.AnalyticsStr;

        #endregion

        #region Highlight
        
        /// <summary>
        /// With a worksheet name, only reports whose range sits on that sheet are included;
        /// otherwise every stored id is used. A report whose range no longer resolves still yields
        /// an object, with a null RangeToHighlight. An object is left out only when building it
        /// throws.
        /// </summary>
        public List<IHighlightObject> GetHighlightObjects(ICallContext context, string worksheetName = null)
        {
            var wb = context.RunningApp.Document.AsWorkbook();
            var reportsMetadata = _metadataHandler.GetReportsMetadataFromStorage(wb);
            var reportIds = worksheetName != null ? reportsMetadata.Where(r =>
            {
                var name = wb.TryGetNamedValue(_reportNameRangesProvider.GetReportNameRange(r.Id));
                var ws = name?.SafeGetRange()?.Worksheet;
                return ws != null && ws.Name == worksheetName;
            }).Select(a => a.Id).ToList() : reportsMetadata.AllIds;

            var result = new List<IHighlightObject>();
            foreach (var reportId in reportIds)
            {
                var obj = GetHighlightObject(wb, reportId);
                if (obj != null)
                {
                    result.Add(obj);
                }
            }

            return result;
        }

        public async Task<bool> Highlight(ICallContext context, IHighlightObject obj, IHighlightHelper helper)
        {
            // Objects of other types return false untouched, so this handler acts only on report
            // highlights.
            if (obj is not HighlightReportObject)
            {
                return false;
            }

            return await helper.Highlight(obj);
        }

        public async Task<bool> RemoveHighlight(ICallContext context, IHighlightObject obj, IHighlightHelper helper)
        {
            if (obj is not HighlightReportObject)
            {
                return false;
            }

            return await helper.RemoveHighlight(obj);
        }

        public async Task<bool> RefreshHighlight(ICallContext context, IHighlightObject obj, IHighlightHelper helper)
        {
            if (obj is not HighlightReportObject)
            {
                return false;
            }

            return await helper.RefreshHighlight(obj);
        }

        /// <summary>
        /// Clears across the whole workbook by name prefix.
        /// </summary>
        public Task<bool> ClearHighlights(ICallContext context, IHighlightHelper helper, string worksheet = null)
        {
            var wb = context.RunningApp.Document.AsWorkbook();
            return helper.ClearHighlights(wb, GetHighlightNamePrefix());
        }

        public Type GetHighlightObjectType()
        {
            return typeof(HighlightReportObject);
        }
        
        /// <summary>
        /// The same prefix that begins the report row names used in RemoveDeletedReportRows.
        /// </summary>
        public string GetHighlightNamePrefix()
        {
            return "dr_report_";
        }

        #endregion

        
        /// <summary>
        /// Builds a highlight object with a new, empty HighlightFeatures. It returns null only when
        /// an exception is thrown.
        /// </summary>
        private IHighlightObject GetHighlightObject(Workbook wb, int reportId)
        {
            try
            {
                Name? namedRange = wb.TryGetNamedValue(_reportNameRangesProvider.GetReportNameRange(reportId));
                Range? dr = namedRange?.SafeGetRange();
                var obj = new HighlightReportObject {RangeToHighlight = dr, ReportId = reportId, Name = _reportNameRangesProvider.GetReportNameRange(reportId), ShapeFeatures = new HighlightFeatures()};
                
                return obj;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(GetHighlightObject)}");
                return null;
            }
        }
    }
}
