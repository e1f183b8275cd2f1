/*
 * Runs the add-in's handling when a workbook is opened: it checks the context and login, records
 * the sheet names, saves a local copy if needed, loads file data and schemas from the server, and
 * then loads functions, filters and ribbon filters. Each awaited call that uses
 * ConfigureAwait(false) is followed by an await on SynchronizationContext, so the Excel and ribbon
 * calls after it run on that context again. ShouldEnd is checked between the long steps to abandon
 * the open early. Widget and filter events stay off for the whole load. A finally block switches
 * them back on, finalizes the refresh and raises the after-load events on every exit once the load
 * handler exists.
 */
using AddinAPI;
using AddinErrorsManager;
using AddinExcelMenu;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinManagers;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using WELRAREX;
using ExcelExtensions;
using log4net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Web.UI;
using System.Windows.Forms;
using DotNetUtils.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        /// <summary>
        /// Returns false when the open is abandoned or an exception is caught in the main body, and
        /// true only when every step completes.
        /// </summary>
        public override async Task<bool> HandleDocumentOpen(ICallContext context, AnalyticsData analytics)
        {
            // A null context returns before the load handler is created, so none of the cleanup in
            // the finally block runs.
            if (context is null)
            {
                return false;
            }

            // Login is checked again after the server load, because the state can change while
            // awaiting.
            if (!IsLoggedIn())
            {
                return false;
            }

            await SynchronizationContext;

            // The handler is obtained before the try, so the finally block can call OnEnd on it
            // for every exit path, including early returns and caught exceptions.
            BaseLoadHandler loadHandler = GetLoadHandler(context);

            try
            {
                try
                {
                    // Objects created during the load raise no widget or filter events while these
                    // flags are off. The finally block turns both back on.
                    WidgetEventsPublisher.EnableWidgetEvents = false;
                    FilterEventsPublisher.EnableFilterEvents = false;

                    var excelApp = context.RunningApp.App.AsExcelApp();

                    await loadHandler.OnBegin();

                    LogHelper.Info($"HandleDocumentOpen -> calc mode={excelApp.Calculation}");

                    var workbook = context.RunningApp.Document.AsWorkbook();

                    try
                    {
                        // The indexer overwrites any earlier entry for the same full name, so
                        // reopening a workbook replaces its stored sheet list. A failure here is
                        // only logged and the open goes on.
                        _sheets[workbook.FullName] = workbook.TryGetWorksheetsNames();
                    }
                    catch (Exception ex2)
                    {
                        ExceptionUtils.LogExceptionError(ex2, message: "HandleDocumentOpen --> TryGetWorksheetsNames");
                    }

                    // Clean up duplicate names from the sheet as soon as possible
                    var duplicateNameCleanupUserChoice = TryPromptForNameCleanup(context, workbook);

                    // The user's cleanup choice is gathered before the refresh begins, and the
                    // cleanup then runs inside the refresh that FinalizeRefresh closes.
                    BeginRefresh(context);

                    // A null choice means no cleanup is run.
                    if (duplicateNameCleanupUserChoice != null)
                    {
                        RunNameCleanup(context, workbook, duplicateNameCleanupUserChoice.Value);
                    }

                    try
                    {
                        // The path is read and discarded before the WorkbookCopyNeeded check. Any
                        // exception from either only skips the copy.
                        _ = context.File.LocalPath;

                        if (context.File.WorkbookCopyNeeded)
                        {
                            LogHelper.Info($"WorkbookCopyNeeded=true => Saving local path as {context.File.LocalPath}");
                            // SaveCopyAs writes a copy to the local path without changing the open
                            // workbook's own path.
                            workbook.SaveCopyAs(context.File.LocalPath);
                        }
                    }
                    catch (Exception ex2)
                    {
                        ExceptionUtils.LogExceptionError(ex2, message: "HandleDocumentOpen --> Saving local path.");
                    }

                    InitProperties(context.RunningApp);

                    LogHelper.Info($"HandleWorkbookOpen -> {context.FilePath}. ShowEmptyCellsErrors={DataStorage.IsShowEmptyCellsErrors(workbook)}");

                    try
                    {
                        ControlObjects.DynamicRangesData?.MigratePreserveStaticValues(context); // a workbook still in the old forecast mode gets PreserveStaticValues on its dynamic ranges, once, on open
                    }
                    catch (Exception ex2)
                    {
                        ExceptionUtils.LogExceptionError(ex2, message: "DR-45468 MigratePreserveStaticValues on workbook open");
                    }

                    // Cached values for these functions are switched on only while the server load
                    // below is in flight.
                    ControlObjects.CachedSettingsManager.SetIsUsingCachedValuesForDrFunctions(context.FilePath, true);

                    var loadFileResult = await LoadFileDataFromServer(context, analytics).ConfigureAwait(false);
                    await SynchronizationContext;

                    ControlObjects.CachedSettingsManager.SetIsUsingCachedValuesForDrFunctions(context.FilePath, false);
                    // Data errors for this file are cleared after the load, so the checks run
                    // later in this method start from an empty list.
                    ControlObjects.DataErrorsAPI.ClearAll(context.FilePath);

                    // The open ends when the load failed with an HTTP result showing no internet
                    // connection, when the context was cancelled, or when the user is no longer
                    // logged in. A failed load that has a connection, or that has no HTTP result,
                    // carries on.
                    if ((!loadFileResult.Success && loadFileResult.HttpResult != null && !loadFileResult.HttpResult.HasInternetConnection()) ||
                        context.Cts.IsCancellationRequested ||
                        !IsLoggedIn())
                    {
                        return false;
                    }

                    // When the document is switched, the reopened workbook goes through its own
                    // open handling and this run returns false.
                    if (await SwitchDocumentAccordingToOsIfNeeded(context))
                    {
                        LogHelper.Info($"HandleWorkbookOpen -> file {context.File.LocalPath} switched to win version");
                        await DriveOpenHandlingForReopenedWorkbook(context.FilePath);
                        return false;
                    }

                    LogHelper.Info($"HandleWorkbookOpen -> Loading widget configs  -> {context.FilePath}");

                    await TemplatesAPI.GetSchemas(context).ConfigureAwait(false);

                    await SynchronizationContext;

                    // ShouldEnd is checked after each long await. Each early return still runs the
                    // finally block.
                    if (ShouldEnd(context))
                    {
                        return false;
                    }

                    var widgetConfigs = DataStorage.LoadWidgetConfigs(workbook);

                    var schemas = await LoadTablesAndFunctions(context, widgetConfigs).ConfigureAwait(false);

                    await SynchronizationContext;

                    if (ShouldEnd(context))
                    {
                        return false;
                    }

                    try
                    {
                        try
                        {
                            // A null FunctionsData yields a completed task. Failures are only
                            // logged, and the finally puts execution back on the synchronization
                            // context whether or not the call threw.
                            await (ControlObjects.FunctionsData?.AutoAddAllFunctions(context) ?? Task.CompletedTask).ConfigureAwait(false);
                        }
                        catch (Exception ex2)
                        {
                            ExceptionUtils.LogExceptionError(ex2, message: "HandleDocumentOpen --> AutoAddAllFunctions");
                        }
                    }
                    finally
                    {
                        await SynchronizationContext;
                    }

                    if (ShouldEnd(context))
                    {
                        return false;
                    }

                    LogHelper.Info("HandleWorkbookOpen -> RaiseFileBeforeLoad.");
                    GlobalEventsPublisher.RaiseFileBeforeLoad(context);

                    UiContext.InvalidateRibbon();

                    // The read-only state is copied from the workbook before ReportOpen records
                    // the open.
                    context.File.IsReadOnly = workbook.ReadOnly;
                    LogHelper.Info($"HandleWorkbookOpen -> IsReadOnly {context.File.IsReadOnly}.");
                    context.File.ReportOpen(true);

                    LogHelper.Info("HandleWorkbookOpen -> LoadTableFilters.");

                    // Table filters and then global filters both use the cached schemas fetched by
                    // GetSchemas above.
                    await TableFilterStorage.LoadFilters(context, TemplatesAPI.GetSchemasFromCache()).ConfigureAwait(false);
                    await SynchronizationContext;

                    LogHelper.Info("HandleWorkbookOpen -> Start with global filters.");
                    await GlobalFilterStorage.LoadFilters(context, TemplatesAPI.GetSchemasFromCache()).ConfigureAwait(false);
                    await SynchronizationContext;

                    LogHelper.Info("End with global filters.");

                    if (ShouldEnd(context))
                    {
                        return false;
                    }

                    LogHelper.Info("HandleWorkbookOpen -> LoadRibbonFilters");

                    var ribbonFilters = DataStorage.LoadRibbonFilters(workbook);
                    // A null or empty stored set falls back to a new empty RibbonFilters, so
                    // AddRibbonFilters always receives an object. Otherwise only the valid entries
                    // are added.
                    var ribbonFilterObjects = !CollectionUtils.IsNullOrEmpty(ribbonFilters) ? ribbonFilters.ValidOnly : new RibbonFilters();
                    context.File.AddRibbonFilters(context, ribbonFilterObjects);

                    var functionWidgets = Widgets.For(context).GetFunctionWidgetsByFileName(context.FilePath, false);

                    if (ShouldEnd(context))
                    {
                        return false;
                    }

                    // Binding is given the full stored ribbonFilters, not the valid-only subset
                    // added to the file above.
                    BindRibbonFilters(functionWidgets, ribbonFilters);

                    if (ShouldEnd(context))
                    {
                        return false;
                    }

                    await SynchronizationContext;

                    if (ShouldEnd(context))
                    {
                        return false;
                    }

                    if (AddinUtils.GetLocalConfig().PrintAllAddins)
                    {
                        PrintAllAddins();
                    }

                    TryDetectAndCorruptTalvezoOfficeJs(false);
                    PrintRunningExcels();

                    // When the flag is set, analytics are sent and any old conflict errors for
                    // this file are replaced by one new error carrying the named resolver. A
                    // warning is also shown. Otherwise any old conflict error is cleared.
                    if (_hasTalvezoOfficeJs)
                    {
                        ControlObjects.API.SendTrackAnalytics(new AnalyticsDataExcel(AnalyticsConstants.COM_JS_WINDOWS_CONFLICT, context), context.Cts.Token);

                        LogHelper.Error($"TalvezoOfficeJS detected!");

                        var errorResolver = _dataErrorsTester.GetByName("ConflictingAddins");

                        var error = new DataError(DataErrorType.ConflictingAddinsErr, context.FilePath)
                        {
                            Resolver = errorResolver
                        };
                        ControlObjects.DataErrorsAPI.ClearAllForType(context.FilePath, DataErrorType.ConflictingAddinsErr);
                        ControlObjects.DataErrorsAPI.Add(error);

                        // If no resolver is registered under that name, a fixed text is shown
                        // instead of the resolver's help string.
                        ControlObjects.Alerts.WarnMessage(errorResolver?.HelpString(error) ?? "Conflicting add-ins were detected.", title: "Conflicting Add-ins Detected");
                    }
                    else
                    {
                        ControlObjects.DataErrorsAPI.ClearAllForType(context.FilePath, DataErrorType.ConflictingAddinsErr);
                    }

                    // Data protection in the checks is on only for real opens and file copies.
                    // These are the same two sources that raise the after-open event in the
                    // finally block.
                    var isProtectDrData = (context.AppEventSource == ApplicationEvents.DocumentOpen) || (context.AppEventSource == ApplicationEvents.FileCopy);
                    await _dataErrorsTester.RunAll(context, isProtectDrData).ConfigureAwait(false);
                    await SynchronizationContext;
                }
                catch (Exception ex2)
                {
                    // Any exception in the load is logged with the file path and turns into a
                    // false result. The finally block still runs.
                    ExceptionUtils.LogExceptionError(ex2, message: $"HandleWorkbookOpen file={context.FilePath}");
                    return false;
                }
            }
            finally
            {
                LogHelper.Info("HandleWorkbookOpen finally.");
                // This mode is switched off on every exit path that reaches the finally block.
                CustomFunctionsInterface.ReturnZeroWhenMissingMode(false);
                FinalizeRefresh(context);

                // After-load is raised and the handler ended only after the refresh is finalized,
                // and before events are enabled again.
                RaiseAfterLoad(context);
                loadHandler.OnEnd();

                WidgetEventsPublisher.EnableWidgetEvents = true;
                FilterEventsPublisher.EnableFilterEvents = true;

                // Only real opens and file copies raise the after-open event, and only after
                // switching to the UI synchronization context.
                if ((context.AppEventSource == ApplicationEvents.DocumentOpen) ||
                    (context.AppEventSource == ApplicationEvents.FileCopy))
                {
                    await context.UI.SynchronizationContext;

                    LogHelper.Info("HandleWorkbookOpen ApplicationEvents.Open.");
                    GlobalEventsPublisher.RaiseFileAfterOpen(context);
                }

                // The ribbon is invalidated a second time, after the one made before the filters
                // were loaded.
                UiContext.InvalidateRibbon();
                LogHelper.Info("HandleWorkbookOpen end finally.");
            }

            // This line is reached only when the main body finished without an early return or a
            // caught exception.
            return true;
        }
    }
}
