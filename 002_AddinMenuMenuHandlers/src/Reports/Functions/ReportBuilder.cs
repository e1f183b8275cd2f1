/*
 * Adds a report built on the server to the open workbook, or removes one, using commands that come
 * back from an external report-builder window. DoElectron sends that window the ids of the reports
 * already in the workbook and acts on the command it returns. Adding a report calls
 * TryAddReportInternal. If the report's metadata is not yet stored in the current workbook, it
 * downloads the report as a workbook into a temporary folder and opens it in Excel. It then copies
 * in the date picker, the metadata, the used range of the report sheet and the matching named
 * ranges, and finally refreshes the report. The report kind string chooses between the budget and
 * report managers, and AddFilters/AddFiltersInternal let callers bring global filters along.
 */
using AddinAPI;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Reports;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Reports;
using AddinInterfaces.Models.Widgets;
using AddinManagers;
using AddinMenu.Properties;
using Talvezo.DotNet.Models;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Reports.Functions;

[MenuHandler(Names = new[] {"report_builder_ribbon", "report_split_button"})]
public class ReportBuilder : DataExplorerBase, IReportMenuHandler
{
    // Sheet name to look for in the downloaded workbook, besides the report's metadata name;
    // subclasses can override it.
    protected virtual string ExtractedSheetName => "report_builder";
    // Base file name for the download; NextAvailableFilename adjusts it inside a fresh unique temp
    // directory.
    protected virtual string TempFileName => "excel_report.xlsx";
    public virtual async Task<bool> TryAddReport(ICallContext context, ReportExternalInfo info)
    {
        return await TryAddReportInternal(context, info, "report");
    }
    // Adds only those external filters that have no equivalent among the workbook's stored global
    // filters, and shows an info message whenever stored filters already exist. Any exception is
    // logged and not rethrown.
    protected virtual async Task AddFilters(ICallContext context, List<FiltersStorageValues> externalFilters, Workbook currentWb)
    {
        try
        {
            var internalFilters = Ctrl.DataStorage.LoadGlobalFilters(currentWb).FilterStorageValues ?? new List<FiltersStorageValues>();
            // A filter is dropped when AreFiltersEquivalent matches it against any stored filter,
            // so a single-field filter on a field the workbook already filters is not added again.
            var filters = externalFilters
                .Where(fe => !internalFilters.Any(fi => AreFiltersEquivalent(fi, fe))).ToList();
            
            if (internalFilters.Any())
            {
                Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("ReportFiltersAlreadyExistMessage"));
            }
            
            // Each remaining filter is marked addToUi = true, so AddFiltersInternal goes through
            // AddOrReplaceFilter rather than only replacing values.
            await AddFiltersInternal(context, filters.Select(f => (filter: f, addToUi: true)));
        }
        catch(Exception ex)
        {
            ex.LogExceptionError(this.GetType().Name + ".AddFilters");
        }
    }

    // Fetches server definitions for all requested filter ids in one call, then pairs each stored
    // value set with its definition and pushes the result to the ribbon.
    protected async Task AddFiltersInternal(ICallContext context, IEnumerable<(FiltersStorageValues filter, bool addToUi)> 
        filterTuplesStorageToAdd)
    {
        try
        {
            // Materialised once because the sequence is enumerated twice, for the id list and for
            // the loop.
            var tuplesStorageToAdd = filterTuplesStorageToAdd.ToList();
            // No server call is made for an empty input; gfs stays null and the method returns.
            GlobalFilterList gfs = tuplesStorageToAdd.Any()?
                ( await Ctrl.GlobalFiltersAPI.GetGlobalFilters(context, tuplesStorageToAdd.Select(f => f.filter.Id).ToList())).Item1 : null;
            if (gfs.IsNullOrEmpty())
            {
                return;
            }
            // Keyed by Id so each stored filter can find its definition; an id missing from the
            // server reply is logged and skipped, and the others still go through.
            var gfsDict = gfs.ToDictionary(f => f.Id, f => f);
            foreach (var (f, addToUi) in tuplesStorageToAdd)
            {
                if (!gfsDict.TryGetValue(f.Id, out var gf))
                {
                    LogHelper.Warn($"{this.GetType().Name}.{"AddFilters"} - could not find filter for id={f.Id}");
                    continue;
                }
                
                var allValues = f.AllValues;
                var listOnly = f.ListOnly;
                var values = f.Values;
                var includeNullValues = f.IncludeNullValues;
                // Rebuilds the filter state from the stored selection: values, the all-values
                // flag, list-only mode and whether nulls are included.
                var filterStatus = new FilterValues(null, gf, values, null, allValues, listOnly, includeNullValues);
                // addToUi true adds the filter (or replaces an existing one) in the global filter
                // set, while false only replaces values; both return the state that is then shown
                // as a ribbon filter.
                filterStatus = addToUi ? 
                    Ctrl.GlobalFilters.AddOrReplaceFilter(context, gf, filterStatus) 
                    : Ctrl.GlobalFilters.ReplaceFilterValues(context, filterStatus);
                LogHelper.Info($"{this.GetType().Name}.{"AddFilters"} - Adding new global filter to Ribbon {gf.Name}.");
                context.File.AddRibbonFilter(context, new RibbonGlobalFilter(filterStatus));
            }
        }
        catch(Exception ex)
        {
            ex.LogExceptionError(this.GetType().Name + nameof(AddFiltersInternal));
        }
    }

    // Two filters count as equivalent only if each has exactly one field and those fields are
    // EquivalentTo each other; a null field list or any multi-field filter never matches.
    protected bool AreFiltersEquivalent(FiltersStorageValues f1, FiltersStorageValues f2)
    {
        if (f1.Fields == null || f2.Fields == null)
        {
            return false;
        }
        if (f1.Fields.Count != 1 || f2.Fields.Count != 1)
        {
            return false;
        }
        
        return f1.Fields[0].EquivalentTo(f2.Fields[0]);
    }

    // Returns true only after the refresh succeeds. If the report is already in the current
    // workbook, the download and copy are skipped and only the refresh runs. Every failure path
    // returns false, and the finally block always closes the external workbook and deletes the
    // temp folder.
    protected async Task<bool> TryAddReportInternal(ICallContext context, ReportExternalInfo info, string reportKind)
    {
        var res = false;
        int reportId;
        Workbook externalWb = null;
        string tempFileDir = null;
        Workbook currentWb = context.RunningApp.Document.AsWorkbook();
        reportId = info.ReportId;
        try
        {
            // This first check uses info.ReportId. The second check after the download replaces
            // reportId with the id stored in the downloaded file.
            if(!DoesReportExistInCurrentWorkbook(currentWb, reportKind, reportId))
            {
                // A download needs a positive GeneratedReportId; DoElectron fills it from
                // ContextId when the window sends none.
                if (info.GeneratedReportId <= 0)
                {
                    LogHelper.Error($"{GetType()}.{nameof(TryAddReportInternal)} - report generated Id received = {info.GeneratedReportId} is not valid for {reportKind}");
                    return false;
                }
                
                var path = Path.Combine(DirectoryUtils.GetAndCreateUniqueTempDir(), DirectoryUtils.NextAvailableFilename(TempFileName));
                // The budget download is used only when reportKind equals "budegt"; TryAddReport
                // passes "report", so it always takes GetReportExcel.
                var (item, item2) = reportKind == "budegt" ? await Ctrl.API.GetBudgetExcel(path, info.GeneratedReportId, context.Cts.Token).ConfigureAwait(false)
                    : await Ctrl.API.GetReportExcel(path, info.GeneratedReportId, context.Cts.Token).ConfigureAwait(false);
                // Switches back to the UI synchronization context after the ConfigureAwait(false)
                // download, before any Excel object is touched.
                await Ctrl.UI.SynchronizationContext;
                if (item == null || !File.Exists(item.Path))
                {
                    LogHelper.Error(this.GetType().Name + ".DoElectron - Failed to download file. " + (item != null ? item.Path : ""));
                    return false;
                }

                var extractToDir = item.Path;
                // Records the downloaded file path so the finally block can delete its directory
                // even if a later step throws.
                tempFileDir = extractToDir;
                
                var currentApp = context.RunningApp.App.AsExcelApp();
                externalWb = currentApp.Workbooks.Open(extractToDir);
                
                try
                {
                    // The external date picker is applied only when the current workbook has none,
                    // so an existing selection is never overwritten; a failure here is logged and
                    // the import goes on.
                    if (!Ctrl.DatePickerManager.IsDatePickerValueExists(context) &&
                        GetDatePickerFromExternalFile(extractToDir, externalWb, out var dateValue, out var settings))
                    {
                        Ctrl.DatePickerManager.SetDatePickerValue(context, dateValue);
                        Ctrl.DataStorage.SetDatePickerSettings(currentWb, settings);
                    }
                }
                catch(Exception ex)
                {
                    ex.LogExceptionError(GetType().Name + "ReportBuilder - failed to set date picker, reportKind = " + reportKind);
                }

                // Reads the first report id from the downloaded file's metadata, 0 if it has none.
                // For 0, the existence check is false and UpdateReportsMetadata returns false, so
                // the metadata lookup below finds nothing and the method returns false.
                if (!DoesReportExistInCurrentWorkbook(externalWb, currentWb, reportKind, ref reportId))
                {
                    // Metadata must be copied into the current workbook first, because the lookup
                    // on the next line reads from the current workbook's storage.
                    UpdateReportsMetadata(externalWb, currentWb, reportId, reportKind);
                    var metadata = reportKind == "budegt" ? Ctrl?.BudgetsManager?.MetadataHandler?.GetBudgetMetadataFromStorage(currentWb, reportId) 
                        :  Ctrl?.ReportsManager?.MetadataHandler?.GetReportMetadataFromStorage(currentWb, reportId);
                    if(metadata == null)
                    {
                        LogHelper.Error($"{this.GetType().Name}{"ReportBuilder"} - report with id = {reportId} was not found in metadata, reportKind = {reportKind}");
                        return false;
                    }
                    
                    Worksheet currentReportSheetName = GetExternalReportSheet(externalWb, metadata);
                    XlSheetVisibility? visibility = GetStorageSheetVisibility(currentWb);
                    // show to workbook temporarily for uniqe name sheet generator
                    if (visibility != null)
                    {
                        ToggleStorageSheetVisibility(currentWb, XlSheetVisibility.xlSheetVisible);
                    }
                    
                    Ctrl.CachedSettingsManager.SetIsUsingCachedValuesForDrFunctions(context.FilePath, true);
                    // Creates the new sheet under a unique name derived from the report name while
                    // the storage sheet is visible, so that name is taken into account.
                    Worksheet currentSheet = currentWb.GetOrCreateAndSelectSheet(currentWb.GetUniqueSheetName(metadata.Name, false));
                    var currentNameRanges = Ctrl.NameRangesManager.GetAllWorkbookNameValues(currentWb);
                    // Names present in both workbooks are deleted from the external workbook
                    // before the copy, so the copied range brings no second copy of a name the
                    // current workbook already holds.
                    var reportNames = Ctrl.NameRangesManager
                        .GetAllWorkbookNameValues(externalWb).Where(n => currentNameRanges.Contains(n)).ToHashSet();
                    Ctrl.NameRangesManager.DeleteNameRanges(externalWb, reportNames);
                    var sheetRange = currentReportSheetName.UsedRange;
                    // Excel alerts are switched off only around the Copy to suppress its prompts,
                    // and the previous setting is restored right after; an unknown setting counts
                    // as false.
                    var wasAlertsEnabled = currentApp.SafeGetAlerts() ?? false;
                    currentApp.SafeSetAlerts(false);
                    
                    // Pastes the used range at the same A1 address on the new sheet, so cell
                    // positions stay the same as in the downloaded file.
                    sheetRange.Copy(currentSheet.TryCreateRangeFromAddress(sheetRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing)));
                    currentApp.SafeSetAlerts(wasAlertsEnabled);
                    
                    var mgr = Ctrl.NameRangesManager;
                    // Names are matched by substring, so for reportId 42 any name containing "42"
                    // is recreated at the same address on the new sheet.
                    var names = mgr.GetNamesByPredicate(externalWb, n => n.Contains(reportId.ToString()));
                    foreach (var name in names)
                    {
                        try
                        {
                            var range = name.RefersToRange;
                            if (!(currentSheet.TryCreateRangeFromAddress(range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing)))
                                .TrySetName(name.Name))
                            {
                                LogHelper.Warn($"{this.GetType().Name}{"ReportBuilder"} - failed to create named range '{name.Name}' for report id = {reportId}");
                                continue;
                            }
                            
                            // The name is synced into the manager only after TrySetName succeeds;
                            // a name whose range can't be read is skipped silently.
                            mgr.SyncNameFromWorkbook(currentWb, name.Name);
                        }
                        catch(Exception)
                        {
                            // ignored
                        }
                    }
                    
                    // Cached values for the functions were switched on just before the copy and
                    // are switched off here, once the sheet and names exist.
                    Ctrl.CachedSettingsManager.SetIsUsingCachedValuesForDrFunctions(context.FilePath, false);
                    LogHelper.Info(this.GetType().Name + "ReportBuilder - new sheet was created with the name = " + currentSheet?.Name + " from original = " + currentReportSheetName?.Name);
                    if (visibility != null)
                    {
                        ToggleStorageSheetVisibility(currentWb, XlSheetVisibility.xlSheetHidden);
                    }
                }
                
                // Closed here on success and set to null so the finally block does not close it a
                // second time.
                externalWb.CloseAndClean();
                externalWb = null;
                GCHelper.CleanUp();
            }
            
            // The refresh runs on both paths, fresh import or report already present, and is what
            // lets the method return true.
            if (reportKind == "budegt")
            {
                await Ctrl.BudgetsManager.RefreshBudget(context, reportId).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;
            }
            else
            {
                await Ctrl.ReportsManager.RefreshReport(context, reportId).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;
            }
            res = true;
            return res;
        }
        catch(Exception ex)
        {
            ex.LogExceptionError(GetType().Name + $"TryAddReport Failed for reportKind = {reportKind}");
        }
        finally
        {
            // Runs on every exit: clears the cached calculate sheet name, closes any workbook
            // still open after an error, then deletes the whole unique temp directory around the
            // downloaded file.
            Ctrl?.CachedSettingsManager.SetSheetNameForCalculateValue(context.FilePath, null);
            externalWb?.CloseAndClean();
            GCHelper.CleanUp();
            try
            {
                if (tempFileDir != null && File.Exists(tempFileDir))
                {
                    Directory.Delete(Path.GetDirectoryName(tempFileDir), true);
                }
            }
            catch(Exception ex)
            {
                ex.LogExceptionWarn(GetType().Name + $"{nameof(TryAddReport)} - error deleting downloaded file = {tempFileDir} from temp");
            }
        }
        return false;
    }

    // Hook with an empty body, called with the downloaded metadata just before it is written into
    // the current workbook; subclasses can alter it there.
    protected virtual void BeforeUpdateReportMetadata(ReportMetadata externalMetadata)
    {
        
    }
    // Copies one report's metadata from the downloaded workbook's storage into the current
    // workbook's. Returns false for a non-positive id, when the metadata is missing, or on an
    // exception.
    private bool UpdateReportsMetadata(Workbook externalWb, Workbook currentWb, int reportId, string reportKind)
    {
        try
        {
            if (reportId <= 0)
            {
                return false;                
            }
            
            var reportMetadataFromExternalWb = reportKind == "budegt" 
                ? Ctrl.BudgetsManager.MetadataHandler?.GetBudgetMetadataFromStorage(externalWb, reportId)
                : Ctrl.ReportsManager.MetadataHandler?.GetReportMetadataFromStorage(externalWb, reportId);
            if (reportMetadataFromExternalWb == null)
            {
                LogHelper.Info(
                    $"{GetType().Name}.{nameof(UpdateReportsMetadata)} - reportId = {reportId}, for reportKind = {reportKind} metadata was not found in external workbook's storage");
                return false;
            }

            BeforeUpdateReportMetadata(reportMetadataFromExternalWb);
            
            LogHelper.Info(
                $"{GetType().Name}.{nameof(UpdateReportsMetadata)} - updating metadata for reportKind = {reportKind}, for reportId = {reportId}");
            if (reportKind == "budegt")
            {
                Ctrl.BudgetsManager.MetadataHandler.UpdateBudgetMetadataInStorage(currentWb,
                    reportMetadataFromExternalWb);
            }
            else
            {
                Ctrl.ReportsManager.MetadataHandler.UpdateReportMetadataInStorage(currentWb, reportMetadataFromExternalWb);
            }

            return true;
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(
                $"{GetType().Name}.{nameof(UpdateReportsMetadata)} Failed for reportKind = {reportKind}");
        }

        return false;
    }

    // Picks the first sheet named either ExtractedSheetName or the report's metadata name, in the
    // workbook's sheet order.
    private Worksheet GetExternalReportSheet(Workbook externalWb, ReportMetadata metadata)
    {
        var sheetName =
            externalWb.Sheets.GetAllSheetNames().FirstOrDefault(n => n == ExtractedSheetName || n == metadata.Name);
        return externalWb.Sheets[sheetName] as Worksheet;
    }

    // Sets reportId for the caller through ref, even when the report turns out not to exist, so
    // later steps use the downloaded file's id.
    private bool DoesReportExistInCurrentWorkbook(Workbook externalWb, Workbook currentWb, string reportKind, ref int reportId)
    {
        try
        {
            reportId = reportKind == "budegt" 
                ? Ctrl.BudgetsManager.MetadataHandler.GetBudgetsMetadataFromStorage(externalWb).Select(r => r.Id).FirstOrDefault() : 
                Ctrl.ReportsManager.MetadataHandler.GetReportsMetadataFromStorage(externalWb).Select(r => r.Id).FirstOrDefault();
            return DoesReportExistInCurrentWorkbook(currentWb, reportKind, reportId);
        }
        catch(Exception ex)
        {
            ex.LogExceptionError(GetType().Name + ".DoesReportExistInCurrentWorkbook");
        }
        return false;
    }

    // A non-positive id never counts as present; otherwise presence means metadata for that id is
    // found in storage. Exceptions are logged and treated as absent.
    private bool DoesReportExistInCurrentWorkbook(Workbook currentWb, string reportKind, int reportId)
    {
        try
        {
            if (reportKind == "budegt")
            {
                return reportId > 0 && Ctrl.BudgetsManager.MetadataHandler.GetBudgetMetadataFromStorage(currentWb, reportId) != null;
            }
            
            return reportId > 0 && Ctrl.ReportsManager.MetadataHandler.GetReportMetadataFromStorage(currentWb, reportId) != null;
        }
        catch(Exception ex)
        {
            ex.LogExceptionError(GetType().Name + ".DoesReportExistInCurrentWorkbook");
        }

        return false;
    }

    // Builds a temporary call context bound to the external workbook and its path, so the date
    // picker manager reads that workbook and not the active one; the token source is disposed when
    // the method ends.
    private bool GetDatePickerFromExternalFile(string externalWbFilePath, Workbook workbook, 
        out DateTime externalDatePicker, out DatePickerSettings externalDatePickerFormat)
    {
        using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        CallContext callContext = new AddinInterfaces.Models.CallContext(Ctrl.WP.GetOrCreateServerData(externalWbFilePath), Ctrl.UI);
        callContext.Cts = cancellationTokenSource;
        callContext.RunningApp = AddinManager.CurrentContext(workbook, externalWbFilePath);

        CallContext context = callContext;
        
        externalDatePicker = Ctrl.DatePickerManager.GetDatePickerValue(context);
        externalDatePickerFormat = Ctrl.DataStorage.GetDatePickerSettings(workbook);
        // The out values are filled in either way; only the return value says whether a date was
        // actually set in the external file.
        return Ctrl.DatePickerManager.IsDatePickerValueExists(context);
    }

    // Adds or updates each configured widget in turn. The first failure shows an error and returns
    // null, dropping those gathered so far.
    private async Task<Widgets> GetWidgets(ICallContext context, WidgetConfigs configs)
    {
        Widgets functions = new Widgets();
        foreach (WidgetConfig widgetConfig in configs)
        {
            Widget widget = await Ctrl.FunctionsData.AddOrUpdate(context, widgetConfig.Id, false, true).ConfigureAwait(continueOnCapturedContext: false);
            await Ctrl.UI.SynchronizationContext;
            if (widget == null)
            {
                Ctrl.Alerts.ErrorMessage($"Failed to add function {widgetConfig.Id}");
                return null;
            }

            functions.TryAdd(widget.KeyAndType, widget);
        }

        return functions;
    }
    
    // Selected cells are ignored; each call gets a new GUID id and the current Excel function
    // separator.
    protected override DataExplorerModel GetModel(ICallContext context, Range selectedCells)
    {
        return new DataExplorerModel(Guid.NewGuid().ToString(), true)
        {
            Separator = ExcelExtensions.ExcelExtensions.GetFunctionsSeparator()
        };
    }

    // Sends the ids of reports already in the workbook to the external window, then dispatches on
    // the command it returns. Unknown commands return true, a null reply returns false, and report
    // highlights are refreshed in every case.
    protected override async Task<bool> DoElectron(ICallContext context, DataExplorerModel model)
    {
        if(model == null)
        {
            return false;
        }
        try
        {
            SendTrackAnalytics(context, AnalyticsConstants.REPORT_BUILDER_OPEN);
            var wb = context.RunningApp.Document.AsWorkbook();
            var model1 = new ManageReportsModel(Guid.NewGuid().ToString())
            {
                UsedReports = Ctrl.ReportsManager.MetadataHandler.GetReportsMetadataFromStorage(wb).AllIds,
                EnabledExportButtons = true
            };
            var info = await Ctrl.ExternalAppAPI.GetElectronReportData(model1, context.Cts.Token);
            if (info == null)
            {
                return false;
            }
            if(info.Command == "exportReportBuilder")
            {
                SendTrackAnalytics(context, AnalyticsConstants.REPORT_BUILDER_ADD);
                // The window can send only ContextId, which then serves as the generated report id
                // to download.
                if (info.GeneratedReportId <= 0)
                {
                    info.GeneratedReportId = info.ContextId;
                }
                return await TryAddReport(context, info);
            }
            else if(info.Command == "removeReportBuilder")
            {
                Ctrl.API.SendTrackAnalytics(new AnalyticsDataExcel(AnalyticsConstants.REPORT_BUILDER_REMOVE, context), context.Cts.Token);
                // For removal, ContextId stands in for a missing ReportId, in the same way.
                if (info.ReportId <= 0)
                {
                    info.ReportId = info.ContextId;
                }

                return await TryRemoveReport(context, info);
            }
            return true;
        }
        catch(Exception ex)
        {
            ex.LogExceptionError(GetType().Name + "ReportBuilder");
        }
        finally
        {
            await Ctrl.HighlightObjectsManager.RefreshHighlights(context, typeof(HighlightReportObject));
        }
        return false;
    }
    
    // Runs synchronously and wraps its result in a completed task; a non-positive id or any
    // exception gives false.
    public virtual System.Threading.Tasks.Task<bool> TryRemoveReport(ICallContext context, ReportExternalInfo info)
    {
        try
        {
            if (info.ReportId <= 0)
            {
                return Task.FromResult(false);
            }
            var wb = context.RunningApp.Document.AsWorkbook();
            Ctrl.ReportsManager.RemoveReport(wb, info.ReportId);
        }
        catch(Exception ex)
        {
            ex.LogExceptionError(GetType().Name + nameof(TryRemoveReport));
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }
    
    public override Bitmap GetBitmap(ICallContext context)
    {
        return Resources.ReportBuilder_48x48;
    }
    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString("BuildReportButton");
    }
    public override bool IsEnabled(ICallContext context)
    {
        // Disabled for CSV files; otherwise the base class decides.
        if (ExcelUtils.IsCsvFile(context.FilePath))
        {
            return false;
        }

        return base.IsEnabled(context);
    }
}
