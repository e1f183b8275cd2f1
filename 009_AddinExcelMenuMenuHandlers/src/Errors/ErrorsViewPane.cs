/*
 * Implements the "show_data_errors" menu command: it shows or hides a task pane of data errors and
 * draws the button's icon, label and tooltip from per-severity counts for the current file. Init
 * creates one errors handler, shared with every pane control, and subscribes to refresh-end
 * events; End unsubscribes. After each refresh it yields to the UI thread, waits for any running
 * UI operation, and then works on a cloned context. There it decides whether to open the pane and
 * whether to start resolving missing functions, detaching the pane from error-change notifications
 * until it finishes.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinMenu.MenuHandlers;
using AddinExcelMenu.MenuHandlers.Errors.Abstracts;
using AddinExcelMenu.MenuHandlers.Errors.Services;
using AddinExcelMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AddinAPI;

namespace AddinExcelMenu.MenuHandlers.Errors
{
    [MenuHandlerAttribute(Names = new[] { "show_data_errors" })]
    public class ErrorsViewPane : MenuPaneBase
    {
        private readonly string PANE_NAME = "Errors && Notification";
        // Assigned in Init, so Init must run before CreateUserControl or the refresh check uses
        // it.
        private IErrorsHandler _errorsHandler;
        // Polling step and cap for WaitForUiOperationToEnd: at most 60000 / 100 = 600 delays
        // before it continues anyway.
        private const int OperationWaitStepMs = 100;
        private const int OperationWaitMaxMs = 60000;

        protected override string PaneName => PANE_NAME;

        protected override object CreateUserControl(ICallContext cntx)
        {
            return new ErrorsUserControl(_errorsHandler) { Ctrl = Ctrl, File = cntx.FilePath };
        }

        public override void Init()
        {
            base.Init();
            _errorsHandler = new ErrorsHandler(Ctrl);
            // Paired with the unsubscribe in End, so the refresh check stops once the command
            // ends.
            Ctrl.GlobalEvents.RefreshEnded += GlobalEvents_RefreshEnded;
        }

        // Event handlers return void, so this awaits the task-returning worker, whose try block
        // catches and logs failures.
        private async void GlobalEvents_RefreshEnded(ICallContext context, bool uiTriggered)
        {
            await CheckErrorsAfterRefresh(context, uiTriggered);
        }

        private async Task CheckErrorsAfterRefresh(ICallContext context, bool uiTriggered)
        {
            bool showErrorsPane;
            DataErrors allErrors;

            // A null context passes null here; a skipped refresh returns before any UI work or
            // waiting.
            if (ErrorsPaneAfterRefresh.IsSkipped(context?.Param))
                return;

            // Yields once to the UI thread so the check runs after work already queued there, then
            // polls until any UI operation ends.
            await PostToUi();
            await WaitForUiOperationToEnd();

            var total = new Stopwatch();
            total.Start();
            ICallContext childContext = null;
            ErrorsUserControl pane = null;
            try
            {
                // The clone gets its own cancellation source, which the finally block disposes.
                childContext = CallContext.CloneWithNewToken(context);
                // The per-document setting decides whether the pane is fetched and refreshed at
                // all.
                showErrorsPane = Ctrl.DataStorage.IsShowErrorsPaneOnRefresh(childContext.RunningApp.Document);
                if (showErrorsPane)
                {
                    pane = GetTaskPaneUserControl(childContext) as ErrorsUserControl;
                    pane?.OnAfterRefresh(childContext);
                    // Stops the pane reacting to error changes while the check runs; the finally
                    // block re-registers it even after an exception.
                    pane?.UnregisterFromErrorChanges();
                }
                // Only ERROR-severity entries lead further; warnings or notifications alone end
                // the check here.
                if (AddinManager.DataErrorsAPI.CountForFileBySeverity(childContext.FilePath, DataErrorSeverity.ERROR) > 0)
                {
                    allErrors = Ctrl.DataErrorsAPI.Get(childContext.FilePath);
                    var missingFunctionErrors = allErrors.GetByManyTypes(new List<DataErrorType>()
                    {
                        DataErrorType.MissingFunction
                    });

                    // Send blocks until the delegate has run on the UI thread, so the pane is
                    // opened before any missing-function resolution starts.
                    childContext.UI.SynchronizationContext.Send(c =>
                    {
                        var ctx = c as ICallContext;
                        if (ErrorsPaneAfterRefresh.ShouldOpen(showErrorsPane, allErrors.Values))
                            ShowHidePane(ctx, true);
                    }, childContext);
                    await childContext.UI.SynchronizationContext;

                    // Only the first missing-function entry's value is handed to the handler, with
                    // true as its last argument.
                    if (ErrorsPaneAfterRefresh.ShouldResolveMissingFunctions(uiTriggered, missingFunctionErrors.Count(), Ctrl.UI.IsRunningOperation))
                    {
                        await _errorsHandler.DoMissingFunctionsOperation(
                            childContext, missingFunctionErrors.First().Value, true);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(CheckErrorsAfterRefresh));
            }
            finally
            {
                pane?.RegisterToErrorsChanges();
                childContext?.Cts?.Dispose();
                total.Stop();
                LogHelper.Info($"Checking Errors post refresh done. elapsedMs={total.ElapsedMilliseconds}");
            }
        }

        private async Task PostToUi()
        {
            SynchronizationContext sc = Ctrl.UI.SynchronizationContext;

            if (sc != null)
            {
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside the posted callback; the task completes only once the UI thread has
                // processed this post.
                var posted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                sc.Post(_ => posted.TrySetResult(true), null);
                await posted.Task;
                await sc;
            }
        }

        private async Task WaitForUiOperationToEnd()
        {
            var waited = 0;
            // Example: if the operation ends after 250 ms, the loop runs three times and waited
            // becomes 300; if it never ends, the loop stops at 60000 and the method continues
            // anyway.
            while (Ctrl.UI.IsRunningOperation && waited < OperationWaitMaxMs)
            {
                await Task.Delay(OperationWaitStepMs);
                waited += OperationWaitStepMs;
            }

            // If no wait happened, there is no second post to the UI thread.
            if (waited > 0)
            {
                await PostToUi();
            }
        }

        public override void End()
        {
            base.End();
            Ctrl.GlobalEvents.RefreshEnded -= GlobalEvents_RefreshEnded;
        }

        public override async Task Do(ICallContext context)
        {
            // Does nothing while a run or load is in progress.
            if (IsRunningOrLoading(context))
                return;

            try
            {
                SendTrackAnalytics(context, AnalyticsConstants.SHOW_ERRORS_PANE);

                // Send runs the toggle synchronously on the UI thread; any exception here is shown
                // as an alert that includes the exception text.
                context.UI.SynchronizationContext.Send(ctx => ShowHidePane(ctx as ICallContext), context);
            }
            catch (Exception e)
            {
                Ctrl.Alerts.ErrorMessage("ErrorsViewPane:" + e);
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            //AB38709 - There is no active sheet if no file is opened
            if (context.File == null) return null;

            // Icon priority: any ERROR gives the error icon, otherwise any warning or notification
            // gives the notification icon, otherwise the no-alert icon.
            return AddinManager.DataErrorsAPI.CountForFileBySeverity(context.FilePath, DataErrorSeverity.ERROR) > 0 ? Resources.AlertError_32x32 :
                NotificationCount(context.FilePath) > 0 ? Resources.AlertNotification_32x32 : Resources.AlertNoAlert_32x32;
        }

        // Warnings are counted together with notifications.
        private int NotificationCount(string filePath) => AddinManager.DataErrorsAPI.CountForFileBySeverity(filePath, DataErrorSeverity.NOTIFICATION)
                                                        + AddinManager.DataErrorsAPI.CountForFileBySeverity(filePath, DataErrorSeverity.WARNING);

        public override string GetLabel(ICallContext context)
        {
            //AB38709 - There is no active sheet if no file is opened
            if (context.File == null) return "";

            // The label uses the count over all severities, not only errors.
            return AddinManager.DataErrorsAPI.CountForFile(context.FilePath) > 0 ? Ctrl.RM.GetString("DataErrorsTooltip") : Ctrl.RM.GetString("NoErrorsTooltip");
        }

        public override string GetToolTip(ICallContext context)
        {
            //AB38709 - There is no active sheet if no file is opened
            if (context.File == null) return "";

            if (AddinManager.DataErrorsAPI.CountForFile(context.FilePath) < 1)
            {
                return Ctrl.RM.GetString("NoErrorsTooltip");
            }

            // Example: 2 errors and 1 warning give "2 <ErrorName>s" and " 1 <NotificationName>".
            // The leading space is added only when both parts are non-empty, and the two parts
            // fill the two slots of the FileHasErrors format.
            var errorCount = AddinManager.DataErrorsAPI.CountForFileBySeverity(context.FilePath, DataErrorSeverity.ERROR);
            var errorString = errorCount > 0 ? FormatPlural(Ctrl.RM.GetString("ErrorName"), errorCount) : string.Empty;
            var notificationCount = NotificationCount(context.FilePath);

            var notificationString = notificationCount > 0 ? FormatPlural(Ctrl.RM.GetString("NotificationName"), notificationCount) : string.Empty;
            if (!CollectionUtils.IsNullOrEmpty(errorString) && !CollectionUtils.IsNullOrEmpty(notificationString))
            {
                notificationString = " " + notificationString;
            }

            return string.Format(Ctrl.RM.GetString("FileHasErrors"), errorString, notificationString);
        }

        private string FormatPlural(string txt, int c)
        {
            // Pluralises by appending "s": 1 gives "1 x", 3 gives "3 xs"; callers pass only
            // positive counts.
            var word = c == 1 ? $"{c} {txt}" : $"{c} {txt}s";
            return word;
        }

        public override bool IsEnabled(ICallContext context)
        {
            // Disabled while running or loading, or when the file fails IsValidFile.
            return !IsRunningOrLoading(context) && IsValidFile(context);
        }

        public override bool IsVisible(ICallContext context)
        {
            //AB38709 - There is no active sheet if no file is opened
            if (context.File == null) return false;

            return true;
        }
    }
}
