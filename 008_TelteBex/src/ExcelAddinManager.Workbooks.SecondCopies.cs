// Second copies from ExcelAddinManager.Workbooks.cs, kept out of the build (Compile Remove in the project file): the first commit's
// forms of members that another form, or nothing, replaced. Each block says where the built form stands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using AddinManagers;
using AddinManagers.OfficeJs;
using AddinMenu;
using AddinAPI;
using TelteBex.NameRanges;
using AddinAPI.RunningAppContexts;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using ExcelExtensions;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using WorkbookExtensions = ExcelExtensions.WorkbookExtensions;
using DotNetUtils.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        // another form of HandleDocumentOpen; the one built is in ExcelAddinManager.DocumentOpen.cs
        /// <summary>
        /// Applies TalveZo custom named formats and loads data table contents into Excel.
        ///
        /// Executes all of the following:
        /// 1. Running open file -> Called only when file is opened (not duplicated)
        /// 2. Loading table schema + updating the widgets with new schema file -> Called only when file is opened or at Refresh Data
        /// 3. altering names (reading locks and updating the locks (remain_reserved) with the new presentation)
        /// 4. updating ribbon changes
        /// 5. Running LormeVio load (loading up the table and functions as defined in the keep map)
        ///
        /// </summary>
        /// <param name="context">ICallContext.</param>
        /// <param name="analytics">AnalyticsData.</param>
        /// <returns>If files were opened.</returns>
        public override async Task<bool> HandleDocumentOpen(ICallContext context, AnalyticsData analytics)
        {
            // open file - This should be the only step done before the document is active and accessing it can cause the entire addin to fail
            // as if Excel could not finish the file opening by the time this is called - and bad things happen.
            // Do not access the data of the file in the AfterLoad Pipeline as it can be being loaded at that time.
            // instead use the @Ready methods of your consumers.
            RaiseAfterLoad(context);
            // ShouldEnd is checked after every step, so a cancel or a logout stops the pipeline at
            // the next boundary with a false return.
            if (ShouldEnd(context))
            {
                return false;
            }

            // If the cleanup is later cancelled mid-sweep, defined names are left in a
            // partially-cleaned state; the next open just re-prompts.
            int? cleanupNameCount = TryPromptForNameCleanup(context, context.CallState<Microsoft.Office.Interop.Excel.Workbook>(Constants.SelectedFile));
            // A null result means no cleanup: below the threshold, not a storage-sheet workbook,
            // suppressed, Continue chosen, or the dialog failed.
            if (cleanupNameCount.HasValue)
            {
                RunNameCleanup(context, context.CallState<Microsoft.Office.Interop.Excel.Workbook>(Constants.SelectedFile), cleanupNameCount.Value);
                if (ShouldEnd(context))
                {
                    return false;
                }
            }

            // get data from server and add all the active names to the context
            // loading workbooks can return without talvezo data if they are new (js file with no storages)
            WorkBookTables workBookTables = await QueryWorkbookData(context, analytics, true);
            if (ShouldEnd(context))
            {
                return false;
            }

            // The flag is read and then cleared, so the warning is shown only once for this load.
            bool showTransientWarning = context.CallState<bool>(Constants.SHOW_TRANSIENT_LOAD_WARNING);
            context.CallState(Constants.SHOW_TRANSIENT_LOAD_WARNING, false);

            UpdateUIFlags(context);
            if (ShouldEnd(context))
            {
                return false;
            }

            // This is read after QueryWorkbookData, which fills the call state with the loaded
            // tables.
            var tables = context.CallState<List<ExcelTable>>(Constants.NEW_TABLES);

            LoadSchemas(context, context.CallState<WidgetConfigs>(Constants.WIDGET_CONFIGS), context.CallState<WidgetSchemas>(Constants.WIDGET_SCHEMAS));
            if (ShouldEnd(context))
            {
                return false;
            }

            // update the presentation of the names according to the dr_control
            await ControlObjects.DataStorage.RefreshNamedCells(context, tables, true);
            if (ShouldEnd(context))
            {
                return false;
            }

            // Check for installed pull tools and show notification to user
            var installedPullTools = context.CallState<List<AddinInterfaces.Models.PullToolsInfo>>(Constants.INSTALLED_PULL_TOOLS);
            // A null or empty list shows no notification. Several tools are listed comma-separated
            // after the message text.
            if (installedPullTools != null && installedPullTools.Count > 0)
            {
                var resMgr = ControlObjects.UI.ResourceManager;
                string pullToolNames = string.Join(", ", installedPullTools.Select(t => t.Name));
                string title = resMgr.GetString("PullTool_NotificationTitle");
                string message = $"{resMgr.GetString("PullTool_NotificationMessage")}{Environment.NewLine}{pullToolNames}";
                GenericMessageBoxPresenter.Info(message, title);
            }

            if (showTransientWarning)
            {
                var resMgr = ControlObjects.UI.ResourceManager;
                string title = resMgr.GetString("TransientLoadWarningTitle");
                string message = resMgr.GetString("TransientLoadWarningMessage");
                GenericMessageBoxPresenter.Warn(message, title);
                if (ShouldEnd(context))
                {
                    return false;
                }
            }

            LogHelper.Info("Done HandleDocumentOpen Pipeline");

            return true;
        }
        // other forms of LoadFileDataFromServer (built: 005's AddinManager) and OnTimedEventPolling (built: ExcelAddinManager.Polling.cs)
        public override async Task<LoadFileResult> LoadFileDataFromServer(ICallContext context, AnalyticsData analytics)
        {
            var document = GetCtiDocument(context);
            // Returning early reports failure but still passes the document back, possibly null.
            if (context.Cts.IsCancellationRequested || document == null)
            {
                LogHelper.Error($"LoadFileDataFromServer cancelling the load, document: [{document?.AddinFileName}]");
                return new LoadFileResult()
                {
                    IsSuccess = false,
                    FileInfo = document,
                };
            }

            // Could have been canceled before this point, so release it..
            // DO NOT DO ANYTHING TO THE FILE BELOW THIS POINT, otherwise an unobserved
            // InvalidComObjectException can be rethrown by the finalizer thread.
            var fileDataFromServer = await QueryWorkbookData(context, analytics, true);
            if (context.Cts.IsCancellationRequested)
            {
                bool isProducerFile = context.CallState<bool>(Constants.IS_FILE_IN_PRODUCER);
                LogHelper.Error($"LoadFileDataFromServer cancelling the load during data save, isProducerFile: [{isProducerFile}], document: [{document.AddinFileName}]");
                // Passing null marks the load as finished, so the document is not left in a
                // loading state after a cancel.
                ControlObjects.LoadManager.FileIsLoaded(document, null);
                LogHelper.Flush();
                return new LoadFileResult()
                {
                    IsSuccess = false,
                    FileInfo = document,
                };
            }

            // remove all invalid names
            fileDataFromServer.RemoveInvalidNames();

            // get file data
            // a file could have zero data and still be considered a file in context of TalveZo
            // Special case: Legacy xls file with data but no keep maps and was empty
            ControlObjects.DataStorage.RemoveInvalidNames(fileDataFromServer);
            return new LoadFileResult()
            {
                // zero data should be allowed BUT impact presentations (and flag the workbook change)
                DataCount = fileDataFromServer.Tables?.Sum(l => l.RowsData?.Rows.Count) ?? 0,
                ErrorNames = fileDataFromServer.Errors,
                FileModifiedDate = fileDataFromServer.ModifiedDate,
                FileStartDate = fileDataFromServer.FileStartDate,
                FileMacroName = fileDataFromServer.FileMacroName,
                LoadedToLocalFile = fileDataFromServer.LoadedToLocalFile,
                SharedSource = fileDataFromServer.SharedSource,
                SharedSourceFileName = fileDataFromServer.SharedSourceFileName,
                SharedViewerName = fileDataFromServer.SharedViewerName,
                SourceRefreshedAt = fileDataFromServer.SourceRefreshedAt,
                ScenariosDataNames = fileDataFromServer.ScenariosDataNames == null ? null : new HashSet<string>(fileDataFromServer.ScenariosDataNames),
                FileInfo = document,
                IsOodFile = fileDataFromServer.IsOodFile,
                Tables = fileDataFromServer.Tables?.Select(l => l.Name)?.ToList() ?? new List<string>(),
                IsSuccess = true,
                NamedRanges = fileDataFromServer.Selections,
                DrTableSelections = fileDataFromServer.DrTableSelections,
            };
        }
        
        /// <summary>
        /// Center of all timer events - including polling put here.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="args"></param>
        private async void OnTimedEventPolling(Object source, ElapsedEventArgs args)
        {
            // Meaning you enabled an auto refresh....
            if (!PollingResult.IsPollingEnabled)
            {
                return;
            }

            CallContext context = null;
            try
            {
                // The context is taken from whichever workbook is active when the timer fires.
                context = CreateContext(ActiveWorkBook);

                // log out what things were named as, no long strings as everything will break..
                LogHelper.Info($"Running Auto-Refresh -> {nameof(OnTimedEventPolling)} (Type: [{PollingResult.Type}], Time: [{DateTime.Now}])");

                // Only the TalveZo and API batch types do any work. Any other BatchType falls
                // through with no status change.
                PollingResult result = context.CallState(Constants.POLLING_RESULT);

                switch (result.BatchType)
                {
                    case BatchType.TalveZo:
                        List<ExcelTable> existTables = context.Tables.ExistingTables;
                        WorkBookTables serverTables = await ControlObjects.Consumer.RefreshTableData(context, existTables, false, true);
                        if (ShouldEnd(context))
                        {
                            // Task will unset.
                            return;
                        }

                        ControlObjects.DataIntegrity.UpdateFileData(context, serverTables, false);
                        if (ShouldEnd(context))
                        {
                            // Task will unset.
                            return;
                        }

                        ControlObjects.PollingManager.ProcessPollingResponse(context, serverTables);
                        if (ShouldEnd(context))
                        {
                            // Task will unset.
                            return;
                        }

                        IReadOnlyCollection<ExcelName> dataStorageNames = ControlObjects.DataStorage.GetDataStorage();

                        List<object> modifiedPivotTables = context.CallState(Constants.MODIFIED_PIVOT_TABLES, new List<object>());
                        // Modified pivot tables are added to the context tables so that the
                        // following cell refresh covers them too.
                        context.Tables.AddRange(modifiedPivotTables.AsQueryable().AsNamedRanges().ToList());
                        // Highlighting is stopped during the refresh and set again afterwards. The
                        // finally block also sets it, so highlighting is restored after an early
                        // return or a failure.
                        ControlObjects.UI.HighlightingManager.StopHighlighting(context);

                        IReadOnlyCollection<ExcelName> nothingToRefresh = await context.Tables.AsFileNames().RefreshCells(context, null, false, false);
                        context.SelectDynamicCells(); // Refresh cells invalidates the range, so select all the ranges (For smooth experience)...
                        ControlObjects.UI.HighlightingManager.SetHighlighting(context);
                        if (ShouldEnd(context))
                        {
                            // Task will unset.
                            return;
                        }

                        // update the presentation of the names according to the dr_control (but only needed if refreshed the data!)
                        await ControlObjects.PresentationBusinessLogic.UpdateNamesPresentationFromNameStorage(context, context.Tables, context.SelectDynamicAndErrorRanges(), force: true);
                        if (ShouldEnd(context))
                        {
                            // Task will unset.
                            return;
                        }

                        ControlObjects.UI.DoEvents();
                        // This pause lets the Excel message loop process pending work before the
                        // second refresh pass.
                        await Task.Delay(350);

                        // Named formulas dont appear in the dataStorageNames but need to be updated on error
                        // Calling RefreshCells will only refresh named formulas if there was an error (no check)
                        await context.RefreshCells();
                        if (ShouldEnd(context))
                        {
                            // Task will unset.
                            return;
                        }

                        PollingResult.Status = PollingStatus.DoneSuccess;
                        GlobalEventsPublisher.RaisePolling(context);
                        break;
                    case BatchType.API:
                        IReadOnlyCollection<ExcelName> validNames = await ControlObjects.Consumer.RefreshCells(context, null, false, true);
                        if (ShouldEnd(context))
                        {
                            // Task will unset.
                            return;
                        }

                        //updates polling manager.
                        ControlObjects.PollingManager.ProcessAmpolineResponse(context, validNames);
                        if (ShouldEnd(context))
                        {
                            // Task will unset.
                            return;
                        }

                        PollingResult.Status = PollingStatus.DoneSuccess;
                        GlobalEventsPublisher.RaisePolling(context);
                        break;
                }
            }
            catch (Exception e)
            {
                e.LogExceptionDebug();
                // A polling failure is logged only at debug level and marked as DoneFailure.
                PollingResult.Status = PollingStatus.DoneFailure;
            }
            finally
            {
                ControlObjects.UI.HighlightingManager.SetHighlighting(context);
                // Complete runs only if the context was created.
                context?.Complete();
            }
        }
    }
}
