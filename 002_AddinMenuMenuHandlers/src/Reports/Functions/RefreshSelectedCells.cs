/*
 * Refreshes the data behind the function cells in the current selection and reports the outcome.
 * Do checks that the add-in is idle, sends analytics, intersects the selection with the used
 * range, opens a UI operation and moves onto the UI synchronization context before touching Excel.
 * It then maps the selected cells to widgets, merges each widget's drill-down test queries into
 * one query set per widget, and fetches partial data widget by widget while collecting failures.
 * AgentResult turns the requested and failed widgets into the agent's result, and the finally
 * block always closes the UI operation opened inside the try.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AddinAPI;
using AddinAPI.CommonTasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using ExcelExtensions;
using Talvezo.DotNet.ServerModels;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    /// <summary>
    /// Refreshes (fetches fresh data for) the function cells in the current selection of the
    /// active worksheet, without clearing the cells first. When called by an agent, the outcome
    /// is reported back as the agent's result.
    /// </summary>
    [MenuHandler(Names = new[] { "refresh_selected_cells_ribbon", "refresh_selected_cells_menu", "refresh_selected_cells_table_menu", "refresh_selected_cells_page_preview_menu", "refresh_selected_cells_ribbon_connect" })]
    public class RefreshSelectedCells : ReportBase
    {
        // Error texts placed in the agent result's error field when the refresh stops early or
        // some fetches do not complete.
        internal const string BusyError = "the add-in is busy (refreshing or loading); retry shortly";
        internal const string NothingToRefreshError = "no Talvezo function cells in the selection";
        internal const string CancelledError = "the refresh was cancelled";
        internal const string IncompleteError = "refreshing the selected cells did not complete";

        /// <summary>
        /// Per-widget preparation applied to every selected widget before its data is fetched.
        /// Clears the widget's request data queries and its missing-values cache; for page
        /// previews, additionally clears the persisted metric error code.
        /// </summary>
        internal static void PrepareForCapture(Widget widget)
        {
            // Runs inside Do's first loop, so all clearing happens before any fetch; a widget with
            // several selected cells is simply cleared more than once.
            widget.RequestDataQueries.Clear();
            widget.ClientKeyToMissingValues.Clear();
            if (widget.Kind == WidgetKind.pagePreview)
            {
                widget.MetricErrorCode = null;
            }
        }

        public override async Task Do(ICallContext context)
        {
            // This check sits before the try, so a busy add-in returns without reaching the
            // finally block's EndOperation.
            if (IsRunningOrLoading(context))
            {
                ReportToAgent(context, new { success = false, error = BusyError });
                return;
            }

            try
            {
                AnalyticsData analytics = Analytics(context);
                Ctrl.API.SendTrackAnalytics(analytics, context.Cts.Token);
                Application app = context.RunningApp.App.AsExcelApp();
                // Limiting the selection to the used range drops empty rows and columns; a
                // selection lying wholly outside it counts as nothing to refresh.
                Range selectedCells = app.SelectionIntersectWithUsedRange();
                if (selectedCells.IsNullOrEmpty())
                {
                    ReportToAgent(context, new { success = false, error = NothingToRefreshError });
                    return;
                }

                // Capture the selection address up front for the agent result.
                string resultAddress = context.Agent != null ? selectedCells.TryGetAddress() : null;

                // ConfigureAwait(false) may resume off the UI thread, so the next await returns to
                // the UI synchronization context before any Excel interop call below.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, "Refreshing...").ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                var functionsCore = Ctrl.AddinTasks.GetRelevantCellsAcrossSheets(context, app, selectedCells, 1, true, true);

                // Cancellation is checked here, before each cell and before each widget fetch;
                // every early exit still reaches EndOperation.
                if (context.Cts.IsCancellationRequested)
                {
                    LogHelper.Info("The request was cancelled.");
                    ReportToAgent(context, new { success = false, error = CancelledError });
                    return;
                }

                if (functionsCore.UniqueWidgets.IsNullOrEmpty())
                {
                    LogHelper.Info("No widget found for refreshSelectedCells.");
                    ReportToAgent(context, new { success = false, error = NothingToRefreshError });
                    return;
                }

                Dictionary<Widget, FunctionDataQueries> widgetsQuery = new Dictionary<Widget, FunctionDataQueries>();

                // Each entry pairs one cell with its widget, so the same widget can come up for
                // several cells.
                foreach (CellSelection cellInfo in functionsCore)
                {
                    var widget = cellInfo.Widget;

                    PrepareForCapture(widget);

                    LogHelper.Info($"RefreshSelectedCells for widget {widget.Key}, cell {cellInfo.Cell.TryGetAddress()}");

                    if (context.Cts.IsCancellationRequested)
                    {
                        ReportToAgent(context, new { success = false, error = CancelledError });
                        return;
                    }

                    var drillDownParams = new BuildDrillDownParams(widget, Ctrl.Functions)
                    {
                        Cells = new List<Range> { cellInfo.Cell }
                    };
                    // Run is waited on through Result; when it yields false the cell is skipped,
                    // and its widget is only queried if another of its cells passes.
                    var canShowDrillDown = drillDownParams.Run(context).Result;
                    if (!canShowDrillDown)
                    {
                        LogHelper.Warn($@"No valid cells found for drill down.
Drill down is available on {Ctrl.Functions.DataFormulaNew} formulas or SUM formulas referencing to {Ctrl.Functions.DataFormulaNew} formulas.");
                        continue;
                    }

                    // One FunctionDataQueries per widget gathers the test queries of all that
                    // widget's valid cells.
                    if (!widgetsQuery.ContainsKey(widget))
                    {
                        widgetsQuery[widget] = new FunctionDataQueries();
                    }

                    foreach (var testQueryKey in drillDownParams.TestQueries.Keys)
                    {
                        widgetsQuery[widget].AddFromOther(testQueryKey, drillDownParams.TestQueries[testQueryKey].Fields, "", drillDownParams.TestQueries[testQueryKey].AggType);
                    }
                }

                LogHelper.Info($"RefreshSelectedCells widget count={widgetsQuery.Count}");
                List<Widget> failedWidgets = new List<Widget>();
                // Widgets are fetched one after another; a failed fetch is recorded and the loop
                // goes on to the next widget.
                foreach (var widget in widgetsQuery.Keys)
                {
                    if (context.Cts.IsCancellationRequested)
                    {
                        ReportToAgent(context, new { success = false, error = CancelledError });
                        return;
                    }

                    LogHelper.Info(FetchLogLine(widget));

                    var relevantCells = functionsCore.CellsForWidget(widget);
                    // The fetch is limited to this widget's cells within the selection, and a
                    // false result marks the widget as incomplete.
                    if (await Ctrl.WP.GetFunctionPartialData(context, widget, widgetsQuery[widget], analytics, relevantCells) == false)
                    {
                        failedWidgets.Add(widget);
                    }
                }

                // The dictionary is empty when no selected cell passed the drill-down check, which
                // counts as nothing to refresh.
                if (widgetsQuery.Count == 0)
                {
                    ReportToAgent(context, new { success = false, error = NothingToRefreshError });
                }
                else
                {
                    ReportToAgent(context, AgentResult(resultAddress, widgetsQuery, failedWidgets));
                }
            }
            catch (Exception ex)
            {
                // An agent gets only the exception type name in its result, while the full details
                // go to the log; a user call shows the message in an alert.
                if (context.Agent != null)
                {
                    LogHelper.Warn($@"RefreshSelectedCells failed - {ex.GetType().Name} StackTrace={ex.StackTrace}");
                    ExceptionUtils.LogExceptionDebug(ex, "RefreshSelectedCells failed");
                    context.Agent.Result = new { success = false, error = $"refreshing the selected cells failed ({ex.GetType().Name})" };
                }
                else
                {
                    Ctrl.Alerts.ErrorMessage(ex.Message);
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early returns and the exception
                // path.
                Ctrl.UI.EndOperation();
            }
        }

        /// <summary>
        /// The agent result: success with the address when every requested widget's data was
        /// fetched; otherwise an error carrying the failure details of the requested widgets plus
        /// a note listing the widgets whose fetch did not complete.
        /// </summary>
        internal static object AgentResult(string address,
                                           IReadOnlyDictionary<Widget, FunctionDataQueries> requested,
                                           IReadOnlyCollection<Widget> incomplete = null)
        {
            // A null detail means no failure was described; it stays null unless incomplete
            // widgets add a note, and only then is success returned.
            var detail = FunctionFetchFailures.Describe(requested?.Keys, widget =>
                requested.TryGetValue(widget, out var queries) && queries != null
                    ? (IEnumerable<string>)queries.Keys
                    : Array.Empty<string>());

            if (incomplete != null && incomplete.Count > 0)
            {
                // Null widgets are dropped and names are deduplicated and sorted ignoring case, so
                // the list is stable between runs.
                var names = incomplete
                    .Where(w => w != null)
                    .Select(FunctionFetchFailures.DisplayName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Only 20 names are listed; with 23 distinct names the first 20 appear followed by
                // " (+3 more)".
                var list = string.Join(", ", names.Take(20));
                var tail = names.Count > 20 ? $" (+{names.Count - 20} more)" : "";
                var note = $"{IncompleteError} for {names.Count} DR function(s), whose cells may still show their "
                           + $"earlier values: {list}{tail}.";
                // The incomplete note comes before any failure detail from Describe, joined by a
                // single space.
                detail = detail == null ? note : $"{note} {detail}";
            }

            if (detail != null)
            {
                return new { success = false, address, error = detail };
            }

            // Reached only when Describe gave no detail and no widget was incomplete.
            return new { success = true, address };
        }

        /// <summary>
        /// One log line per fetched widget, naming its schema id.
        /// </summary>
        internal static string FetchLogLine(Widget widget)
            => $"RefreshSelectedCells try get for schemaId={widget.SafeSchemaId()}";

        // A no-op when the call has no context or no agent, so Do can report unconditionally.
        private static void ReportToAgent(ICallContext context, object result)
        {
            if (context?.Agent != null)
            {
                context.Agent.Result = result;
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            // The button has no image.
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshSelectedButton");
        }

        public override bool IsVisible(ICallContext context)
        {
            // The handler is shown only while the add-in runs in the new functions mode.
            return Ctrl.WP.IsNewFunctionsMode(context);
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            // The role decides which analytics event name is used, and analytics from the base
            // class take precedence when it returns any.
            string analyticsName = IsVisibleByRole() ? AnalyticsConstants.REFRESH_SELECTED_CELLS : AnalyticsConstants.REFRESH_SELECTED_CELLS_CONNECT;
            return base.Analytics(context) ?? new AnalyticsDataExcel(analyticsName, context);
        }
    }
}
