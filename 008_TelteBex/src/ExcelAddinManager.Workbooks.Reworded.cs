/*
 * Handles workbook work for the Excel add-in manager. It runs a name-range cleanup under a
 * cancellable progress dialog and saves the result with Excel events turned off. On document open
 * it loads widget configs from the file and schemas from the server, then binds them to ribbon
 * filters. It logs diagnostics about installed add-ins, running Excel processes and the Office JS
 * custom-functions cache, and can delete or rename cache folders. It builds ExcelAppContextArgs
 * from the active or a given workbook, and runs a timer-driven poll that merges server status into
 * managed files, release info and scan status, invalidating the ribbon once per tick when anything
 * changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AddinInterfaces.Models;
using Talvezo.DotNet.Utils.Logging;
using AddinInterfaces.Interfaces;
using System.Threading.Tasks;
using AddinExcelMenu;
using System.Diagnostics;
using System.ComponentModel;
using System.Timers;
using Microsoft.CSharp.RuntimeBinder;
using ExcelAddinConst = AddinAPI.Consts.ExcelConst;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Interface;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.IoC;
using Talvezo.DotNet.WinUtils;
using AddinErrorsManager;
using AddinInterfaces.Consts;
using AddinInterfaces.Models.Refresh;
using AddinManagers;
using AddinManagers.OfficeJs;
using AddinMenu;
using AddinAPI;
using System.Windows;
using ExcelExtensions;
using ExcelDna.Integration;
using Newtonsoft.Json;
using AddinAPI.CustomRibbons;
using Talvezo.DotNet.Utils.Exceptions;
using Microsoft.Extensions.Logging;
using AddinErrorsManager.Constants;
using AddinInterfaces.Models.Configs;
using AddinAPI.Controls.DRIndicatorsView;
using AddinAPI.RunningAppContexts;
using AddinAPI.BackStageSheet;
using AddinAPI.Events.EventArguments;
using AddinAPI.Utils;
using System.Runtime.InteropServices;
using AddinAPI.ErrorDialog;
using AddinAPI.Panes;
using AddinAPI.PrintSheet.Report;
using ExcelExtensions.Consts;
using AddinAPI.Utils.Extensions;
using ExcelExtensions.Controls;
using ExcelExtensions.FeatureFlags;
using AddinAPI.RecentFiles;
using AddinAPI.Controls;
using AddinAPI.RangeViewer;
using WindowWrapper = Talvezo.DotNet.WinUtils.WinForms.WindowWrapper;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {

        /// <summary>
        /// Runs the name-range cleanup under a modal cancellable dialog, then saves
        /// the workbook directly via wb.Save() (no prompt) if any names were removed.
        /// Does NOT reopen, archive, or close the user's file.
        /// </summary>
        private void RunNameCleanup(ICallContext context, Microsoft.Office.Interop.Excel.Workbook wb, int nameCount)
        {
            // Any failure here, including a resource lookup or the dialog itself, is logged and
            // swallowed, so the caller carries on as if no cleanup had run.
            try
            {
                var resourceManager = ControlObjects.UI.ResourceManager;
                // The dialog is shown with the active Excel window as its owner, so it stays modal
                // over that window.
                var appParentWindow = context.RunningApp.ActiveWin32Window();

                // One source serves both the dialog's Cancel button and the cleanup token, so
                // pressing Cancel reaches the cleanup directly; `using` disposes it only when the
                // method exits, after the dialog is gone.
                using var cleanupCancellation = new System.Threading.CancellationTokenSource();
                // Format strings with {0}=processed, {1}=total — UpdateProgress fills them as cleanup runs.
                string scanningFmt = resourceManager.GetString("NameRangeCleanup_Scanning");
                // Both formats are read once up front, so the progress callbacks only format
                // strings and never touch the resource manager from their thread.
                string deletingFmt = resourceManager.GetString("NameRangeCleanup_Deleting");
                // Initial caption uses the scanning format with 0 processed so the dialog has
                // a real resource value showing even before the first progress callback fires.
                var progressDialog = new GenericDialog
                {
                    DialogCaption = resourceManager.GetString("AppTitle"),
                    DialogText = string.Format(scanningFmt, 0, nameCount),
                    ShowCancelButton = true,
                    CancellationSource = cleanupCancellation,
                    AppParentWindow = appParentWindow,
                };

                // Both values are reassigned in the try below; if anything there throws, control
                // goes to the outer catch and neither default is ever read.
                bool cleanupReExported = false;
                int nameCountAfter = nameCount;
                try
                {
                    // The dialog is shown and DoEvents is pumped before the blocking cleanup call,
                    // so it paints with its initial caption instead of appearing blank.
                    progressDialog.Show(appParentWindow);
                    ControlObjects.UI.DoEvents();
                    // The call returns only after the scan and delete phases finish or are
                    // cancelled; its boolean result is kept and later passed to
                    // ShouldSuppressAfterCleanup.
                    cleanupReExported = ControlObjects.NameRangesManager.CleanRefNamesAndPrimeCache(
                        wb,
                        cleanupCancellation.Token,
                        onScanning: (processed, total) =>
                        {
                            // Background thread — write to WaitMessage directly. Do NOT call
                            // ControlObjects.UI.* from here: it touches the modal overlay's UI
                            // thread from a thread that doesn't own it.
                            try { progressDialog.WaitMessage = string.Format(scanningFmt, processed, total); }
                            catch { /* cancelled / disposed */ }
                        },
                        onDeleting: (processed, total) =>
                        {
                            // Background thread — write to WaitMessage directly. A failed
                            // progress label is harmless; a crash isn't.
                            try { progressDialog.WaitMessage = string.Format(deletingFmt, processed, total); }
                            catch { /* cancelled / disposed */ }
                        });

                    // Cancellation is only logged here; the re-count below still runs, so the
                    // later checks see the names left after a partial cleanup.
                    if (cleanupCancellation.Token.IsCancellationRequested)
                    {
                        LogHelper.Info($"RunNameCleanup: cleanup cancelled by user");
                    }

                    // Re-count after cleanup so the bloat-suppression and save gates below use
                    // POST-cleanup workbook-scoped names. Without this they'd evaluate against
                    // the initial count and a successful removal of >threshold names would
                    // still leave the user in the dialog state.
                    nameCountAfter = ControlObjects.NameRangesManager.GetWorkbookNamesCount(wb);
                }
                finally
                {
                    // Close + dispose the dialog BEFORE wb.Save() — the modal
                    // dialog's owner is the Excel main HWND, and a modal owner can't be
                    // disabled/hidden while a different modal form has it open.
                    try { progressDialog.CloseWithoutCancel(); } catch { }
                    // Dispose runs even when CloseWithoutCancel throws, because that call's
                    // exception is swallowed on its own line.
                    progressDialog.Dispose();
                }

                // Worked example: 5000 names before and 1200 after gives removed = 3800; a cleanup
                // that removed nothing gives 0.
                int removed = nameCount - nameCountAfter;

                // Save so the cleanup persists. wb.Save() keeps the in-scope workbook open
                // and also skips for read-only users (silent failure otherwise).
                bool cleanupSaved = false;
                // A cancelled run is never saved, even if some names were already deleted;
                // otherwise ShouldSaveAfterCleanup decides from the removed count, the remaining
                // count and the read-only flag.
                if (!cleanupCancellation.Token.IsCancellationRequested && ShouldSaveAfterCleanup(removed, nameCountAfter, wb.ReadOnly))
                {
                    LogHelper.Info($"RunNameCleanup: removed {removed} names ({nameCountAfter} remaining), saving workbook to persist cleanup");
                    // cleanupSaved stays false when the save is skipped or throws, and that blocks
                    // suppression below whenever names were removed.
                    cleanupSaved = SaveWorkbookWithEventsSuppressed(wb);
                }

                // Suppression needs the helper's verdict on the remaining count, plus either no
                // removals or a successful save; removals that were never persisted keep the
                // prompt active.
                if (ShouldSuppressAfterCleanup(nameCountAfter, cleanupReExported, NameCleanupThreshold)
                    && (removed == 0 || cleanupSaved))
                {
                    // The user name is read only for the log line below.
                    var user = ControlObjects.AppContext.ConfigSettings.UserName;
                    LogHelper.Info($"RunNameCleanup: {nameCountAfter} names still >= {NameCleanupThreshold} after cleanup — auto-suppressing prompt for user={user}");
                    // Suppression is recorded against this workbook, not globally.
                    SetNameCleanupSuppressed(wb);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(RunNameCleanup));
            }
        }

        /// <summary>
        /// Wraps <see cref="Microsoft.Office.Interop.Excel.Workbook.Save"/> with
        /// <c>Application.EnableEvents = false</c> so nothing the save triggers can send a
        /// WorkbookBeforeSave notification back into the add-in. The events are restored
        /// in the finally regardless of outcome.
        /// </summary>
        private static bool SaveWorkbookWithEventsSuppressed(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // eventsWereEnabled starts true and app starts null, so if reading wb.Application
            // throws, the finally does nothing and no setting is changed.
            Microsoft.Office.Interop.Excel.Application app = null;
            bool eventsWereEnabled = true;
            try
            {
                app = wb.Application;
                if (app != null)
                {
                    // The prior value is captured before switching events off, so the finally
                    // restores exactly that value; events that were already off stay off.
                    eventsWereEnabled = app.EnableEvents;
                    app.EnableEvents = false;
                }
                wb.Save();
                // true means only that Save did not throw.
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(SaveWorkbookWithEventsSuppressed));
                return false;
            }
            finally
            {
                if (app != null)
                {
                    // A failed restore is logged as a warning and does not change the value
                    // already returned.
                    try { app.EnableEvents = eventsWereEnabled; }
                    catch (Exception ex) { ExceptionUtils.LogExceptionWarn(ex, nameof(SaveWorkbookWithEventsSuppressed) + ": failed to restore Application.EnableEvents"); }
                }
            }
        }

        /// <summary>
        /// Order matters: register the token source, log the request, build the converter, load
        /// configs from the file, fetch schemas from the server, then store schemas, process
        /// widgets, match configs and bind ribbon filters. It returns true only when every step
        /// completes; exceptions are logged and yield false.
        /// </summary>
        public override async Task<bool> HandleDocumentOpen(ICallContext context, AnalyticsData analytics)
        {
            CancellationTokenSource cts = null;
            try
            {
                cts = new CancellationTokenSource();
                // Queuing the source in UniqueTokenSource makes it reachable from elsewhere, so
                // the awaited server request below can be cancelled while it is running.
                UniqueTokenSource.Enqueue(cts);
                // The active workbook's FullName is read here, so this needs an open active
                // workbook.
                ControlObjects.TimeTrackerUtils.LogRequest(ControlObjects.AppContext.ConfigSettings.RequestsDetails, _app.ActiveWorkbook.FullName, analytics, ControlObjects.AppContext);

                XmlBiffConvertor.CreateFromWorkbook(_app.ActiveWorkbook);

                WidgetConfig dConfig = null;
                // Configs come from the workbook file; dConfig is passed by ref and is not read
                // afterwards in this method.
                var configs = ControlObjects.WidgetConfigsUtils.LoadFromFile(context, ref dConfig, analytics);
                // ShouldEnd is checked after each slow step, so a logout or a cancelled call stops
                // before the next step starts.
                if (ShouldEnd(context))
                {
                    return false;
                }

                // The server request uses the queued source's token, not context.Cts, while
                // ShouldEnd checks context.Cts.
                var schemas = await ControlObjects.WidgetSchemasUtils.LoadFromServer(context, cts.Token, analytics);
                if (ShouldEnd(context))
                {
                    return false;
                }
                // The source is dequeued as soon as the await returns, before the in-memory
                // updates that follow.
                UniqueTokenSource.Dequeue(cts);
                // Schemas are stored first, so the widget processing and LoadSchemas below work
                // against this file's schema set.
                ControlObjects.SchemasData.AddOrUpdate(context, context.File, schemas);
                ControlObjects.Widgets.ProcessRawWidgetsSchema(context, context.File, ControlObjects.AppContext.ConfigSettings.RibbonSchemaPreference);
                LoadSchemas(context, configs, schemas);
                BindRibbonFilters(ControlObjects.Widgets, context.LogicalRibbonFilters);
                // If the id does not resolve to a RibbonFilter, `as` yields null and no filter is
                // selected.
                var ribbonBtn = context.LogicalRibbonFilters.GetById(context.WidgetConfig.ButtonId);
                context.LogicalRibbonFilters.SelectedFilter = ribbonBtn as RibbonFilter;
                return true;
            }
            catch (Exception exception)
            {
                ExceptionUtils.LogExceptionError(exception, null, this);
            }
            // Reached only after a caught exception, since each other path has already returned.
            if (cts != null)
            {
                UniqueTokenSource.Dequeue(cts);
            }
            return false;
        }

        /// <summary>
        /// True when the call was cancelled or the user is no longer logged in.
        /// </summary>
        private bool ShouldEnd(ICallContext context)
        {
            return context.Cts.IsCancellationRequested || !IsLoggedIn();
        }

        /// <summary>
        /// Links each ribbon filter with the widget filter of the same Id in both directions: the
        /// ribbon filter wraps the widget filter, and the widget filter resolves its display name
        /// through the ribbon filter. Ribbon filters with no matching widget filter stay unbound;
        /// null or empty input does nothing.
        /// </summary>
        private void BindRibbonFilters(AddinInterfaces.Models.Widgets.Widgets widgets, RibbonFilters ribbonFilters)
        {
            if (ribbonFilters.IsNullOrEmpty())
            {
                return;
            }

            foreach (var ribbonFilter in ribbonFilters)
            {
                var filter = widgets.GetFilterById(ribbonFilter.Id);
                if (filter != null)
                {
                    ribbonFilter.SetUnderlyingObject(filter);
                    filter.SetDisplayNameResolver(ribbonFilter);
                }
            }
        }

        /// <summary>
        /// Each config is routed by kind to the function or table store together with the schema of
        /// the same Id; configs of neither kind are skipped. With no matching schema, null is
        /// passed, and with duplicate Ids the first schema wins.
        /// </summary>
        private void LoadSchemas(ICallContext context, WidgetConfigs configs, WidgetSchemas schemas)
        {
            foreach (var config in configs)
            {
                if (config.IsNewFormula())
                {
                    ControlObjects.FunctionsData.AddOrUpdate(context, config, schemas.FirstOrDefault(l => l.Id == config.Id));
                }
                else if (config.IsNewTable())
                {
                    ControlObjects.TablesData.AddOrUpdate(context, config, schemas.FirstOrDefault(l => l.Id == config.Id));
                }
            }
        }

        /// <summary>
        /// Log lines bracket the event so a hang inside a handler shows up as a start with no
        /// finish; handler exceptions are logged, not rethrown.
        /// </summary>
        private void RaiseAfterLoad(ICallContext context)
        {
            try
            {
                LogHelper.Info("HandleWorkbookOpen -> RaiseFileAfterLoad");
                GlobalEventsPublisher.RaiseFileAfterLoad(context);
                LogHelper.Info("HandleWorkbookOpen -> Done RaiseFileAfterLoad");
            }
            catch (Exception exception)
            {
                ExceptionUtils.LogExceptionError(exception, nameof(RaiseAfterLoad));
            }
        }

        /// <summary>
        /// Sets the detection flag in three ways: true when the scan throws (assumed installed),
        /// false when no entries are found, and otherwise whatever HasActiveInstall reports. Each
        /// entry's properties.json is logged, and with corruptDirs every entry folder is deleted or
        /// renamed, whether or not it counts as active.
        /// </summary>
        private void TryDetectAndCorruptTalvezoOfficeJs(bool corruptDirs)
        {
            try
            {
                // The scan root is the Office 16.0 Wef CustomFunctions folder under the current
                // user's local application data.
                var jsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Office\16.0\Wef\CustomFunctions");
                LogHelper.Info($"Looking at {jsDir}");

                IReadOnlyList<OfficeJsCacheEntry> entries;
                try
                {
                    // Scan only this addin's CustomFunctions base.
                    entries = OfficeJsCacheScanner.Scan(jsDir);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionWarn(ex, $"{nameof(TryDetectAndCorruptTalvezoOfficeJs)} - scan incomplete, assuming installed");
                    _hasTalvezoOfficeJs = true;
                    return;
                }

                if (entries.Count == 0)
                {
                    LogHelper.Info("No JS addin present.");
                    _hasTalvezoOfficeJs = false;
                    return;
                }

                // A folder's existence on disk is not proof the add-in is installed.
                _hasTalvezoOfficeJs = OfficeJsCacheScanner.HasActiveInstall(entries);

                foreach (var entry in entries)
                {
                    LogHelper.Info($"File present at {entry.Path}, looking for properties.json");
                    var propertiesFile = Path.Combine(entry.Path, @"properties.json");
                    // A missing properties.json logs placeholder text instead of throwing.
                    string txt = File.Exists(propertiesFile) ? File.ReadAllText(propertiesFile) : "No properties present.";
                    LogHelper.Info(txt);

                    if (corruptDirs)
                    {
                        // The result is not checked; a failed delete or rename only leaves debug
                        // log lines.
                        TryCorruptingOfficeJsDirectory(entry.Path);
                    }
                }

                if (!_hasTalvezoOfficeJs)
                {
                    LogHelper.Info($"JS addin cache present but proven stale ({entries.Count} entries) - no conflict.");
                }
            }
            catch (Exception exception)
            {
                ExceptionUtils.LogExceptionError(exception, nameof(TryDetectAndCorruptTalvezoOfficeJs));
            }
        }

        /// <summary>
        /// Tries a recursive delete first and falls back to renaming the folder to the next free
        /// name; it returns true if either works. A blank or missing path logs an error and returns
        /// false. Log messages carry the caller's method name, not this one's.
        /// </summary>
        private bool TryCorruptingOfficeJsDirectory(string jsDir)
        {
            if (string.IsNullOrWhiteSpace(jsDir) || !Directory.Exists(jsDir))
            {
                LogHelper.Error($"{nameof(TryCorruptingOfficeJsDirectory)} - directory = {jsDir} does not exist");
                return false;
            }

            var success = false;
            //try to delete
            try
            {
                LogHelper.Info($"{nameof(TryDetectAndCorruptTalvezoOfficeJs)} - trying to delete office js folder with path = {jsDir}");
                Directory.Delete(jsDir, true);
                success = true;
                LogHelper.Info($"{nameof(TryDetectAndCorruptTalvezoOfficeJs)} - office js folder with path = {jsDir} deleted");
            }
            catch (Exception exception)
            {
                ExceptionUtils.LogExceptionDebug(exception, $"{nameof(TryDetectAndCorruptTalvezoOfficeJs)} - Could not delete office js folder with path = {jsDir}");
                success = false;
            }

            if (success)
            {
                return true;
            }

            //Try to rename folder
            var renameDir = DirectoryUtils.NextAvailableDirectoryName(jsDir);
            try
            {
                LogHelper.Info($"{nameof(TryDetectAndCorruptTalvezoOfficeJs)} - trying to rename office js folder with path = {jsDir} to {renameDir}");
                Directory.Move(jsDir, renameDir);
                LogHelper.Info($"{nameof(TryDetectAndCorruptTalvezoOfficeJs)} - office js folder with path = {jsDir} renamed to {renameDir}");
                success = true;
            }
            catch (Exception exception)
            {
                ExceptionUtils.LogExceptionDebug(exception, $"{nameof(TryDetectAndCorruptTalvezoOfficeJs)} - Could not rename office js folder with path = {jsDir} to {renameDir}");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Runs at most once per instance: the flag is set in the finally, so a failed attempt also
        /// counts as done. A failure while listing regular add-ins does not stop the COM add-in
        /// listing.
        /// </summary>
        private void PrintAllAddins()
        {
            if (_dumpedOtherAddins)
            {
                return;
            }

            try
            {
                try
                {
                    foreach (var addinO in _app.AddIns)
                    {
                        if (addinO is Microsoft.Office.Interop.Excel.AddIn addIn)
                        {
                            LogHelper.Info($"Addin: {addIn.Name} {addIn.Title} {addIn.FullName}");
                        }
                        // Every enumerated item is released, including items that did not cast to
                        // AddIn.
                        MarshalHelpers.ReleaseComObject(addinO);
                    }
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, $"{nameof(PrintAllAddins)}->Print _app.Addins");
                }

                try
                {
                    foreach (var addinO in _app.COMAddIns)
                    {
                        if (addinO is Microsoft.Office.Core.COMAddIn comAdIn)
                        {
                            LogHelper.Info($"COMAddin: {comAdIn.ProgId} {comAdIn.Description}");
                        }
                        // As above, each COM add-in item is released after logging, whether or not
                        // the cast succeeded.
                        MarshalHelpers.ReleaseComObject(addinO);
                    }
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, $"{nameof(PrintAllAddins)}->Print _app.COMAddIns");
                }
            }
            finally
            {
                _dumpedOtherAddins = true;
            }
        }

        private void PrintRunningExcels()
        {
            try
            {
                LogHelper.Info($"{nameof(PrintRunningExcels)}");
                // GetProcessesByName matches the process name without its extension, so "excel"
                // finds EXCEL.EXE instances.
                var excelProcesses = Process.GetProcessesByName("excel");
                if (!CollectionUtils.IsNullOrEmpty(excelProcesses))
                {
                    foreach (var ep in excelProcesses)
                    {
                        LogHelper.Info($"Found running Excel - process [{ep.Id} {ep.MainModule?.FileName}]");
                        // Each Process object is disposed right after logging, since only its id
                        // and path are needed.
                        ep.Dispose();
                    }
                }
                LogHelper.Info($"Done {nameof(PrintRunningExcels)}");
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, nameof(PrintRunningExcels));
            }
        }

        /// <summary>
        /// The sheet is taken as range.Parent and the workbook as that sheet's Parent; filePath is
        /// stored as given.
        /// </summary>
        public override IRunningAppContextArgs CurrentContextFromRange(object obj, string filePath)
        {
            var range = obj.AsRange();
            return new ExcelAppContextArgs(_app)
            {
                Document = range.Parent.Parent,
                File = filePath,
                Sh = range.Parent,
                Cell = range
            };
        }

        public override IRunningAppContextArgs CurrentContext()
        {
            // With no workbook open, wb is null and File becomes null, while the sheet and cell
            // still come from _app.
            var wb = _app.ActiveWorkbook;

            return new ExcelAppContextArgs(_app)
            {
                Document = wb,
                File = wb?.FullName,
                Sh = _app.ActiveSheet,
                Cell = _app.ActiveCell
            };
        }

        public override IRunningAppContextArgs CurrentContext(object wb, object sh, object cell, string filePath)
        {
            // Each object goes through its As* conversion; File comes from the converted
            // workbook's FullName, or null when the conversion yields null.
            var wbObj = wb.AsWorkbook();
            return new ExcelAppContextArgs(_app)
            {
                Document = wbObj,
                File = wbObj?.FullName,
                Sh = sh.AsWorksheet(),
                Cell = cell.AsRange()
            };
        }

        /// <summary>
        /// Document is stored exactly as passed in both branches; the sheet and cell come from the
        /// workbook's own Application when the conversion works, otherwise from _app with a
        /// warning.
        /// </summary>
        public override IRunningAppContextArgs CurrentContext(object document, string filePath)
        {
            var wb = document.AsWorkbook();
            if (wb == null)
            {
                LogHelper.Warn($"CurrentContext(document, filePath): AsWorkbook() returned null for {filePath}; using _app fallback for sheet/cell");
                return new ExcelAppContextArgs(_app)
                {
                    Document = document,
                    File = filePath,
                    Sh = _app.ActiveSheet,
                    Cell = _app.ActiveCell
                };
            }
            var app = wb.Application;
            return new ExcelAppContextArgs(_app)
            {
                Document = document,
                File = filePath,
                Sh = app.ActiveSheet,
                Cell = app.ActiveCell
            };
        }

        /// <summary>
        /// Matches by exact string equality on FullName and returns null when no open workbook
        /// matches; the sheet and cell are the application's active ones, not necessarily those of
        /// the matched workbook.
        /// </summary>
        public override IRunningAppContextArgs CurrentContextFromFile(string filePath)
        {
            foreach (Microsoft.Office.Interop.Excel.Workbook wb in _app.Workbooks)
            {
                if (wb.FullName == filePath)
                {
                    return new ExcelAppContextArgs(_app)
                    {
                        Document = wb,
                        File = filePath,
                        Sh = _app.ActiveSheet,
                        Cell = _app.ActiveCell
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// The properties are set before Init, which wires up the application event handlers.
        /// </summary>
        private void InitExcelEvents()
        {
            _events = new ExcelEvents()
            {
                Application = _app,
                ControlObjects = ControlObjects,
                AddinManager = this,
            };

            _events.Init();
        }

        public override async Task<LoadFileResult> LoadFileDataFromServer(ICallContext context, AnalyticsData analytics)
        {
            // Delegates using the call's stored version id and its cancellation token.
            return await SyncFileFromServerMetaDataImp(context, context.Data.VersionId.Value, context.Cts.Token, analytics);
        }

        /// <summary>
        /// Timer handler: it disables the timer, skips the tick when the user is logged out or a
        /// file is loading, polls the server, updates managed files, release info and scan status,
        /// and invalidates the ribbon once if anything changed. Once past the null check, the outer
        /// finally always restarts the timer.
        /// </summary>
        private async void OnTimedEventPolling(Object source, ElapsedEventArgs args)
        {
            try
            {
                // A null timer means polling has stopped; returning here also skips the restart in
                // the finally.
                if (_pollingTimer == null)
                {
                    return;
                }
                // Disabling the timer for the whole tick keeps a slow request from having more
                // ticks pile up behind it.
                _pollingTimer.Enabled = false;
            }
            catch (Exception exception)
            {
                ExceptionUtils.LogExceptionWarn(exception, $"{nameof(OnTimedEventPolling)}->enable false");
            }

            try
            {
                // Any source left from an earlier tick is cancelled and disposed before a new one
                // is created.
                CtsHelpers.SafeCancelAndDispose(_pollingCts);
                // Early return still reaches the finally, so the timer restarts and the next tick
                // tries again.
                if (!IsLoggedIn() || IsAnyFileLoading())
                {
                    return;
                }
                using (_pollingCts = new CancellationTokenSource())
                {
                    try
                    {
                        // The open files' version ids go with the request, so the server can
                        // report tracked versions for them.
                        var openVersion = _managedFiles.GetAllOpenedFilesVersionIds();
                        bool updateRibbon = false;
                        // The identity this request runs under. A scan-status answer that
                        // lands after the identity changes belongs to the previous identity,
                        // so every step below is guarded by this.
                        string identityAtRequest = CurrentIdentityToken();
                        var (response, mpResult) = await API.AddinPolling(Widgets.AllNonFunctionWidgetIds, Widgets.AllFunctionWidgetIds, openVersion, _pollingCts.Token);

                        // LoadFromOpenFilesReports returns true when the stored data changed,
                        // which is what triggers a ribbon refresh.
                        if (response?.TrackedVersions != null && _managedFiles.LoadFromOpenFilesReports(response.TrackedVersions))
                        {
                            updateRibbon = true;
                        }

                        if (response != null && !response.AllReportsAndFunctions.IsNullOrEmpty())
                        {
                            // The callback does not raise the event itself; it posts it to the
                            // manager's SynchronizationContext with a fresh CallContext, its own
                            // token source and the current running-app context.
                            Action<ManagedFileServerData, ShouldRefreshChangedEventArgs> onRefreshChangedAction = (serverData, refreshEventArgs) =>
                            {
                                try
                                {
                                    this.SynchronizationContext.Post(new System.Threading.SendOrPostCallback(state =>
                                    {
                                        try
                                        {
                                            ICallContext context = new CallContext(serverData, this.UiContext)
                                                {
                                                    Cts = new CancellationTokenSource(),
                                                    RibbonControl = null,
                                                    RunningApp = this.CurrentContext(),
                                                };
                                            GlobalEventsPublisher.RaiseFileShouldRefreshChanged(context, refreshEventArgs);
                                        }
                                        catch (Exception ex)
                                        {
                                            ExceptionUtils.LogExceptionError(ex, "onRefreshChangedAction");
                                        }
                                    }), null);
                                }
                                catch (Exception e)
                                {
                                    ExceptionUtils.LogExceptionError(e, "SynchronizationContext.Post(onRefreshChangedAction)");
                                }
                            };

                            if (_managedFiles.LoadChangedTemplates(response.AllReportsAndFunctions, onRefreshChangedAction))
                            {
                                updateRibbon = true;
                            }
                        }

                        // The first release is stored without locking; later ones replace it only
                        // when Version differs, and that check runs under a lock.
                        if (response?.LatestRelease != null)
                        {
                            if (LatestRelease == null)
                            {
                                LatestRelease = response.LatestRelease;
                                updateRibbon = true;
                            }
                            else
                            {
                                lock (LatestRelease)
                                {
                                    if (LatestRelease == null || response.LatestRelease.Version != LatestRelease.Version)
                                    {
                                        LatestRelease = response.LatestRelease;
                                        updateRibbon = true;
                                    }
                                }
                            }
                        }
                        // Ingest the spreadsheet scan status report only while the feature flag
                        // is on, under the scan state lock.
                        bool scanIndicationEnabled = ScanIndicationFeatureFlags.Refresh();
                        bool isPollFailed = response == null;

                        lock (_scanStateGate)
                        {
                            // The identity can change while this request is in flight; a status
                            // answered for the previous identity must neither be committed nor
                            // counted as a fresh failure.
                            bool identityChanged = CurrentIdentityToken() != identityAtRequest;
                            // A changed identity discards the answer: statuses becomes null,
                            // decisionIsFresh stays true, and with the flag on the displayed scan
                            // state is cleared rather than replaced with the old identity's data.
                            var statuses = identityChanged ? null : response?.TableTemplatesStatuses;

                            // Keep track of malformed entries and warn only when asked to.
                            bool pollSucceeded = !isPollFailed && !identityChanged;
                            if (pollSucceeded)
                            {
                                // The malformed count is updated only after a successful poll, and
                                // ShouldWarnMalformed compares it with the previous count before
                                // it is overwritten.
                                int malformedCount = statuses?.MalformedCount ?? 0;
                                if (TableTemplatesStatuses.ShouldWarnMalformed(scanIndicationEnabled, malformedCount, _scanMalformedCount))
                                {
                                    LogHelper.Warn($"Scan status: {malformedCount} of {statuses?.Count ?? 0} entries malformed and ignored (scan_progress absent, negative or above 100)");
                                }
                                _scanMalformedCount = malformedCount;
                            }

                            bool decisionIsFresh = true;
                            string decisionDetail;
                            if (identityChanged)
                            {
                                _scanPollFailures = 0;
                                decisionDetail = "identity changed while the poll was in flight";
                            }
                            else if (isPollFailed)
                            {
                                // Worked example: the first failure with statuses held gives 1 and
                                // not fresh, so the old state stays for one cycle; the second
                                // failure in a row gives 2 and fresh, and since response is null
                                // the state is cleared. With nothing held, even the first failure
                                // counts as fresh.
                                _scanPollFailures++;
                                decisionIsFresh = _scanPollFailures != 1 ||
                                                   TableTemplatesStatuses == null;
                                decisionDetail = decisionIsFresh
                                    ? $"poll failed {_scanPollFailures} times in a row"
                                    : "poll failed once, holding last state for one cycle";
                                if (!decisionIsFresh)
                                {
                                    LogHelper.Info($"Scan status retained. reason={decisionDetail}");
                                }
                            }
                            else
                            {
                                // A successful poll resets the failure streak, so a single later
                                // failure again gets one cycle of grace.
                                _scanPollFailures = 0;
                                decisionDetail = statuses != null
                                    ? $"server reported {statuses.Scanning.Count()} scanning of {statuses.Count}"
                                    : "server sent no table_templates_statuses";
                            }

                            if (scanIndicationEnabled && decisionIsFresh)
                            {
                                // Null is mapped to an empty signature on both sides, so
                                // null-to-null produces no invalidation; only a change in the
                                // display signature triggers a ribbon refresh.
                                string previousSignature = TableTemplatesStatuses?.DisplaySignature ?? "";
                                TableTemplatesStatuses = statuses;
                                if ((TableTemplatesStatuses?.DisplaySignature ?? "") != previousSignature)
                                {
                                    LogHelper.Info($"Scan status changed. invalidate. signature='{TableTemplatesStatuses?.DisplaySignature}', was='{previousSignature}', reason={decisionDetail}");
                                    updateRibbon = true;
                                }
                            }
                            else if (!scanIndicationEnabled && TableTemplatesStatuses != null)
                            {
                                LogHelper.Info("Scan status changed. invalidate. signature='', reason=feature flag off");
                                TableTemplatesStatuses = null;
                                _scanPollFailures = 0;
                                updateRibbon = true;
                            }
                        }

                        // All the change sources above share this flag, so at most one ribbon
                        // invalidation happens per tick.
                        if (updateRibbon)
                        {
                            LogHelper.Debug($"Open status changed. invalidate.");
                            UiContext.InvalidateRibbon();
                        }
                    }
                    catch (Exception exception)
                    {
                        // Just continue and wait for next poll
                        ExceptionUtils.LogExceptionError(exception, $"{nameof(OnTimedEventPolling)}->Inner");
                    }

                }
                // The field is cleared after the using block has disposed the source, so a later
                // tick's SafeCancelAndDispose does not act on a disposed source.
                _pollingCts = null;
            }
            catch (Exception exception)
            {
                ExceptionUtils.LogExceptionError(exception, nameof(OnTimedEventPolling));
            }
            finally
            {
                // Runs after success, after a skipped tick and after an exception, so polling
                // carries on after any failure.
                _pollingTimer?.SafeRestart();
            }

        }

        public override Microsoft.Office.Interop.Excel.Workbook ActiveWorkBook
        {
            get
            {
                return _app.ActiveWorkbook;
            }
        }

        public override Microsoft.Office.Interop.Excel.Worksheet ActiveWorksheet
        {
            get
            {
                // A chart sheet or other non-worksheet active sheet gives null through `as`, as
                // does having no active workbook.
                return ActiveWorkBook?.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
            }
        }

        public override Microsoft.Office.Interop.Excel.Range ActiveCell
        {
            get
            {
                return _app.ActiveCell;
            }
        }

        public override string ActiveFile
        {
            get
            {
                // Exceptions from reading the workbook are logged and turned into a null result
                // instead of reaching the caller.
                try
                {
                    return _app.ActiveWorkbook?.FullName;
                }
                catch (Exception exception)
                {
                    ExceptionUtils.LogExceptionError(exception, nameof(ActiveFile));
                    return null;
                }
            }
        }
    }
}
