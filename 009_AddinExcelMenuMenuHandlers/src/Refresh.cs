/*
 * Runs data refreshes for a workbook, either from one of several ribbon and menu controls or
 * automatically after a file opens or its refresh trigger changes. Init hooks the two global
 * events once, and their handlers post DoReloadData onto the UI synchronization context with the
 * document as state. Do is the command path: it refreshes schemas when Reload or a full refresh is
 * needed, then tables and functions, and for agent callers builds a result object. Each path wraps
 * its work in BeginOperation, with EndOperation in a finally. ValidateCalculationMode may ask the
 * user to switch calculation to automatic.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinExcelMenu.MenuHandlers
{
    /// <summary>
    /// One handler type answers all five control names, so every one of these controls runs the
    /// same Do, label and calculation-mode check.
    /// </summary>
    [MenuHandler(Names = new[] { "refresh_ribbon", "refresh_menu", "refresh_page_preview_menu", "refresh_table_menu", "refresh_split_button" })]
    public class Refresh : RefreshBase
    {
        // Both constants are public and are concatenated into the agent error text built in Do.
        public const string IncompleteError = "the refresh did not complete";
        public const string PossiblyStaleFailuresLabel = "Failures recorded so far (some may be from an earlier refresh):";

        // Static, so the flag is shared by every instance and subclass such as RefreshSideButton:
        // the two handlers are attached once, bound to whichever instance called Init first.
        private static bool _isInit;

        public override void Init()
        {
            if (_isInit)
                return;

            // Without the flag, each Init call would add another subscription and each event would
            // then start one more refresh.
            Ctrl.GlobalEvents.FileAfterOpen += GlobalEvents_FileAfterOpen;
            Ctrl.GlobalEvents.FileRefreshTriggerChanged += GlobalEvents_FileRefreshTriggerChanged;
            _isInit = true;
        }

        private void GlobalEvents_FileRefreshTriggerChanged(ICallContext context, string name)
        {
            // Post takes a void callback, so this async lambda is fire-and-forget; the try/catch
            // inside is the only place its exceptions are caught and logged.
            Ctrl.UI.SynchronizationContext.Post(async state =>
            {
                try
                {
                    await DoReloadData(AppExtensions.AsWorkbook(state));
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "SynchronizationContext.Post -> GlobalEvents_FileRefreshTriggerChanged", null, true);
                }
            }, context.RunningApp.Document);
        }

        private void GlobalEvents_FileAfterOpen(ICallContext context)
        {
            // The check is against true, so both false and no stored value skip the automatic
            // refresh.
            var refreshOnOpen = Ctrl.DataStorage.IsRefreshDataOnOpen(context.RunningApp.Document);
            if (refreshOnOpen != true)
                return;

            // Opens that come from a reload event are skipped, so a reload does not start a second
            // refresh.
            if (context.AppEventSource == ApplicationEvents.Reload)
                return;

            Ctrl.UI.SynchronizationContext.Post(async state =>
            {
                try
                {
                    LogHelper.Info("Post->GlobalEvents_FileAfterOpen");
                    await DoReloadData(AppExtensions.AsWorkbook(state));
                    LogHelper.Info("End Post->GlobalEvents_FileAfterOpen");
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "SynchronizationContext.Post -> DoReloadData", null, true);
                }
            }, context.RunningApp.Document);
        }

        // Automatic refresh used by both event handlers: it logs exceptions and does not rethrow
        // them, and it never refreshes schemas, unlike Do.
        protected async Task<bool> DoReloadData(_Workbook wb)
        {
            try
            {
                try
                {
                    var context = Ctrl.MenuManager.CallingContextFromDocument(wb);
                    try
                    {
                        // If reading the date-tag setting fails, the error is logged and the
                        // refresh continues without setting this flag.
                        context.CallParams.UseDateTagAsTableFilter = Ctrl.DataStorage.IsDateTagTableFilter(context.RunningApp.Document);
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, "DoReloadData->IsDateTagTableFilter", null, true);
                    }

                    // Disposes the context's cancellation source once this refresh ends, whether
                    // it finishes or throws.
                    using (context.Cts)
                    {
                        // The operation starts with ConfigureAwait(false), so the next line awaits
                        // the UI synchronization context so that the label update and refresh run
                        // from there.
                        await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("RefreshData"), false, null).ConfigureAwait(false);
                        await Ctrl.UI.SynchronizationContext;

                        if (Ctrl.WP.IsNewFunctionsMode(context))
                        {
                            Ctrl.UI.SetLabelText(Ctrl.RM.GetString("RefreshData"));
                            await Ctrl.WP.RefreshTablesAndFunctions(context, null).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "GlobalEvents_FileAfterOpen", null, true);
                }
            }
            finally
            {
                // Runs even if the context lookup or BeginOperation threw, so EndOperation can be
                // called without a matching begin.
                Ctrl.UI.EndOperation();
            }

            return false;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshButton");
        }

        // Subclasses return true to make Do refresh schemas every time, not only when a full
        // refresh is needed.
        protected virtual bool Reload => false;

        public override bool DoValidateCalculationMode => true;

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("OnButtonRefresh Tables + Full -> Begin");
            // While another refresh or load is running, agent callers get a failure result, while
            // UI callers just return.
            if (IsRunningOrLoading(context))
            {
                if (context.Agent != null)
                    context.Agent.Result = new { Success = false, Error = "the add-in is busy (refreshing or loading); retry shortly", Data = new object[0] };
                return;
            }

            try
            {
                try
                {
                    context.AppEventSource = ApplicationEvents.Refresh;
                    await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("RefreshData"), false, context).ConfigureAwait(false);
                    await Ctrl.UI.SynchronizationContext;

                    LogHelper.Info("OnButtonRefresh Tables + Full -> " + context.FilePath);
                    // After a schema refresh, ManageDataErrors is turned off for the rest of this
                    // call's table and function refresh.
                    if (Reload || Ctrl.WP.IsFullRefreshNeeded(context))
                    {
                        LogHelper.Info("OnButtonRefresh -> RefreshSchemas -> " + context.FilePath);
                        Ctrl.UI.SetLabelText(Ctrl.RM.GetString("ReloadFile"));
                        await Ctrl.WP.RefreshSchemas(context, new AnalyticsDataExcel(AnalyticsConstants.REPORT_REFRESH, context));
                        context.CallParams.ManageDataErrors = false;
                    }

                    // Starts as true, so outside new-functions mode only the recorded widget
                    // failures decide the agent result.
                    var completed = true;
                    if (Ctrl.WP.IsNewFunctionsMode(context))
                    {
                        Ctrl.UI.SetLabelText(Ctrl.RM.GetString("RefreshData"));
                        completed = await Ctrl.WP.RefreshTablesAndFunctions(context, Analytics(context));
                    }

                    if (context.Agent != null)
                    {
                        // A null description counts as no failures; the widget lookup is
                        // null-safe, so missing widgets also give success.
                        var failures = FunctionFetchFailures.Describe(Ctrl.WP.Widgets?.For(context)?.Values);
                        if (!completed)
                        {
                            var incomplete = IncompleteError + " (it was cancelled, the session ended, or it hit an error); cells may still show their earlier values.";
                            // For example, with failures "X" the error reads the incomplete
                            // message, then PossiblyStaleFailuresLabel, then "X"; with no
                            // failures, it is the incomplete message alone.
                            failures = failures == null ? incomplete : incomplete + " " + PossiblyStaleFailuresLabel + " " + failures;
                        }

                        context.Agent.Result = failures != null
                            ? (object)new { Success = false, Error = failures, Data = new object[0] }
                            : new { Success = true, Data = new object[0] };
                    }
                }
                catch (Exception ex)
                {
                    // Agent callers get only the exception type name in the result; interactive
                    // callers see an alert built from the logged error.
                    if (context.Agent != null)
                    {
                        LogHelper.Error("OnButtonRefresh failed - " + ex.GetType().Name + " StackTrace=" + ex.StackTrace);
                        ExceptionUtils.LogExceptionDebug(ex, "OnButtonRefresh failed", null, false);
                        context.Agent.Result = new { Success = false, Error = "the refresh failed (" + ex.GetType().Name + ")", Data = new object[0] };
                    }
                    else
                    {
                        Ctrl.Alerts.ErrorMessage(ExceptionUtils.LogExceptionError(ex, "OnButtonRefresh", null, true), false, null, null, null);
                    }
                }
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }

            LogHelper.Info("OnButtonRefresh Tables + Full -> End");
        }

        public override bool IsVisible(ICallContext context) => true;

        // Returns false to stop the refresh. It returns true when checking is off, calculation is
        // already automatic, or no function widgets exist. With no new table widgets for this
        // file, OK switches to automatic. Otherwise Yes switches, No continues in the current
        // mode, and Cancel stops.
        protected override bool ValidateCalculationMode(ICallContext context)
        {
            if (!DoValidateCalculationMode)
                return true;

            if (Ctrl.WP.IsAutoCalculateMode(context))
                return true;

            if (!Ctrl.WP.Widgets.For(context).AllFunctionWidgetIds.Any())
                return true;

            if (!Ctrl.WP.Widgets.For(context).GetNewTableWidgetsByFileName(context.FilePath).Any())
            {
                if (MessageBox.Show(Ctrl.RM.GetString("ExcelCalculationsSetToAuto"), Ctrl.RM.GetString("AppTitle"), MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == DialogResult.Cancel)
                {
                    // The ribbon is redrawn on cancel so its controls show the current state
                    // again.
                    Ctrl.UI.InvalidateRibbon();
                    return false;
                }

                // The last refresh summary is passed when present; the null-conditional chain
                // passes null if any part is missing.
                Ctrl.CalculationModeSwitcher.SwitchToAutomaticMode(context, Ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, "Refresh.ValidateCalculationMode");
                return true;
            }

            var result = MessageBox.Show(Ctrl.RM.GetString("ExcelCalculationsSetToMix"), Ctrl.RM.GetString("AppTitle"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Asterisk);
            if (result == DialogResult.Cancel)
            {
                Ctrl.UI.InvalidateRibbon();
                return false;
            }

            if (result == DialogResult.Yes)
                Ctrl.CalculationModeSwitcher.SwitchToAutomaticMode(context, Ctrl?.PerformanceManager?.GetLastSummary(context)?.Refresh, "Refresh.ValidateCalculationMode");

            return true;
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            // A non-null value from the base class wins; the role check only chooses the fallback
            // section.
            var section = IsVisibleByRole() ? AnalyticsConstants.REFRESH_TABLES_FUNCTIONS_DATA : AnalyticsConstants.REFRESH_TABLES_FUNCTIONS_DATA_CONNECT;
            return base.Analytics(context) ?? new AnalyticsDataExcel(section, context);
        }
    }
}
