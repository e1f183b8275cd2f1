/*
 * Handles Excel application events for the add-in: sheet delete, activate and change, workbook
 * new, open, save and close, and selection change. Most handlers cancel the previous source for
 * their event kind, build a CallContext from the file's server data, and pass it to a handler or a
 * GlobalEventsPublisher event. Single-cell formula edits are scanned for missing functions or
 * reports and syntax problems, and the ribbon is invalidated when the error picture changes.
 * Before-save stores save-as state that after-save reads and then resets. Opening a workbook,
 * directly or through the login-time bootstrap, runs DriveWorkbookOpen, which may also start a
 * reminder, an Office.js notice and a migration invite.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using AddinManagers.OfficeJs;
using ExcelDna.Integration;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Interop.Excel;
using SyncInterfaces.Helpers;
using SyncInterfaces.Interfaces;

namespace TelteBex;

public partial class ExcelEvents : IHostAppEvents
{
    /// <summary>
    /// Set from SaveAsUI in App_WorkbookBeforeSave, read in App_WorkbookAfterSave and reset to
    /// false in that method's finally block, together with _savingAsFileName.
    /// </summary>
    private bool _isSavingAs;
    /// <summary>
    /// Its WorkbookClosed event is handled by _wbClosedMonitor_WorkbookClosed; End unsubscribes
    /// that handler, disposes the monitor and sets this field to null.
    /// </summary>
    private WorkbookClosedMonitor _wbClosedMonitor;
    /// <summary>
    /// Holds the workbook's full name as it was before the save, so after a save-as it still has
    /// the old name and not the new one.
    /// </summary>
    private string _savingAsFileName;
    /// <summary>
    /// Last data-error count seen per file, used by Application_SheetChange to tell whether the
    /// count moved. It uses the default ordinal, case-sensitive key comparer.
    /// </summary>
    private ConcurrentDictionary<string, int> _errorPerFile = new();
    /// <summary>
    /// Holds one claim per workbook path during the bootstrap. Keys ignore case, so "C:\A.xlsx" and
    /// "c:\a.xlsx" count as the same claim. A claim is taken with TryAdd and released in the
    /// continuation after the open finishes.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _bootstrappedByPath =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Asked through ShouldShowFor whether the Office.js notice should be shown for a given file.
    /// </summary>
    private readonly OfficeJsOrgNoticeTracker _officeJsOrgNotices = new();
    /// <summary>
    /// TryBegin and Release bracket each invite. TryBegin is called in HandleJsMigrationInvite and
    /// Release in the finally block of ShowJsMigrationInviteAsync.
    /// </summary>
    private readonly JsMigrationInviteTracker _jsMigrationInvites = new();
    /// <summary>
    /// Used as the cancellation delay while waiting for the user's reply to the migration invite.
    /// </summary>
    private static readonly TimeSpan JsMigrationInviteReplyTimeout = TimeSpan.FromMinutes(30);

    public Application Application { get; set; }
    public IAddinManager AddinManager { get; set; }
    public ControlObjects ControlObjects { get; set; }
    /// <summary>
    /// One source per workbook full name, so opening one file cancels only an earlier open of the
    /// same file.
    /// </summary>
    public ConcurrentDictionary<string, CancellationTokenSource> ExcelOpenCts { get; set; } = new();
    /// <summary>
    /// Each of these holds the source for the latest event of one kind. A new event of that kind
    /// cancels and disposes the previous source before replacing it.
    /// </summary>
    public CancellationTokenSource ExcelAfterSaveCts { get; set; }
    public CancellationTokenSource ExcelBeforeSaveCts { get; set; }
    public CancellationTokenSource ExcelTriggerRefreshCts { get; set; }
    public CancellationTokenSource SheetDeletedCts { get; set; }
    public CancellationTokenSource WorkbookCloseCts { get; set; }
    public CancellationTokenSource SheetActivated { get; set; }
    /// <summary>
    /// Checked by the new-workbook, open, close, save and selection handlers. The sheet delete,
    /// activate and change handlers and DriveWorkbookOpen do not check it, so the bootstrap path
    /// runs even when it is false.
    /// </summary>
    public bool EnableEvents { get; set; } = true;
    /// <summary>
    /// Overrides the feature flag when set; when null, BootstrapAlreadyOpenWorkbooks reads
    /// OpenBootstrapFeatureFlags instead.
    /// </summary>
    public bool? BootstrapOpenWorkbooksOnInit { get; set; }

    /// <summary>
    /// This is an async void event handler, so nothing awaits it. Every exception must therefore be
    /// caught and logged here. The context is built for the sheet's parent workbook, and the
    /// deletion is handed on by sheet name.
    /// </summary>
    private async void ApplicationOnSheetBeforeDelete(object sh)
    {
        try
        {
            LogHelper.Info($"ApplicationOnSheetBeforeDelete ");

            var worksheet = sh.AsWorksheet();
            var wb = worksheet.TryGetParentWorkbook();
            // Cancels a deletion still in flight before the field is replaced, so only the newest
            // deletion keeps a live token.
            CtsHelpers.SafeCancelAndDispose(SheetDeletedCts);
            SheetDeletedCts = new CancellationTokenSource();
            // The using disposes this source only when the method ends, after the awaited deletion
            // handling has finished.
            using var cts = SheetDeletedCts;
            var ctx = new CallContext(ControlObjects.WP.GetOrCreateServerData(wb.FullName),
                ControlObjects.UI)
            {
                Cts = SheetDeletedCts,
                RunningApp = AddinManager.CurrentContext(wb, wb.FullName),
                AppEventSource = ApplicationEvents.Worksheet
            };

            await ControlObjects.WP.HandleSheetDeletion(ctx, worksheet.Name);
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(ApplicationOnSheetBeforeDelete));
        }
        finally
        {
            LogHelper.Info("ApplicationOnSheetBeforeDelete End");
        }
    }

    /// <summary>
    /// Also an async void handler. When the workbook's IsSyncObjectsOnCopiedSheet setting returns
    /// false, it returns before cancelling the previous activation or building a context.
    /// </summary>
    private async void Application_SheetActivate(object sh)
    {
        try
        {
            LogHelper.Debug($"Application_SheetActivate ");
            var worksheet = sh.AsWorksheet();
            var workbook = worksheet.TryGetParentWorkbook();
            // The check runs before the previous SheetActivated source is cancelled, so switching
            // to a sheet in a disabled workbook leaves earlier activation work running.
            var isEnabled = ControlObjects.DataStorage.IsSyncObjectsOnCopiedSheet(workbook);
            if (isEnabled == false)
            {
                LogHelper.Debug($"Application_SheetActivate {worksheet.Name} -->  SyncObjectsOnCopiedSheet is disabled");
                return;
            }
            CtsHelpers.SafeCancelAndDispose(SheetActivated);
            SheetActivated = new CancellationTokenSource();
            using var cts = SheetActivated;
            var ctx = new CallContext(ControlObjects.WP.GetOrCreateServerData(workbook.FullName),
                ControlObjects.UI)
            {
                Cts = SheetActivated,
                RunningApp = AddinManager.CurrentContext(workbook, workbook.FullName),
                AppEventSource = ApplicationEvents.Worksheet
            };

            var codeName = worksheet.CodeName;

            await ControlObjects.WP.HandleSheetActivated(ctx, worksheet.Name);
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(Application_SheetActivate));
        }
        finally
        {
            LogHelper.Debug("Application_SheetActivate End");
        }
    }

    /// <summary>
    /// For a new workbook, turns off cached values for the file's functions and clears its loading
    /// flag. file starts as "" so the error log still has a value if reading FullName throws.
    /// </summary>
    private void OnNewWorkbook(Workbook wb)
    {
        if (!EnableEvents) return;
        var file = "";

        try
        {
            file = wb.FullName;
            ControlObjects?.CachedSettingsManager?.SetIsUsingCachedValuesForDrFunctions(file, false);
            ControlObjects?.WP.SetFileLoading(file, state: false);
        }
        catch (Exception ex)
        {
            ex.LogExceptionError($"{nameof(OnNewWorkbook)} - {file}");
        }
    }

    /// <summary>
    /// Stores 0 rather than removing the key. After a clear, the next formula edit compares against
    /// 0: if the count is then 2, 2 != 0 and the ribbon is invalidated.
    /// </summary>
    private void DataErrorsAPI_OnFileClearErrors(string file)
    {
        try
        {
            _errorPerFile[file] = 0;
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(DataErrorsAPI_OnFileClearErrors));
        }
    }

    private void Application_SheetChange(object Sh, Range Target)
    {
        // Only single-cell edits are analysed; a multi-cell paste or fill, where Count is above 1,
        // is ignored.
        if (Target == null || Target.Count != 1) return;
        Worksheet? worksheetResolved = null;
        try
        {
            // A failed conversion leaves the value null, and the next check then returns without
            // doing anything.
            worksheetResolved = Sh.AsWorksheet() as Worksheet;
        }
        catch
        {
            // ignore cast failures; we'll just skip
        }

        if (worksheetResolved is null) return;

        try
        {
            // The refresh trigger is checked before the formula test, so a trigger cell fires even
            // when it holds a plain value.
            TryHandleRefreshTrigger(worksheetResolved, Target);

            var hasFormula = Target.HasFormulaValue();

            if (!hasFormula) return;

            var file = worksheetResolved.TryGetParentWorkbook().FullName;
            var address = Target.TryGetAddress();
            string formula = Target.Formula.ToString();

            // Both scans run on every edit because each result is stored separately, so
            // missing-function and missing-report errors can both be recorded.
            var addedFormulas = TryAddFormulas(file, formula, worksheetResolved.Name, address);
            var addedReports = TryAddReports(file, formula, worksheetResolved.Name, address);

            // Returns false when either validation added an error.
            var triggerWriteCellValidation = TryValidateFunction(file, formula, worksheetResolved.Name, address);
            var shouldInvalidate = false;
            // The ribbon is invalidated whenever an error was just added. Otherwise the file's
            // error count is compared with the last one stored. For example, prev 3 and current 3
            // gives no invalidation; no prev and current 0 gives none either, but 0 is stored.
            if (addedFormulas || addedReports || !triggerWriteCellValidation)
            {
                shouldInvalidate = true;
            }
            else
            {
                try
                {
                    var currentCount = AddinManager.DataErrorsAPI.CountForFile(file);
                    if (_errorPerFile.TryGetValue(file, out var prev))
                    {
                        shouldInvalidate = currentCount != prev;
                    }
                    else if (currentCount > 0)
                    {
                        shouldInvalidate = true;
                    }

                    // Stored on every pass through this branch, so the next edit compares against
                    // the latest count.
                    _errorPerFile[file] = currentCount;
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError($"{nameof(Application_SheetChange)} failed to analyze errors");
                }
            }

            if (shouldInvalidate)
            {
                ControlObjects.UI.InvalidateRibbon();
            }
        }
        catch (Exception ex)
        {
            ex.LogExceptionWarn(nameof(Application_SheetChange));
        }
    }

    /// <summary>
    /// A cell counts as a refresh trigger when its defined name contains TriggerRefreshPrefix,
    /// ignoring case. The name value is passed to the FileRefreshTrigger subscribers.
    /// </summary>
    private void TryHandleRefreshTrigger(Worksheet worksheet, Range target)
    {
        try
        {
            var triggerValue = target.TryGetName();
            if (!triggerValue.ContainsNoCase(RefreshTriggerNames.TriggerRefreshPrefix))
            {
                return;
            }

            var wb = worksheet.TryGetParentWorkbook();
            var wbFullName = wb.FullName;

            CtsHelpers.SafeCancelAndDispose(ExcelTriggerRefreshCts);

            LogHelper.Info($@"Refresh trigger at {target.TryGetAddress()}");
            ExcelTriggerRefreshCts = new CancellationTokenSource();
            using var cts = ExcelTriggerRefreshCts;
            var srvData = ControlObjects.WP.GetOrCreateServerData(wbFullName);
            // The file's server data is marked open before the event is raised.
            srvData.ReportOpen(true); // mark report as open
            var ctx = new CallContext(srvData, ControlObjects.UI)
            {
                Cts = ExcelTriggerRefreshCts,
                RunningApp = AddinManager.CurrentContext(wb, wbFullName),
                AppEventSource = ApplicationEvents.Server
            };

            ControlObjects.GlobalEventsPublisher.RaiseFileRefreshTrigger(ctx, triggerValue);
        }
        catch (Exception ex)
        {
            ex.LogExceptionWarn(nameof(TryHandleRefreshTrigger));
        }
    }

    /// <summary>
    /// Runs both checks without short-circuiting, so each can record its own error. Returns true
    /// only when both pass.
    /// </summary>
    private bool TryValidateFunction(string file, string formula, string sheet, string address)
    {
        var passed = true;
        if (!ValidateNestedFunctionsDrInclude(file, formula, sheet, address))
        {
            passed = false;
        }

        if (!ValidateFormula(file, formula, sheet, address))
        {
            passed = false;
        }

        return passed;
    }

    /// <summary>
    /// Both tests look at the whole formula text. "=X(A1,,B1)", where X is any known function name,
    /// records a FunctionSyntax error with its resolver and returns false.
    /// </summary>
    private bool ValidateFormula(string file, string formula, string sheet, string address)
    {
        if (formula.Contains(",,") && formula.ContainsAnyNoCase(ControlObjects.Functions.AllFunctionNames.ToArray()))
        {
            ControlObjects.DataErrorsAPI.Add(
                new DataError(DataErrorType.FunctionSyntax, file, formula, sheet, address, address)
                {
                    Resolver = ControlObjects.DataErrorsTester.GetByName(DataErrorType.FunctionSyntax.ToString())
                });
            return false;
        }

        return true;
    }

    private bool ValidateNestedFunctionsDrInclude(string file, string formula, string sheet, string address)
    {
        // Only the first match is examined. Group 1 of the recognizer holds the function name.
        var match = formula.FunctionLookupMatches(ControlObjects.Functions.DrGetWithDrIncludeRecognizerRegEx)
            .FirstOrDefault();
        if (match is not null)
        {
            var fnName = match.Groups[1].Value;
            var aggType = ControlObjects.WP.Widgets.For(file).GetFunctionByName(fnName)?.Schema.FunctionAggType;
            // A function the file's widgets do not know gives a null aggregation type, which
            // matches neither case and passes.
            if (aggType is FunctionAggType.row or FunctionAggType.column)
            {
                // Recorded with warning severity, unlike the other error types added in this
                // class.
                ControlObjects.DataErrorsAPI.Add(
                    new DataError(DataErrorType.NestedDrFunctions, file, formula, sheet, address, address)
                    {
                        Severity = DataErrorSeverity.warning,
                        Resolver = ControlObjects.DataErrorsTester.GetByName(DataErrorType.NestedDrFunctions
                            .ToString())
                    });
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Adds one MissingFunction error for each matched name that the file's widgets do not know. A
    /// name repeated in the formula is added once per occurrence. Returns true when at least one
    /// error was added.
    /// </summary>
    private bool TryAddFormulas(string file, string formula, string sheet, string address)
    {
        // if the formula has a reference to the function and it's not registered, add it to the errors
        var drNewFunctionMatches =
            formula.FunctionLookupMatches(ControlObjects.Functions.DrGetNewFunctionRecognizerRegEx);

        var result = false;
        foreach (var match in drNewFunctionMatches)
        {
            var fnName = match.Groups[1].Value;
            // Names containing FnNameFunction are skipped and never reported.
            if (fnName.ContainsNoCase(ControlObjects.Functions.FnNameFunction)) continue;
            if (ControlObjects.WP.Widgets.For(file).GetFunctionByName(fnName) is null)
            {
                ControlObjects.DataErrorsAPI.Add(
                    new DataError(DataErrorType.MissingFunction, file, fnName, sheet, address)
                    {
                        Resolver = ControlObjects.DataErrorsTester.GetByName(DataErrorType.MissingFunction.ToString())
                    });
                result = true;
            }
        }

        return result;
    }

    /// <summary>
    /// Group 1 is read as a schema id through ToIntOrZero, so non-numeric text becomes 0. Each id
    /// with no widgets for it adds a MissingReport error, without a resolver. Returns true when any
    /// was added.
    /// </summary>
    private bool TryAddReports(string file, string formula, string sheet, string address)
    {
        // if the formula has a reference to the report and it's not registered, add it to the errors
        var drGetMatches = Regex.Matches(formula, ControlObjects.Functions.DrGetOldFunctionRecognizerRegEx);
        var result = false;
        foreach (Match match in drGetMatches)
        {
            var fnId = match.Groups[1].Value;
            if (ControlObjects.WP.Widgets.For(file).GetWidgetsBySchemaId(fnId.ToIntOrZero()).IsNullOrEmpty())
            {
                ControlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.MissingReport, file, fnId, sheet, address));
                result = true;
            }
        }

        return result;
    }

    /// <summary>
    /// Shared by the WorkbookOpen event and the bootstrap; reason only appears in the log.
    /// Exceptions are caught and logged. The open handling and the reminder are awaited, while the
    /// Office.js notice and the migration invite are only started.
    /// </summary>
    public async Task DriveWorkbookOpen(Workbook wb, string reason)
    {
        var wbFullName = "";
        try
        {
            wbFullName = wb.FullName;

            if (!IsValidExcelFile(wbFullName))
            {
                LogHelper.Info($"{nameof(DriveWorkbookOpen)} -> not supported file {wbFullName}");
                return;
            }

            LogHelper.Info($"{nameof(App_WorkbookOpen)} {wbFullName} reason={reason}");
            // Errors left from an earlier session of the same file are cleared before the open
            // handling records new ones.
            ControlObjects?.DataErrorsAPI?.ClearAll(wbFullName);
            // A second open of the same file cancels the first one's token before the entry is
            // replaced.
            if (ExcelOpenCts.ContainsKey(wbFullName))
            {
                CtsHelpers.SafeCancelAndDispose(ExcelOpenCts[wbFullName]);
            }

            ExcelOpenCts[wbFullName] = new CancellationTokenSource();
            using var cts = ExcelOpenCts[wbFullName];
            var ctx = new CallContext(ControlObjects.WP.GetOrCreateServerData(wbFullName), ControlObjects.UI)
            {
                Cts = ExcelOpenCts[wbFullName],
                RunningApp = AddinManager.CurrentContext(wb, wb.FullName),
                AppEventSource = ApplicationEvents.Worksheet
            };


            await ControlObjects.WP.HandleDocumentOpen(ctx,
                new AnalyticsDataExcel(AnalyticsConstants.FILE_OPEN, ctx));

            // Runs only after the open handling completes, so it sees that handling's results for
            // this file.
            await HandlePublishItemWelcome(ctx);
            HandleOfficeJsOrgNotice(wbFullName);
            HandleJsMigrationInvite(ctx, wbFullName);
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(DriveWorkbookOpen));
        }
        finally
        {
            LogHelper.Info($@"{nameof(App_WorkbookOpen)} End {wbFullName}");
        }
    }

    /// <summary>
    /// Warns the user about the Office.js install once per file, when the policy asks for it.
    /// </summary>
    private void HandleOfficeJsOrgNotice(string fileName)
    {
        try
        {
            // The versioned check is passed as a delegate, so the policy decides whether it is
            // called.
            var shouldWarn = OfficeJsOrgPolicy.ShouldWarnOnOpen(
                ControlObjects.AppContext?.ConfigSettings,
                () => ControlObjects.WP.IsVersioned(fileName));

            if (!shouldWarn)
            {
                return;
            }

            if (!_officeJsOrgNotices.ShouldShowFor(fileName))
            {
                return;
            }

            // Started without being awaited; ShowOfficeJsOrgNoticeAsync catches and logs its own
            // exceptions.
            _ = ShowOfficeJsOrgNoticeAsync();
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(HandleOfficeJsOrgNotice));
        }
    }

    /// <summary>
    /// Shows the notice through the external app dialog on a worker thread and falls back
    /// to a message box on the UI thread when that dialog was not displayed.
    /// </summary>
    private async Task ShowOfficeJsOrgNoticeAsync()
    {
        try
        {
            // Runs on the thread pool with ConfigureAwait(false), so the code that follows does
            // not resume on the UI thread.
            var shown = await Task.Run(TryShowOfficeJsOrgWebNoticeAsync).ConfigureAwait(false);

            if (shown)
            {
                return;
            }

            // Awaits the UI SynchronizationContext to resume on that thread before the message box
            // is created.
            await ControlObjects.UI.SynchronizationContext;
            ShowOfficeJsOrgMessageBox();
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(ShowOfficeJsOrgNoticeAsync));
        }
    }

    private void ShowOfficeJsOrgMessageBox()
    {
        // Shows a dialog with OK and Cancel, where Cancel gets no caption of its own. It returns
        // true only when the install button is chosen.
        var rm = ControlObjects.RM;
        // Install button + Close only.
        var install = ControlObjects.Alerts.InfoMessage(
            rm.GetString("OfficeJsOrgPopupMessage"),
            useCancel: true,
            okButtonCaption: rm.GetString("OfficeJsOrgInstallButton"),
            cancelButtonCaption: null,
            title: rm.GetString("OfficeJsOrgPopupTitle"));

        LogHelper.Info($"[OfficeJsOrg] notice shown as MessageBox, install={install}");

        if (install)
        {
            OpenOfficeJsInstallPage();
        }
    }

    /// <summary>
    /// Shows the external app confirmation dialog and waits up to 15 seconds for its reply.
    /// Returns true only when the dialog was displayed.
    /// </summary>
    private async Task<bool> TryShowOfficeJsOrgWebNoticeAsync()
    {
        try
        {
            var rm = ControlObjects.RM;
            // Each dialog gets a new GUID string as its id.
            var model = new ConfirmationDialogModel(Guid.NewGuid().ToString())
            {
                Title = rm.GetString("OfficeJsOrgPopupTitle"),
                Description = rm.GetString("OfficeJsOrgDialogDescription"),
                Question = rm.GetString("OfficeJsOrgDialogSupport"),
                ButtonText = rm.GetString("OfficeJsOrgInstallButton"),
                ConfirmUrl = "https://support.vendor.example/hc/en-us/articles/installing-the-excel-add-in",
            };

            // After 15 seconds the token is cancelled. Any exception from the call, cancellation
            // included, is caught below and returns false, which makes the caller fall back to the
            // message box.
            using var attempt = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var token = attempt.Token;

            var reply = await ControlObjects.ExternalAppAPI.OpenConfirmationDialog(model, token).ConfigureAwait(false);
            // A null reply or any other command counts as not displayed.
            var opened = reply?.Command == "confirmationDialogOpened";

            LogHelper.Info($"[OfficeJsOrg] web notice reply={reply?.Command ?? "none"}, opened={opened}");
            return opened;
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(TryShowOfficeJsOrgWebNoticeAsync));
            return false;
        }
    }

    /// <summary>
    /// Opens the install page with the shell, which is how a URL is opened in the default browser
    /// through Process.Start.
    /// </summary>
    private static void OpenOfficeJsInstallPage()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://support.vendor.example/hc/en-us/articles/installing-the-excel-add-in") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(OpenOfficeJsInstallPage));
        }
    }

    /// <summary>
    /// Invites the user to switch to Office.js when the policy allows it, one invite at a time per file.
    /// </summary>
    private void HandleJsMigrationInvite(ICallContext context, string fileName)
    {
        try
        {
            if (!OfficeJsOrgPolicy.ShouldInviteOnOpen(ControlObjects.AppContext?.ConfigSettings,
                    isEligible: () => ControlObjects.WP.IsVersioned(fileName)))
            {
                return;
            }

            // Returns without starting a second invite while one for this file is still running.
            if (!_jsMigrationInvites.TryBegin(fileName))
            {
                return;
            }

            _ = ShowJsMigrationInviteAsync(context, fileName);
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(HandleJsMigrationInvite));
        }
    }

    /// <summary>
    /// Release runs in finally, so the file's claim is freed even when the scan or the request
    /// throws. The claim lasts through the whole wait for the reply, which can be up to
    /// JsMigrationInviteReplyTimeout.
    /// </summary>
    private async Task ShowJsMigrationInviteAsync(ICallContext context, string fileName)
    {
        try
        {
            // Cache scan is file I/O, so it runs off the host thread.
            await Task.Run(async () =>
            {
                // The scan is passed as a delegate to the gate, which decides whether to run it.
                var shouldInvite = JsMigrationInstallGate.ShouldInviteAfterScan(
                    () => OfficeJsCacheScanner.Scan(OfficeJsCachePaths.CustomFunctionsRoot()));
                if (!shouldInvite)
                {
                    return;
                }

                await RequestJsMigrationInviteAsync(context).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(ShowJsMigrationInviteAsync));
        }
        finally
        {
            _jsMigrationInvites.Release(fileName);
        }
    }

    /// <summary>
    /// Maps the reply command through JsMigrationInvitePolicy. At most one of the no-reply and
    /// shown events is sent, because of the else. A further event is sent when the policy maps the
    /// command to one, and the install page opens when the policy says so.
    /// </summary>
    private async Task RequestJsMigrationInviteAsync(ICallContext context)
    {
        try
        {
            var model = new JsMigrationInviteModel(Guid.NewGuid().ToString());
            using var attempt = new CancellationTokenSource(JsMigrationInviteReplyTimeout);
            var reply = await ControlObjects.ExternalAppAPI
                .OpenJsMigrationInvite(model, attempt.Token)
                .ConfigureAwait(false);

            LogHelper.Info($"[JsMigration] invite reply={reply?.Command ?? "none"}");

            if (JsMigrationInvitePolicy.WentUnanswered(reply?.Command))
            {
                // Analytics are sent with CancellationToken.None, so they are not tied to the
                // invite's timeout source.
                ControlObjects.API.SendTrackAnalytics(
                    new AnalyticsDataExcel(AnalyticsConstants.COM_JS_MIGRATION_INVITE_NO_REPLY, context),
                    CancellationToken.None);
            }
            else if (JsMigrationInvitePolicy.WasDisplayed(reply?.Command))
            {
                ControlObjects.API.SendTrackAnalytics(
                    new AnalyticsDataExcel(AnalyticsConstants.COM_JS_MIGRATION_INVITE_SHOWN, context),
                    CancellationToken.None);
            }

            if (JsMigrationInvitePolicy.AnalyticsEventFor(reply?.Command) is { } eventName)
            {
                ControlObjects.API.SendTrackAnalytics(new AnalyticsDataExcel(eventName, context),
                    CancellationToken.None);
            }

            if (JsMigrationInvitePolicy.OpensInstallGuide(reply?.Command))
            {
                OpenOfficeJsInstallPage();
            }
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(RequestJsMigrationInviteAsync));
        }
    }
    
    /// <summary>
    /// Shows the embedded-ranges reminder only when the personal config exists, its setting is "1"
    /// (the default when unset), at least one of the two feature flags is on, and the file has
    /// published items.
    /// </summary>
    private async Task HandlePublishItemWelcome(ICallContext context)
    {
        try
        {
            if (ControlObjects?.UI.AddinManager.PersonalConfigManager is not null)
            {
                IPersonalConfigManager personalConfig = ControlObjects.UI.AddinManager.PersonalConfigManager;
                string showPersonalConfig = personalConfig.GetValueOrDefault("dr_embedded_range_show_reminder", "1");
                bool hasFeatures = ControlObjects.UI.AddinManager.HasFeatureFlag("enable_connect_published_items") ||
                                   ControlObjects.UI.AddinManager.HasFeatureFlag("enable_published_item_new_design");

                if (showPersonalConfig == "1" && hasFeatures)
                {
                    bool? existsPublishItems = ControlObjects.PublishObjectData.HasPublishItems(context);
                    // Null means the answer is not known yet, so the metadata is updated and the
                    // question asked once more. A second null skips the reminder.
                    if (existsPublishItems == null)
                    {
                        ControlObjects.PublishObjectData.UpdateMetadata(context);
                        existsPublishItems = ControlObjects.PublishObjectData.HasPublishItems(context);
                    }

                    if (existsPublishItems != null && existsPublishItems.Value)
                    {
                        var model = new ElectronModel(Guid.NewGuid().ToString());
                        var res = await ControlObjects.ExternalAppAPI
                            .OpenEmbeddedRangesReminder(model, context.Cts.Token)
                            .ConfigureAwait(false);

                        // Resumes on the UI context before writing the personal config.
                        await ControlObjects.UI.SynchronizationContext;
                        
                        // A null reply stores "0", which stops later reminders. Otherwise the
                        // stored value follows ShowAgain.
                        string val = res is null ? "0" : (res.ShowAgain ? "1" : "0");
                        personalConfig.AddOrUpdate("dr_embedded_range_show_reminder", val);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(HandlePublishItemWelcome));
        }
    }

    /// <summary>
    /// Async void, gated by EnableEvents. DriveWorkbookOpen catches its own exceptions, so none
    /// reach Excel.
    /// </summary>
    private async void App_WorkbookOpen(Workbook wb)
    {
        if (!EnableEvents) return;
        await DriveWorkbookOpen(wb, reason: nameof(App_WorkbookOpen));
    }

    /// <summary>
    /// All tests ignore case. "Tools.XLAM" fails the .xlam test. .xla needs its own test because
    /// ".xlam" does not end with ".xla". Paths under xlstart and the Office store add-in paths are
    /// also rejected.
    /// </summary>
    public bool IsValidExcelFile(string fileName)
    {
        // xlstart is a special folder for Excel that contains the xlsm files of the not user opened/attahced files in Excel
        if (fileName.ContainsNoCase(@"\xlstart\")) return false;
        if (fileName.EndsNoCase(".xlam")) return false;
        if (fileName.EndsNoCase(".xla")) return false;
        if (fileName.ContainsNoCase("addins.store.office.com")) return false;
        return true;
    }

    /// <summary>
    /// Only the closed workbook's name is available here, so CurrentContext is called without a
    /// workbook. The file is dropped from the orphan cache, its server data is marked closed and
    /// the manager closes the file before the before-close event is raised.
    /// </summary>
    private void _wbClosedMonitor_WorkbookClosed(string wbFullName)
    {
        if (!EnableEvents) return;
        try
        {
            if (!IsValidExcelFile(wbFullName))
            {
                LogHelper.Info($"Application_WorkbookBeforeClose -> not supported file {wbFullName}");
                return;
            }

            OrphanSchemaCache.KnownDeletedSchemas.TryRemove(wbFullName, out _);
            ControlObjects.WP.GetOrCreateServerData(wbFullName).ReportOpen(isOpen: false);
            ControlObjects.AddinManager.CloseForFile(wbFullName);
            CtsHelpers.SafeCancelAndDispose(WorkbookCloseCts);
            WorkbookCloseCts = new CancellationTokenSource();
            using var cts = WorkbookCloseCts;
            var ctx = new CallContext(ControlObjects.WP.GetOrCreateServerData(wbFullName), ControlObjects.UI)
            {
                Cts = WorkbookCloseCts, RunningApp = AddinManager.CurrentContext(),
                AppEventSource = ApplicationEvents.Worksheet
            };
            ControlObjects.GlobalEventsPublisher.RaiseBeforeWorkbookClose(ctx);
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(_wbClosedMonitor_WorkbookClosed));
        }
        finally
        {
            LogHelper.Info($@"{nameof(_wbClosedMonitor_WorkbookClosed)} end");
        }
    }

    /// <summary>
    /// Only a successful save raises events. If the matching before-save was a save-as, FileSaveAs
    /// also gets the name from before the save; for example, Book1.xlsx saved as Report.xlsx uses
    /// Report's server data but passes the Book1 path. The finally block also runs for the early
    /// returns inside try.
    /// </summary>
    private void App_WorkbookAfterSave(Workbook Wb, bool Success)
    {
        if (!EnableEvents) return;
        try
        {
            var wbFullName = Wb.FullName;
            if (!IsValidExcelFile(wbFullName))
            {
                LogHelper.Info($"{nameof(App_WorkbookAfterSave)} -> not supported file {wbFullName}");
                return;
            }

            // failed event - no need raise an event
            if (!Success) return;

            CtsHelpers.SafeCancelAndDispose(ExcelAfterSaveCts);
            LogHelper.Info($"After save started");
            ExcelAfterSaveCts = new CancellationTokenSource();
            // Computed once and shared by both contexts.
            var runingApp = AddinManager.CurrentContext(Wb, wbFullName);
            using var cts = ExcelAfterSaveCts;
            var srvData = ControlObjects.WP.GetOrCreateServerData(wbFullName);
            srvData.ReportOpen(true); // mark report as open
            var ctx = new CallContext(srvData, ControlObjects.UI)
            {
                Cts = ExcelAfterSaveCts,
                RunningApp = runingApp,
                AppEventSource = ApplicationEvents.Server
            };

            ControlObjects.GlobalEventsPublisher.RaiseFileAfterSave(ctx);
            if (_isSavingAs && !string.IsNullOrWhiteSpace(_savingAsFileName))
            {
                LogHelper.Info($@"After save as -> need refresh for {wbFullName}");
                var ctx2 = new CallContext(srvData, ControlObjects.UI)
                {
                    Cts = ExcelAfterSaveCts,
                    RunningApp = runingApp,
                    AppEventSource = ApplicationEvents.Refresh
                };
                ControlObjects.GlobalEventsPublisher.RaiseFileSaveAs(ctx2, _savingAsFileName);
            }

            // The using still disposes the source at method end; clearing the field means a later
            // SafeCancelAndDispose gets null instead of this source.
            ExcelAfterSaveCts = null;
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(App_WorkbookAfterSave));
        }
        finally
        {
            _isSavingAs = false;
            _savingAsFileName = null;
            ControlObjects.UI.InvalidateRibbon();
        }
    }

    /// <summary>
    /// Records the save-as flag and the current name for App_WorkbookAfterSave. Cancel is never
    /// set, so this handler never blocks the save.
    /// </summary>
    private void App_WorkbookBeforeSave(Workbook Wb, bool SaveAsUI, ref bool Cancel)
    {
        if (!EnableEvents) return;
        try
        {
            _isSavingAs = SaveAsUI;
            _savingAsFileName = Wb.FullName;

            CtsHelpers.SafeCancelAndDispose(ExcelBeforeSaveCts);
            ExcelBeforeSaveCts = new CancellationTokenSource();
            var runingApp = AddinManager.CurrentContext(Wb, _savingAsFileName);
            using var cts = ExcelBeforeSaveCts;
            var ctx = new CallContext(ControlObjects.WP.GetOrCreateServerData(_savingAsFileName),
                ControlObjects.UI)
            {
                Cts = ExcelBeforeSaveCts, RunningApp = runingApp, AppEventSource = ApplicationEvents.Workbook
            };
            ControlObjects.GlobalEventsPublisher.RaiseFileBeforeSave(ctx);
            ExcelBeforeSaveCts = null;
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(nameof(App_WorkbookBeforeSave));
        }
    }

    /// <summary>
    /// Wraps the call so that a failure is only logged as a warning. The two adapters below only
    /// match the sheet and workbook event signatures.
    /// </summary>
    private void ForceInvalidateRibbon()
    {
        try
        {
            ControlObjects.UI.InvalidateRibbon();
        }
        catch (Exception ex)
        {
            ex.LogExceptionWarn(nameof(ForceInvalidateRibbon));
        }
    }

    private void OnSheetEventInvalidateRibbon(object sh)
    {
        ForceInvalidateRibbon();
    }

    private void OnWorkbookEventInvalidateRibbon(Workbook wb)
    {
        ForceInvalidateRibbon();
    }

    /// <summary>
    /// The direct cast throws for a sheet that is not a Worksheet; that exception is caught and
    /// logged as a warning. This source lives only in a local, so no other event can cancel it. It
    /// is disposed when the method returns.
    /// </summary>
    private void RibbonController_SheetSelectionChange(object Sh, Range Target)
    {
        if (!EnableEvents) return;
        try
        {
            var sh = (Worksheet)Sh;
            var wb = sh.TryGetParentWorkbook();
            var excelApp = wb.Application;
            var wbFullName = wb.FullName;
            using var cts = new CancellationTokenSource();
            var srvData = ControlObjects.WP.GetOrCreateServerData(wbFullName);
            srvData.ReportOpen(true); // mark report as open
            var ctx = new CallContext(srvData, ControlObjects.UI)
            {
                Cts = cts,
                RunningApp = AddinManager.CurrentContext(wb, sh, excelApp.ActiveCell, wbFullName),
                Param = Target,
                AppEventSource = ApplicationEvents.Worksheet
            };
            ControlObjects.GlobalEventsPublisher.RaiseWorksheetSelectionChange(ctx);
        }
        catch (Exception ex)
        {
            ex.LogExceptionWarn(nameof(RibbonController_SheetSelectionChange));
        }
    }

    /// <summary>
    /// Runs the same bootstrap again, typically once a login has made IsLoggedIn true.
    /// </summary>
    public void RetryBootstrapAfterLogin()
    {
        BootstrapAlreadyOpenWorkbooks();
    }

    /// <summary>
    /// Runs only when enabled and logged in; a null AddinManager counts as not logged in. It skips
    /// workbooks with no valid name, unsaved ones (empty Path), versioned ones and ones already
    /// claimed. For each remaining workbook, DriveWorkbookOpen is started without waiting for it.
    /// </summary>
    private void BootstrapAlreadyOpenWorkbooks()
    {
        var bootstrapEnabled = BootstrapOpenWorkbooksOnInit
                               ?? OpenBootstrapFeatureFlags.IsBootstrapOpenWorkbooksEnabled;
        if (!bootstrapEnabled)
        {
            return;
        }

        if (AddinManager?.IsLoggedIn() != true)
        {
            return;
        }
        
        try
        {
            // An exception while enumerating stops the rest of the loop and is logged as a
            // warning.
            foreach (Workbook wb in Application.Workbooks)
            {
                var wbFullName = wb?.FullName;
                if (wbFullName.IsNullOrWhiteSpace() || !IsValidExcelFile(wbFullName))
                {
                    continue;
                }
                if (wb.Path.IsNullOrWhiteSpace())
                {
                    // unsaved workbook -> skip
                    continue;
                }

                if (ControlObjects.WP.IsVersioned(wbFullName))
                {
                    continue;
                }
                
                if (!_bootstrappedByPath.TryAdd(wbFullName, true))
                {
                    continue;
                }

                var claimedPath = wbFullName;
                // After the open, the continuation keeps the claim only if the file has become
                // versioned. Otherwise it frees the path, so a later RetryBootstrapAfterLogin can
                // drive that workbook again.
                _ = DriveWorkbookOpen(wb, reason: "startup-bootstrap")
                    .ContinueWith(t =>
                    {
                        // Release the claim unless the file is versioned, so a later open can retry.
                        if (!ControlObjects.WP.IsVersioned(claimedPath))
                        {
                            _bootstrappedByPath.TryRemove(claimedPath, out _);
                        }
                    }, TaskScheduler.Default);
            }
        }
        catch (Exception ex)
        {
            ex.LogExceptionWarn(nameof(BootstrapAlreadyOpenWorkbooks));
        }
    }

    /// <summary>
    /// Cancels and disposes the per-file open sources and the trigger-refresh, after-save and
    /// before-save sources. It then detaches the close monitor's handler and disposes the monitor.
    /// Errors from the monitor step are logged.
    /// </summary>
    public void End()
    {
        foreach (var c in ExcelOpenCts.Values)
        {
            CtsHelpers.SafeCancelAndDispose(c);
        }

        CtsHelpers.SafeCancelAndDispose(ExcelTriggerRefreshCts);

        CtsHelpers.SafeCancelAndDispose(ExcelAfterSaveCts);

        CtsHelpers.SafeCancelAndDispose(ExcelBeforeSaveCts);
        try
        {
            _wbClosedMonitor.WorkbookClosed -= _wbClosedMonitor_WorkbookClosed;
            _wbClosedMonitor.Dispose();
            _wbClosedMonitor = null;
        }
        catch (Exception ex)
        {
            ex.LogExceptionError($"[{(GetType().Name)}][End] - Error disposing");
        }
    }
}
