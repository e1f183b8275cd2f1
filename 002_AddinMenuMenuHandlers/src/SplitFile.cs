/*
 * Splits the open workbook into one saved copy per chosen filter value. Do saves the workbook,
 * backs it up, asks for the filter values and a target folder, and then calls SplitByFilterValues.
 * That method reopens the backup once per value, applies just that value, refreshes and saves a
 * copy into a temp folder. PostSplitOperations then reopens each copy to refresh it and, depending
 * on the chosen options, removes dynamic ranges or turns formulas into values. The backup is
 * copied back over the local file and relaunched through OpenerExe on both success and failure,
 * and the copies (or PDFs made from them) are moved from the temp folder into the user's folder.
 */
using AddinAPI;
using AddinAPI.RunningAppContexts;
using AddinMenu.MenuHandlers.Analysis;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using ExcelExtensions;
using System.Collections.Generic;
using System;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using AddinInterfaces.Models;
using System.IO;
using MessageBox = System.Windows.Forms.MessageBox;
using Talvezo.DotNet.Utils.IO;
using System.Security.Policy;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using Microsoft.Office.Interop.Excel;
using ProcessUtils = Talvezo.DotNet.WinUtils.ProcessUtils;
using Range = Microsoft.Office.Interop.Excel.Range;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Task = System.Threading.Tasks.Task;

namespace AddinMenu.MenuHandlers
{
    /// <summary>
    /// The same handler serves both ribbon entries listed in Names.
    /// </summary>
    [MenuHandler(Names = new string[] { "split_file_ribbon", "split_file_ribbon_connect" })]
    public class SplitFile : AnalysisBase
    {
        // Opening, refreshing, saving and closing of the per-value workbooks in
        // SplitByFilterValues all go through this settable session, so it can be replaced without
        // touching the split loop.
        public ISplitWorkbookSession Session { get; set; } = new ExcelSplitWorkbookSession();

        // Read only in PostSplitOperations, on a pool thread via Task.Run, and only when
        // values-only output was chosen.
        public Func<bool> IsValuesOnlyInertEnabled { get; set; } = () => ExcelExtensions.FeatureFlags.SplitFeatureFlags.IsValuesOnlyInertEnabled;

        // The order is load-bearing: the workbook is saved before the backup is taken, because the
        // backup is copied from the local file on disk and every split starts from that backup.
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("SplitFile -> Begin");
            // Nothing happens, not even the finally block below, when IsRunningOrLoading reports
            // true.
            if (IsRunningOrLoading(context))
                return;

            try
            {
                Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);
                await Ctrl.UI.BeginOperation().ConfigureAwait(false);
                // Each ConfigureAwait(false) is followed by awaiting the UI synchronization
                // context, so the Excel and UI calls that come next run back on the UI thread.
                await Ctrl.UI.SynchronizationContext;

                RibbonFilters filtersObject = context.File.GetRibbonNonListObjects();
                // With no ribbon filters there is nothing to split by; the early return still runs
                // EndOperation in the finally block.
                if (CollectionUtils.IsNullOrEmpty(filtersObject))
                {
                    Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("NoFiltersFoundRibbon"));
                    return;
                }

                // The operation is restarted with the call's cancellation source, and the split
                // loops check that same Cts between steps.
                await Ctrl.UI.BeginOperation(true, true, context.Cts).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                // A failed save stops everything, because an unsaved workbook would make the
                // backup stale.
                if (!context.RunningApp.Save())
                {
                    Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("SaveFailed"));
                    return;
                }
                LogHelper.Info("SplitFile->Local file " + context.File.LocalPath);
                LogHelper.Info("SplitFile->Remote file " + context.File.FilePath);

                // The backup name gets an _Orig_ suffix with the current Unix timestamp, and
                // NextAvailableFilename keeps it from colliding with an existing file.
                string origFileCopy = DirectoryUtils.NextAvailableFilename(context.File.LocalPath.AppendToFileName($"_Orig_{DateUtils.UnixTimestampLong(DateTime.UtcNow)}"));
                IUIContext ui = Ctrl.UI;

                ui.SetLabelText($"Backup original file....");
                // If the backup can't be made, the method returns before anything is closed or
                // changed.
                if (!FilesUtils.CopyFile(context.File.LocalPath, origFileCopy))
                {
                    Ctrl.Alerts.ErrorMessage($"Failed to copy {context.File.LocalPath} to {origFileCopy}");
                    return;
                }

                // get filter values
                bool saveAsValues = true;
                bool isTreeDialog = false;
                bool keepDynamicRanges = true;
                // The three flags start at their defaults and are passed by ref so the dialog can
                // overwrite them; a null result means no values were chosen and the run stops.
                var valuesForFilter = GetValuesForFilter(context, filtersObject, true, ref saveAsValues, ref isTreeDialog, ref keepDynamicRanges);

                if (valuesForFilter == null)
                {
                    LogHelper.Info("User clicked cancel or no response.");
                    return;
                }

                // get target directory
                var userTargetDir = GetDir(context);
                // An empty or whitespace folder ends the run without splitting.
                if (userTargetDir.IsNullOrWhiteSpace())
                    return;

                var tempDirectoryForSave = DirectoryUtils.GetAndCreateUniqueTempDir();
                LogHelper.Info("SplitFile -> temp directory is " + tempDirectoryForSave);
                // This second analytics event records the option pair chosen in the dialog.
                Ctrl.API.SendTrackAnalytics(SplitArgumentsAnalytics(context, saveAsValues, keepDynamicRanges), context.Cts.Token);

                List<string> savedFiles;
                try
                {
                    // SplitByFilterValues closes the active workbook, so from here on the user's
                    // file is not open, which is why it is restored from the backup and relaunched
                    // afterwards.
                    savedFiles = await SplitByFilterValues(context, valuesForFilter, origFileCopy, userTargetDir, tempDirectoryForSave);
                    await PostSplitOperations(context, savedFiles, saveAsValues, keepDynamicRanges).ConfigureAwait(false);
                    await context.UI.SynchronizationContext;
                }
                catch // Important to have the catch block in order to restore the original file
                {
                    // The restore runs before the temp folder is removed, and the rethrow lets the
                    // outer catch report the error.
                    TryRestoreOriginalFile(context, origFileCopy);
                    DirectoryUtils.DeleteDirectoryRecursive(tempDirectoryForSave);
                    throw;
                }

                LogHelper.Info($"Re-open the original file {context.FilePath}");
                // Restores the backup over the local file; if this copy fails, the method returns
                // before any output reaches the user's folder.
                if (!FilesUtils.CopyFile(origFileCopy, context.File.LocalPath))
                {
                    Ctrl.Alerts.ErrorMessage($"Failed to copy {origFileCopy} to {context.File.LocalPath} remote={context.FilePath}");
                    return;
                }

                // With the tree dialog, only the PDFs are copied to the user's folder; the Excel
                // copies are removed with the temp folder.
                if (!isTreeDialog)
                {
                    CopySavedFiles(savedFiles, userTargetDir, tempDirectoryForSave);
                }
                else
                {
                    List<string> savedFilePdf = SaveToPdf(context, savedFiles);
                    CopySavedFiles(savedFilePdf, userTargetDir, tempDirectoryForSave);
                }

                // The DrFunctions cached-values setting is set to true for the file before it is
                // relaunched through OpenerExe.
                Ctrl.CachedSettingsManager.SetIsUsingCachedValuesForDrFunctions(context.FilePath, true);
                ProcessUtils.ShellRun(OpenerExe, context.FilePath.AddQuotes());

                // open explorer
                if (!CollectionUtils.IsNullOrEmpty(savedFiles))
                {
                    LogHelper.Info($"Opening save directory {userTargetDir}");
                    ProcessUtils.OpenFileExplorer(userTargetDir);
                }
            }
            catch (Exception exc)
            {
                // Any exception ends here as a logged error message, and the finally block always
                // ends the UI operation, including after the early returns above.
                Ctrl.Alerts.ErrorMessage(ExceptionUtils.LogExceptionError(exc, "SplitFile"));
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
            LogHelper.Info("SplitFile -> End");
        }

        // Builds one file per value in the temp folder and returns their paths. Cancellation, a
        // failed document open or a failed save clears the list and stops, so the caller gets
        // either every file or none. For instance, with values East and West the label shows
        // "Processing 1 of 2" and then "Processing 2 of 2".
        protected async Task<List<string>> SplitByFilterValues(ICallContext context, FilterValues valuesForFilter, string origFileCopy, string userTargetDir, string tempDirectoryForSave)
        {
            List<string> savedFiles = new List<string>();

            Session.CloseActiveWorkbook(context);

            int i = 1;
            foreach (string filterValue in valuesForFilter.Values)
            {
                // The counter advances before the cancellation check, so the label moves on even
                // when the loop then stops.
                Ctrl.UI.SetLabelText($"Processing {i++} of {valuesForFilter.Values.Count}");
                if (context.Cts.IsCancellationRequested)
                {
                    savedFiles.Clear();
                    break;
                }
                // Each value starts from a fresh open of the backup, closed again in the finally
                // block below, so a filter set for one value never carries into the next.
                object app = Session.OpenWorkbook(origFileCopy);
                try
                {
                    // This context points at the backup path and its own running app, but shares
                    // the caller's Cts, UI and call parameters, so cancelling the run also reaches
                    // this step.
                    var contextForFilter = new CallContext(Ctrl.WP.GetOrCreateServerData(origFileCopy), context.UI)
                    {
                        Cts = context.Cts,
                        RunningApp = Ctrl.AddinManager.CurrentContext(app, origFileCopy),
                        AppEventSource = ApplicationEvents.Split,
                        CallParams = context.CallParams,
                    };

                    bool handled = await Ctrl.WP.HandleDocumentOpen(contextForFilter).ConfigureAwait(false);
                    await AddinManager.UiContext.SynchronizationContext;
                    if (context.Cts.IsCancellationRequested)
                    {
                        savedFiles.Clear();
                        break;
                    }
                    // An unhandled document open aborts the whole split rather than skipping this
                    // value.
                    if (!handled)
                    {
                        LogHelper.Error($"SplitFile - HandleDocumentOpen failed for filter {filterValue}; aborting split");
                        Ctrl.Alerts.ErrorMessage($"Failed to save file for filter {filterValue}");
                        savedFiles.Clear();
                        break;
                    }

                    // A filter holding only the current value, so the saved copy reflects just
                    // that value.
                    FilterValues updatedFilter = new FilterValues(null, valuesForFilter.Filter, new List<string>() { filterValue });
                    await Ctrl.Filters.UpdateValues_Async(contextForFilter, updatedFilter, true).ConfigureAwait(false);
                    await AddinManager.UiContext.SynchronizationContext;

                    LogHelper.Info("Try Excel Refresh all");
                    Session.TryRefreshAll(app);

                    // The name is the local file name with "_" and the cleaned value appended.
                    // Availability is checked first against the user's folder and then again
                    // inside the temp folder, so the temp copy already avoids names taken in the
                    // destination.
                    var targetFilePath = Path.Combine(userTargetDir, Path.GetFileName(context.File.LocalPath.AppendToFileName("_" + filterValue.CleanSingleFileName())));
                    targetFilePath = targetFilePath.NextAvailableFilename();
                    targetFilePath = Path.Combine(tempDirectoryForSave, Path.GetFileName(targetFilePath));
                    targetFilePath = targetFilePath.NextAvailableFilename();

                    LogHelper.Info("New file is " + targetFilePath);
                    try
                    {
                        Session.SaveCopyAs(app, targetFilePath);
                        // A missing or zero-length file counts as a failed save and goes to the
                        // catch below, which stops the split.
                        if (!File.Exists(targetFilePath) || new FileInfo(targetFilePath).Length == 0)
                            throw new IOException($"SaveCopyAs produced no or empty file at {targetFilePath}");
                        savedFiles.Add(targetFilePath);
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, $"SplitFile - SaveCopyAs failed for filter {filterValue}, target={targetFilePath}");
                        Ctrl.Alerts.ErrorMessage($"Failed to save file for filter {filterValue}");
                        savedFiles.Clear();
                        break;
                    }
                }
                finally
                {
                    // Runs on every path, including each break above, so no per-value workbook is
                    // left open.
                    Session.CloseAndClean(app);
                }
            }
            return savedFiles;
        }

        // Used only from the catch in Do. It logs and swallows its own errors, so the exception
        // that is rethrown there is still the split's original one.
        private void TryRestoreOriginalFile(ICallContext context, string origFileCopy)
        {
            try
            {
                LogHelper.Info("Restore original file after failed split " + context.FilePath);
                if (!FilesUtils.CopyFile(origFileCopy, context.File.LocalPath))
                {
                    LogHelper.Error($"Failed to restore {origFileCopy} to {context.File.LocalPath}");
                    return;
                }
                Ctrl.CachedSettingsManager.SetIsUsingCachedValuesForDrFunctions(context.FilePath, true);
                ProcessUtils.ShellRun(OpenerExe, context.FilePath.AddQuotes());
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"SplitFile - TryRestoreOriginalFile");
            }
        }

        // Opens each Excel copy in the running application, exports it next to itself with a .pdf
        // extension, and returns only the PDFs that succeeded. A failed export shows an alert and
        // skips that file. For example, temp\Report_East.xlsx becomes temp\Report_East.pdf, or a
        // free variant of that name.
        private List<string> SaveToPdf(ICallContext context, List<string> excelFiles)
        {
            List<string> outFiles = new List<string>();
            Microsoft.Office.Interop.Excel.Application app = context.RunningApp.App.AsExcelApp();
            foreach (string fex in excelFiles)
            {
                Workbook wbex = null;
                try
                {
                    wbex = app.Workbooks.Open(fex); //will be saved to pdf. All values mode makes this operation faster
                    ExcelAppContextArgs exportContext = new ExcelAppContextArgs(null)
                    {
                        Document = wbex
                    };
                    var fnamepdf = Path.ChangeExtension(fex, ".pdf").NextAvailableFilename();
                    LogHelper.Info($"New PDF file is {fnamepdf}");
                    if (!exportContext.SaveToPdf(fnamepdf))
                    {
                        Ctrl.Alerts.ErrorMessage($"Failed to save file for filter: {FilesUtils.GetFileNameWithoutExt(fex)}");
                        continue;
                    }
                    outFiles.Add(fnamepdf);
                }
                catch (Exception x)
                {
                    ExceptionUtils.LogExceptionError(x, "TrySaveValuesOnly");
                }
                finally
                {
                    LogHelper.Info("Moving the calculations to automatic.");
                    // Calculation is set back to automatic and the workbook is closed on every
                    // path, whether or not the export succeeded.
                    app.Calculation = XlCalculation.xlCalculationAutomatic;
                    wbex.CloseAndClean();
                    GCHelper.CleanUp();
                }
            }
            return outFiles;
        }

        // Called only after the original file has been restored, and for both Excel copies and
        // PDFs.
        private void CopySavedFiles(List<string> savedFiles, string userTargetDir, string tempDirectoryForSave)
        {
            foreach (var savedFile in savedFiles)
            {
                var targetFilePath = Path.Combine(userTargetDir, Path.GetFileName(savedFile)).NextAvailableFilename();
                LogHelper.Info("SplitFile -> Copy from " + savedFile + " to " + targetFilePath);
                // Each copy gets a name not yet used in the target folder; each temp copy is deleted
                // after it is copied, then the whole temp folder is removed.
                File.Copy(savedFile, targetFilePath, true);

                FilesUtils.SafeDeleteFile(savedFile);
            }

            // Delete temp dir
            DirectoryUtils.DeleteDirectoryRecursive(tempDirectoryForSave);
        }

        // Works on the temp copies in the caller's Excel application. Each file gets a fresh
        // context with its own CancellationTokenSource, disposed by the using block, then a
        // document open, a refresh of tables and functions, the optional dynamic-range removal and
        // values conversion, and a save. Cancellation is read from the caller's Cts. When it is
        // set, the shared list is cleared, so Do copies nothing and opens no folder.
        private async Task PostSplitOperations(ICallContext context, List<string> files, bool saveAsValues, bool keepDynamicRanges)
        {
            int i = 1;
            LogHelper.Info($"TrySaveValuesOnly - count={files.Count}");
            Microsoft.Office.Interop.Excel.Application app = context.RunningApp.App.AsExcelApp();

            // Refresh-on-open is cleared later only when values-only output was chosen and the
            // flag delegate returns true; the flag is read on a pool thread before returning to
            // the UI context.
            bool keepRefreshOnOpen = saveAsValues && await Task.Run(IsValuesOnlyInertEnabled).ConfigureAwait(false);

            await context.UI.SynchronizationContext;
            foreach (var file in files)
            {
                Workbook w = null;
                try
                {
                    Ctrl.UI.SetLabelText($"Change values {i} of {files.Count}");
                    LogHelper.Info("Opening workbook to replace values - " + file);
                    w = app.Workbooks.Open(file);

                    var newContext = new CallContext(Ctrl.WP.GetOrCreateServerData(file), context.UI)
                    {
                        Cts = new System.Threading.CancellationTokenSource(),
                        RunningApp = Ctrl.AddinManager.CurrentContext(w, file),
                        AppEventSource = ApplicationEvents.Split,
                        CallParams = context.CallParams,
                    };

                    await Ctrl.WP.HandleDocumentOpen(newContext).ConfigureAwait(false);
                    await Ctrl.UI.SynchronizationContext;

                    using (newContext.Cts)
                    {
                        context.UI.SetLabelText($"Refresh file {i} of {files.Count}");
                        await Ctrl.WP.RefreshTablesAndFunctions(newContext).ConfigureAwait(false);
                        await context.UI.SynchronizationContext;

                        // The counter advances only after the refresh, so the labels for the next
                        // file read "i of count".
                        i++;

                        if (!keepDynamicRanges)
                        {
                            await RemoveDynamicRanges(w, file).ConfigureAwait(false);
                            await context.UI.SynchronizationContext;
                        }

                        // Cancellation is checked after the refresh and range removal but before
                        // the values conversion, and the open workbook is closed unsaved in the
                        // finally block.
                        if (context.Cts.IsCancellationRequested)
                        {
                            files.Clear();
                            break;
                        }

                        if (saveAsValues)
                        {
                            try
                            {
                                // Errors in the conversion are only logged, so clearing
                                // refresh-on-open and saving still happen for this file.
                                await DoSaveAsValues(context, w).ConfigureAwait(false);
                                await context.UI.SynchronizationContext;
                            }
                            catch (Exception x)
                            {
                                ExceptionUtils.LogExceptionError(x, $"DoSaveValues");
                            }

                            DisableRefreshOnOpenForValuesOnlyOutput(w, keepRefreshOnOpen);
                        }

                        // Save
                        if (!new ExcelAppContextArgs(null) { Document = w }.Save())
                            LogHelper.Error("Error saving file " + file);
                    }
                }
                catch (Exception x)
                {
                    ExceptionUtils.LogExceptionError(x, "TrySaveValuesOnly");
                }
                finally
                {
                    LogHelper.Info("Moving the calculations to automatic.");
                    // Calculation is set back to automatic and the workbook is closed for every
                    // file, even when it failed partway.
                    app.Calculation = XlCalculation.xlCalculationAutomatic;
                    w.CloseAndClean();
                    GCHelper.CleanUp();
                }
            }
        }

        // Does nothing unless valuesOnlyInert is true; otherwise it turns off refresh-on-open for
        // the workbook through data storage and logs rather than throws on errors.
        protected void DisableRefreshOnOpenForValuesOnlyOutput(object wb, bool valuesOnlyInert)
        {
            if (!valuesOnlyInert)
                return;
            try
            {
                Ctrl.DataStorage.SetRefreshDataOnOpen(wb, false);
                LogHelper.Info("SplitFile -> refresh-on-open cleared on values-only output");
            }
            catch (Exception x)
            {
                ExceptionUtils.LogExceptionError(x, nameof(DisableRefreshOnOpenForValuesOnlyOutput));
            }
        }

        // Replaces each sheet's contents with values via ReplaceAsValues and sums the per-sheet
        // counts. For example, sheets reporting 10, 0 and 5 give a total of 15. The storage
        // container sheet is skipped by name, and cancellation stops at the next sheet.
        private async Task DoSaveAsValues(ICallContext context, Workbook wb)
        {
            int replaceCount = 0;
            foreach (_Worksheet spreadsheet in wb.Worksheets)
            {
                try
                {
                    string sheetName = spreadsheet.Name;
                    if (sheetName == Ctrl.DataStorage.StorageContainerName)
                        continue;

                    if (context.Cts.IsCancellationRequested)
                        break;

                    // Calculation is set to manual on the application that opened wb while a sheet
                    // is converted, and the finally block restores automatic even when the sheet
                    // fails or the loop breaks.
                    context.RunningApp.App.AsExcelApp().Calculation = XlCalculation.xlCalculationManual;

                    LogHelper.Info("Start sheet " + sheetName);
                    int repCount = ReplaceAsValues(context.Cts.Token, spreadsheet);
                    LogHelper.Info($"End sheet {sheetName} - replaced {repCount}");
                    replaceCount += repCount;
                }
                catch (Exception x)
                {
                    // An error on one sheet is logged and the loop carries on with the next sheet.
                    ExceptionUtils.LogExceptionError(x, "SplitFile");
                }
                finally
                {
                    context.RunningApp.App.AsExcelApp().Calculation = XlCalculation.xlCalculationAutomatic;
                }
            }

            LogHelper.Info($"Total replaced values {replaceCount}");
        }

        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("SplitFileButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            // The button is enabled only for a file that is valid and versioned.
            return IsCurrentFileValidAndVersioned(context);
        }

        public override bool IsVisible(ICallContext context)
        {
            return IsVisibleByRole();
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.SPLIT_FILE, context);
        }

        // Maps the two dialog options onto four analytics actions. For example, saveAsValues true
        // with keepDynamicRanges false gives SPLIT_FILE_VALUES_ONLY_REMOVE_DYNAMIC_RANGE.
        protected AnalyticsData SplitArgumentsAnalytics(ICallContext context, bool saveAsValues, bool keepDynamicRanges)
        {
            string action;
            if (keepDynamicRanges)
            {
                action = saveAsValues
                    ? AnalyticsConstants.SPLIT_FILE_VALUES_ONLY_KEEP_DYNAMIC_RANGE
                    : AnalyticsConstants.SPLIT_FILE_KEEP_FORMULAS_KEEP_DYNAMIC_RANGE;
            }
            else
            {
                action = saveAsValues
                    ? AnalyticsConstants.SPLIT_FILE_VALUES_ONLY_REMOVE_DYNAMIC_RANGE
                    : AnalyticsConstants.SPLIT_FILE_KEEP_FORMULAS_REMOVE_DYNAMIC_RANGE;
            }
            return new AnalyticsDataExcel(action, context);
        }
    }
}
