/*
 * Runs a drill-down for the current Excel selection and draws the returned detail data into the
 * workbook. Do first checks the selection, clears earlier drill entries for the selected cells,
 * builds a widget list and a shared DrillDownContext, and lets the target template be changed. It
 * then builds drill parameters for each cell and groups them by metric query or function drill id.
 * Next it fetches each group from the server: a failure stops the loop, and error data switches to
 * a CSV download. The collected models are then merged, rendered, and followed by operand tabs. A
 * finally block restores Excel events and recalculation, ends the UI operation and logs the
 * performance summary on every exit.
 */
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.Utils.Json;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Talvezo.DotNet.ServerModels;
using Talvezo.DotNet.Utils.IO;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.DrillDown
{
    public abstract partial class DrillDownBase : MenuHandlerBase
    {
        /// <summary>
        /// Guard clauses and early returns inside the try still pass through the finally block, so
        /// Excel events are re-enabled and the UI operation is ended even when no drill-down was
        /// drawn.
        /// </summary>
        public override async Task Do(ICallContext context)
        {
            if (IsRunningOrLoading(context))
                return;

            // The performance summary may be null, so every later timing call uses
            // null-conditional access or an explicit null check.
            DrillDownPerformanceSummary p = Ctrl.PerformanceManager.DrillDownStarted(context);
            // Set only once drawing begins; the finally block reads it to decide whether
            // recalculation must be restored.
            bool recalcSuppressedForDraw = false;
            try
            {
                // The workbook is captured before any await and is later handed to RenderData and
                // RenderOperandTab.
                var workbook = context.RunningApp.Document.AsWorkbook();

                // The analytics object is passed to the first drill request only; it is set to
                // null after the first group is fetched.
                AnalyticsData analytics = Analytics(context);

                Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);

                if (p != null)
                {
                    p.ActionName = analytics?.Action;
                    p.Start();
                }

                // Holds the latest user-facing failure text from drillDownFailures, appended to
                // the final no-records message so the user sees why cells were skipped.
                string shownDrillDownMessage = null;

                LogHelper.Info("Do->DrillDown");

                Application app = context.RunningApp.App.AsExcelApp();

                // Events stay off while data is collected and are switched back on just before
                // drawing, and again in the finally block.
                app.AsExcelApp().SafeEnableEvents(false);

                Range intersectedWithUsedRangeSelection = app.SelectionIntersectWithUsedRange();

                // Nothing to drill when the selection lies wholly outside the used range.
                if (intersectedWithUsedRangeSelection.IsNullOrEmpty()) return;

                if (IsCurrentSheetProtected(context))
                {
                    Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("OperationDisabledSheetProtected"));
                    return;
                }

                // BeginOperation resumes with ConfigureAwait(false), so the next await returns to
                // the UI synchronization context before the Excel object model is touched again.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("LoadingDrillDown")).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;

                p?.CollectingDataPerformance?.Start();

                // Collects the drillable cells of the selection across sheets, including metric
                // calls that are not loaded yet, which are kept apart in UnloadedMetricCalls.
                var cells =
                    Ctrl.AddinTasks.GetRelevantCellsAcrossSheets(context, app, intersectedWithUsedRangeSelection, 1, includeDrillIntoMetricsInRange: IncludeMetricsInDrill);
                // A cancel raised while the cells were being collected stops the drill here,
                // before any entries are cleared or requests sent.
                if (context.Cts.IsCancellationRequested)
                {
                    LogHelper.Info("The request was cancelled.");
                    p?.CollectingDataPerformance?.Stop();
                    return;
                }

                // Earlier drill entries are cleared for both the loaded cells and the unloaded
                // metric calls before any refusal check, so stale entries are removed even if the
                // drill stops below.
                ClearCellDrillEntries(context,
                    cells.Select(c => (c.Cell.TryGetParentSheetName(), c.Cell.TryGetAddress()))
                    .Concat(cells.UnloadedMetricCalls
                        .Select(c => (c.Sheet, c.Address))));

                // The derived class may refuse the drill when unloaded metric calls are present;
                // the collecting timer is stopped before returning.
                if (RefusesUnloadedMetricCalls(context, cells.UnloadedMetricCalls))
                {
                    p?.CollectingDataPerformance?.Stop();
                    return;
                }


                Widgets widgets = new Widgets();
                // BuildCellsList fills the widgets collection from the cells; a false result
                // aborts the whole drill-down.
                if (!BuildCellsList(context, cells, widgets))
                {
                    p?.CollectingDataPerformance?.Stop();
                    return;
                }

                DrillDownDimensions drillDownDimensions = new DrillDownDimensions();
                DrillDownModels allDrillDownModels = new DrillDownModels();
                DrillDownModels allDrillDownModelsWithData = new DrillDownModels();
                DrillDownModels allDrillDownModelsWithDataAndName = new DrillDownModels();
                bool aMetricDrillCellFailed = false;
                var drillDownFailures = new DrillDownFailures();

                LogHelper.Info($"Total cells count for drill down {cells.Count}");

                // Only non-null METRIC widgets are gathered, so the metric gate and metric context
                // are set up only when the selection contains at least one metric.
                var metricWidgets = widgets.Values
                    .Where(w => w != null && w.Kind == WidgetKind.METRIC).ToList();
                var firstMetricWidget = metricWidgets.FirstOrDefault();

                // Run the single metric drill gate up front rather than once per cell.
                if (firstMetricWidget != null && !PassesMetricDrillGate(context, metricWidgets))
                {
                    p?.CollectingDataPerformance?.Stop();
                    return;
                }

                // The template id comes from the first widget and is zero when it has none; for
                // metric drills it is replaced by the metric widget's schema id below.
                var firstWidgetSchemaIdAndTemplate = widgets.FirstWidget();
                var selectedTemplateId = firstWidgetSchemaIdAndTemplate.TemplateIdOrZero;
                var selectedTemplate = Ctrl.TemplatesAPI.GetSchemaFromCache(selectedTemplateId);

                // One context shared by this Do's cells.
                var drillDownContext = new DrillDownContext
                {
                    Context = context,
                    AllModels = allDrillDownModels,
                    SelectedTemplateId = selectedTemplateId,
                    SelectedTemplateName = selectedTemplate?.Name,
                };

                // In metric mode the context records whether function widgets are mixed in, starts
                // at the "metric" level, and resolves the metric context before the user is asked
                // anything.
                if (firstMetricWidget != null)
                {
                    drillDownContext.TargetKind = WidgetKind.METRIC;
                    drillDownContext.MetricWidget = firstMetricWidget;
                    drillDownContext.HasFunctionWidgets = widgets.Values
                        .Any(w => w != null && w.Kind != WidgetKind.METRIC);
                    drillDownContext.MetricLevel = "metric";

                    drillDownContext.SelectedTemplateId = firstMetricWidget.SafeSchemaId();
                    drillDownContext.SelectedTemplateName = "Metrics table";
                    await ResolveMetricsContextAsync(drillDownContext).ConfigureAwait(false);

                    // ResolveMetricsContextAsync also resumes without context, so control returns
                    // to the UI context here.
                    await Ctrl.UI.SynchronizationContext;
                }

                // Time spent waiting for the user inside OnTryChangeTargetTemplate is timed
                // separately from data collection.
                p?.CollectingDataPerformance?.StartWaitingForUserAction();

                // A false result, such as a user cancel, ends the drill before any per-cell work
                // starts.
                if (!OnTryChangeTargetTemplate(drillDownContext))
                {
                    LogHelper.Info("User cancelled OnTryChangeTargetTemplate or returned false");
                    p?.CollectingDataPerformance?.StopWaitingForUserAction();
                    p?.CollectingDataPerformance?.Stop();
                    return;
                }

                p?.CollectingDataPerformance?.StopWaitingForUserAction();

                // Maps a group key to the widget and dimensions or metric query fetched for it;
                // every entry becomes one server request in the fetch loop below.
                Dictionary<string, DrillDownDataWidget> widgetNameAndDrillDownDimensions = new Dictionary<string, DrillDownDataWidget>();

                p?.CollectingDataPerformance?.CellsDrillDownPerformance?.Start();

                foreach (CellSelection cell in cells)
                {
                    Widget widget = cell.Widget;
                    LogHelper.Info($"Drill down for widget {widget.Key}, cell {cell.Cell.TryGetAddress()}");
                    
                    DrillDownCollectingDataPerCellPerformance drillDownCollectingDataPerCellPerformance = new DrillDownCollectingDataPerCellPerformance()
                    {
                        WidgetKey = widget.Key,
                        CellAddress = cell.Cell.TryGetAddress(),
                        AvailableForDrillDown = true
                    };
                    // Each cell has its own timing record, added to the cells performance list on
                    // every path through the loop, whether skipped or kept.
                    drillDownCollectingDataPerCellPerformance.Start();

                    var paramsForBuildingDrillDown = CreateBuildDrillDownParams(widget, cell.Cell);
                    // Blocks on the build task's Result, so the parameters for this cell are
                    // complete before any failure check.
                    var buildDrillDownParamsResult = paramsForBuildingDrillDown.Run(context).Result;

                    string cellRef = null;
                    // Metric cells are checked with a sheet-qualified reference, such as
                    // Sheet1!B4, which also identifies the cell in the group's MetricCells list.
                    if (widget.Kind == WidgetKind.METRIC)
                    {
                        string cellSheet = cell.Cell.TryGetParentSheetName();
                        string cellAddress = cell.Cell.TryGetAddress();
                        cellRef = $"{cellSheet}!{cellAddress}";
                        // The failure check receives a file-qualified address like
                        // [Book.xlsx]Sheet1!B4, the build result, the test query keys only when
                        // the build succeeded, any custom error and whether the cell shows an
                        // error; a non-null result marks the cell as failed.
                        var failed = FailureOfMetricCell(context, widget,
                            $"[{FilesUtils.GetFileNameOnly(context.FilePath)}]{cellSheet}!{cell.Cell.TryGetAddress()}",
                            buildDrillDownParamsResult, buildDrillDownParamsResult
                                ? paramsForBuildingDrillDown.TestQueries.Keys.ToList() : null,
                            paramsForBuildingDrillDown.CustomError, CellShowsError(cell.Cell));
                        if (failed != null)
                        {
                            drillDownFailures.RecordCell(
                                $"build widget={widget.Key} kind={widget.Kind} cell={cell.Cell.TryGetAddress()} code={failed.ErrorCode ?? "-"}",
                                cellRef, failed.Reason, log: true);
                            shownDrillDownMessage = drillDownFailures.Shown;
                            // One failed metric cell makes the fetch loop stop at once, so no
                            // metric request is sent and the failure message is shown instead.
                            aMetricDrillCellFailed = true;
                            AddMetricCellFailureEntry(context, widget, cellSheet, cellAddress, failed);
                            drillDownCollectingDataPerCellPerformance.AvailableForDrillDown = false;
                            drillDownCollectingDataPerCellPerformance.Stop();
                            p?.CollectingDataPerformance?.CellsDrillDownPerformance?.Add(drillDownCollectingDataPerCellPerformance);
                            continue;
                        }
                    }

                    // Reached by function cells and by metric cells that passed the failure check;
                    // a failed build skips the cell, and records a message only when a custom
                    // error text exists.
                    if (buildDrillDownParamsResult == false)
                    {
                        if (!paramsForBuildingDrillDown.CustomError.IsNullOrWhiteSpace())
                        {
                            drillDownFailures.Record(
                                $"build widget={widget.Key} kind={widget.Kind} cell={cell.Cell.TryGetAddress()}", paramsForBuildingDrillDown.CustomError);
                            shownDrillDownMessage = drillDownFailures.Shown;
                        }
                        drillDownCollectingDataPerCellPerformance.AvailableForDrillDown = false;
                        drillDownCollectingDataPerCellPerformance.Stop();
                        p?.CollectingDataPerformance?.CellsDrillDownPerformance?.Add(drillDownCollectingDataPerCellPerformance);
                        
                        continue;
                    }

                    // Metric cells are grouped per test query, so two selected cells of one metric
                    // widget with the same query client key share one group and one request, with
                    // both references in MetricCells.
                    if (widget.Kind == WidgetKind.METRIC)
                    {
                        foreach (var testQuery in paramsForBuildingDrillDown.TestQueries.Values)
                        {
                            var widgetNameAndQueryClientKey =
                                $"metric_{widget.KeyAndType}_{testQuery.ClientKey}";
                            if (!widgetNameAndDrillDownDimensions.ContainsKey(widgetNameAndQueryClientKey))
                                widgetNameAndDrillDownDimensions[widgetNameAndQueryClientKey] =
                                    new DrillDownDataWidget() { Widget = widget, MetricQuery = testQuery };

                            // A cell is listed only once per group even when it yields the same
                            // query more than once.
                            if (!widgetNameAndDrillDownDimensions[widgetNameAndQueryClientKey].MetricCells
                                    .Contains(cellRef))
                                widgetNameAndDrillDownDimensions[widgetNameAndQueryClientKey].MetricCells
                                    .Add(cellRef);
                        }

                        drillDownCollectingDataPerCellPerformance.Stop();
                        p?.CollectingDataPerformance?.CellsDrillDownPerformance?.Add(drillDownCollectingDataPerCellPerformance);
                    }
                    else
                    {
                        // Function cells are grouped by drill id and widget; dimensions from cells
                        // with the same key are added to one group's Dims list.
                        var drillDownDimensionsForWidget = paramsForBuildingDrillDown.DrillDownDimensions.GroupByDrillIdAndWidget();

                        foreach (var key in drillDownDimensionsForWidget.Keys)
                        {
                            if (!widgetNameAndDrillDownDimensions.ContainsKey(key))
                                widgetNameAndDrillDownDimensions[key] =
                                    new DrillDownDataWidget() { Widget = widget };
                            widgetNameAndDrillDownDimensions[key].Dims.Add(drillDownDimensionsForWidget[key]);
                        }
                        drillDownCollectingDataPerCellPerformance.Stop();
                        p?.CollectingDataPerformance?.CellsDrillDownPerformance?.Add(drillDownCollectingDataPerCellPerformance);
                    }
                }
                p?.CollectingDataPerformance?.CellsDrillDownPerformance?.Stop();
                p?.CollectingDataPerformance?.Stop();

                LogHelper.Info($"Have {widgetNameAndDrillDownDimensions.Count} groups for functions {string.Join(",", widgetNameAndDrillDownDimensions.Keys)}");
                p?.ApiPerformance?.Start();

                // Each group is fetched in the dictionary's key order; the loop stops at the first
                // failed fetch or right away when a metric cell already failed.
                foreach (string drillId in widgetNameAndDrillDownDimensions.Keys)
                {
                    if (aMetricDrillCellFailed)
                        break;

                    var dtm = widgetNameAndDrillDownDimensions[drillId];
                    if (p != null)
                    {
                        if (dtm?.Widget?.Config != null)
                        {
                            // Metric and new-formula widgets are timed as "FunctionDrillDown" and
                            // new tables as "TableDrillDown"; any other config leaves the action
                            // null.
                            var action = dtm.Widget.Config.IsNewFormula() || dtm.Widget.Config.IsMetric() ? "FunctionDrillDown"
                                : (dtm.Widget.Config.IsNewTable() ? "TableDrillDown" : null);

                            var apiPerformance = new DrillDownApiPerformance
                            {
                                ApiAction = action
                            };

                            apiPerformance.Name = dtm.Widget.SchemaName;
                            apiPerformance.Id = dtm.Widget.SchemaId;

                            p?.ApiPerformance?.AddOrUpdate(apiPerformance);

                            if (apiPerformance != null)
                                apiPerformance.Start();
                        }
                    }

                    List<DrillDownModel> tabs = new List<DrillDownModel>();

                    MultiParamResultHttp result;
                    DrillDownModel drillDownModel;

                    if (dtm.Widget.Kind == WidgetKind.METRIC)
                    {
                        List<DrillDownModel> models;
                        (result, models) = await GetMetricDrillDownModel(context, dtm, drillDownContext, analytics)
                            .ConfigureAwait(false);
                        // For metrics the model without a tab name is the main table and the named
                        // models become tabs; if only tabs came back, an empty placeholder model
                        // takes the main slot so the group is not treated as missing.
                        drillDownModel = models?.FirstOrDefault(m => m.TabName == null);
                        tabs.AddRange(models?.Where(m => m.TabName != null) ?? Enumerable.Empty<DrillDownModel>());
                        drillDownModel ??= tabs.Count > 0 ? new DrillDownModel { IsEmpty = true } : null;
                    }
                    else
                    {
                        // FunctionDrillTarget picks the server drill id and argument from the
                        // shared context, so a changed target template also changes the function
                        // request.
                        var (apiDrillId, arg) = FunctionDrillTarget(drillDownContext, dtm.Widget);
                        var tuple = await GetDrillDownData(context, dtm.Widget, apiDrillId, arg, dtm.Dims, analytics).ConfigureAwait(false);
                        result = tuple.Item1;
                        drillDownModel = tuple.Item2;
                    }

                    await Ctrl.UI.SynchronizationContext;

                    // Only the first request carries the analytics payload; every later fetch, and
                    // the CSV report request, receives null.
                    analytics = null;

                    // API timing is looked up by schema id and stopped with the number of HTTP
                    // tries and a two-level request summary.
                    var apiPerformanceById = p?.ApiPerformance?.GetById(dtm.Widget.SchemaId);

                    if (apiPerformanceById != null)
                    {
                        apiPerformanceById.Stop();
                        apiPerformanceById.NumOfApiTries = result?.NumOfTries ?? 0;
                        apiPerformanceById.RequestSummary = drillDownModel?.Performance?.Build(2);
                    }

                    // A null result, an unsuccessful result or a cancel all end the fetch loop; a
                    // failure is recorded only when the operation was not cancelled.
                    if (result == null || result.Success == false || context.Cts.IsCancellationRequested)
                    {
                        if (!context.Cts.IsCancellationRequested)
                        {
                            var fetchResult = result;
                            // The text gives the widget, its kind and the HTTP code as a number; a
                            // null result logs status=0, and the failed-inside-200 marker is added
                            // when the result Data carries it.
                            var fetchText = $"fetch widget={dtm.Widget.Key} kind={dtm.Widget.Kind} status={(int)(fetchResult?.HttpCode ?? 0)}"
                                + (fetchResult?.Data == "metric_drill_failed_inside_200" ? " failed-inside-200" : string.Empty);

                            // Non-405 metric failures are recorded against the first metric cell
                            // with the count of cells in the group; function failures and 405
                            // responses get generic text for the widget kind.
                            if (dtm.Widget.Kind == WidgetKind.METRIC
                                // The server answers 405 for a metric drill-down the user may not
                                // open, so branch on it to give the correct wording.
                                && fetchResult?.HttpCode != HttpStatusCode.MethodNotAllowed)
                            {
                                drillDownFailures.RecordCell(fetchText,
                                    dtm.MetricCells.FirstOrDefault(), MetricFailureReason(fetchResult), dtm.MetricCells.Count, log: true);
                            }
                            else
                            {
                                drillDownFailures.Record(fetchText, FailureTextFor(fetchResult, dtm.Widget.Kind));
                            }
                        }

                        // HTTP 405: no permission - show the friendly denial, not the generic error.
                        if (result?.HttpCode == HttpStatusCode.MethodNotAllowed)
                        {
                            // The no-permission notice replaces the failure summary, and Do
                            // returns without drawing anything.
                            NotifyOrThrow(context, Ctrl.RM.GetString("DrillDownNoPermissionMessage"), isError: false, okButtonCaption: "Close");
                            return;
                        }

                        shownDrillDownMessage = drillDownFailures.Shown; // Save one for the end

                        // Only a metric failure not caused by a cancel makes the end of Do show
                        // the failed-metric message; function failures fall through to the no-data
                        // checks.
                        aMetricDrillCellFailed = dtm.Widget.Kind == WidgetKind.METRIC && !context.Cts.IsCancellationRequested;
                        break;
                    }

                    // A successful response with no model is logged and the group is skipped
                    // without drawing.
                    if (drillDownModel == null)
                    {
                        LogHelper.Error("Error drillDownModel");
                        continue;
                    }

                    // Error data in the main model or in any tab switches to a CSV download; this
                    // path always returns, so models already collected from earlier groups are not
                    // drawn.
                    if (drillDownModel.ErrorData != null || tabs.Any(m => m.ErrorData != null))
                    {
                        ThrowIfAgentNeedsFile(context);

                        if (!ShowDrillDownCsvMessageBox(context))
                        {
                            LogHelper.Info("DrillDown -> After getting drill down result -> User cancelled option to download csv");
                            return;
                        }

                        // The loading operation is ended and a new one started with the file
                        // preparation message for the report request.
                        Ctrl.UI.EndOperation();

                        await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("PreparingFilesMsg")).ConfigureAwait(false);

                        await Ctrl.UI.SynchronizationContext;

                        // Global filters are merged for the widget's file and template and sent
                        // with the report request.
                        FilterValuesList fl =
                            Ctrl.WP.GetMergedGlobalFilters(
                                widgetNameAndDrillDownDimensions[drillId].Widget.FilePath,
                                widgetNameAndDrillDownDimensions[drillId].Widget.TemplateIdOrZero);

                        DrillDownReportData dowReportData;
                        MultiParamResultHttp mphResult;
                        // Metric reports use the normalized current metric level and the group's
                        // query; function reports use the widget's custom filters and the group's
                        // dimensions.
                        if (dtm.Widget.Kind == WidgetKind.METRIC)
                        {
                            (dowReportData, mphResult) = await Ctrl.WP.FunctionsAPI.GetMetricDrillDownReportData(
                                context, dtm.Widget, MetricDrillLevel.Normalize(drillDownContext.MetricLevel), dtm.MetricQuery, fl, analytics);
                        }
                        else
                        {
                            (dowReportData, mphResult) = await Ctrl.WP.FunctionsAPI.GetFunctionDrillDownReportData(
                                context, dtm.Widget, dtm.Widget.CustomWidgetFilters, fl, dtm.Dims, analytics);
                        }

                        // A report id above zero means the server created a report to download;
                        // otherwise a 405 gives the permission warning and any other code the
                        // generic CSV error.
                        if (dowReportData != null && dowReportData.ReportId > 0)
                        {
                            await HandleDrillDownCsvDownload(context, dowReportData);
                        }
                        else
                        {
                            if (mphResult.HttpCode == HttpStatusCode.MethodNotAllowed)
                            {
                                Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("DrillDownNoPermissionMessage"), false, "Close");
                                LogHelper.Warn($"DrillDown -> Warning. No permission, Error Code = {mphResult.HttpCode}");
                            }
                            else
                            {
                                Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("ErrorDownloadingDrillDownCsv"));
                                LogHelper.Error($"DrillDown -> Could not find ReportId = {dowReportData?.ReportId} for downloading CSV");
                            }
                        }

                        return;
                    }
                    else
                    {
                        // Every returned model is kept here, even an empty one, so the final check
                        // can tell no records from a build error.
                        allDrillDownModelsWithData.Add(drillDownModel);

                        // Collect per-metric-query header entries before any merging.
                        if (dtm.MetricQuery != null)
                            drillDownDimensions.AddRange(MetricQueryHeader(
                                dtm.MetricQuery,
                                drillDownDimensions.Count + 1));

                        if (tabs.Count > 0)
                        {
                            allDrillDownModelsWithData.AddRange(tabs);
                            allDrillDownModelsWithDataAndName.AddRange(tabs);
                            // With tabs present, a main model without a table, such as the empty
                            // placeholder, adds nothing to the merge; its tabs are drawn later as
                            // operand tabs.
                            if (drillDownModel.DT == null)
                                continue;
                        }

                        System.Data.DataTable fieldsDt = drillDownModel.DT;

                        LogHelper.Info(fieldsDt == null ? "DrillDown widget result: null table" : $"DrillDown widget result size: rows={fieldsDt.Rows.Count}, cols={fieldsDt.Columns.Count}");

                        // A null or empty table is skipped and its dimensions are not added, so
                        // the dimension list only covers groups that reach the merged model.
                        if ((fieldsDt == null) || (fieldsDt.Rows.Count == 0))
                        {
                            LogHelper.Error("Error getting table");
                            continue;
                        }

                        foreach (var ddd in dtm.Dims)
                        {
                            drillDownDimensions.AddRange(ddd);
                        }
                        allDrillDownModels.Add(drillDownModel);
                    }
                }

                p?.ApiPerformance?.Stop();

                // Checked before the no-data test, so a metric failure shows its own message even
                // if other groups returned data.
                if (aMetricDrillCellFailed)
                {
                    NotifyOrThrow(context, FailedMetricDrillMessage(drillDownFailures));
                    return;
                }

                // With nothing to merge and no named tabs, Do only reports and returns: all() on
                // an empty list is true, so no models at all gives the no-records notice, and any
                // non-empty model gives the build error.
                if (allDrillDownModels.IsNullOrEmpty() && allDrillDownModelsWithDataAndName.Count == 0)
                {
                    if (allDrillDownModelsWithData.All(b => b.IsEmpty))
                    {
                        NotifyOrThrow(context,
                            $"{Ctrl.RM.GetString("DrillDownNoRecordsWarn")}. {(!shownDrillDownMessage.IsNullOrWhiteSpace() ? $"\r\n{shownDrillDownMessage}\r\n{Ctrl.RM.GetString("CheckTalveZoRibbonWarn")}" : null)}");
                    }
                    else
                    {
                        NotifyOrThrow(context, Ctrl.RM.GetString("ErrorBuildingDrillDownError"), isError: true);
                    }

                    return;
                }

                // Events are back on before drawing, since rendering runs with them enabled.
                app.AsExcelApp().SafeEnableEvents(true);

                await Ctrl.UI.SynchronizationContext;

                p?.StartDrawPerformance();

                // Recalculation may be suppressed during drawing; the finally block undoes it only
                // when this returned true.
                recalcSuppressedForDraw = TrySuppressRecalcForDraw(context);
                Ctrl.GlobalEventsPublisher.RaiseFileBeforeDrillDown(context);

                if (!allDrillDownModels.IsNullOrEmpty())
                {
                    var mergedModel = CreateMergedModel(allDrillDownModels);
                    LogHelper.Info($"mergedModel->Fields count={mergedModel.Fields.Count}, mergedModel->EmptyFields count={mergedModel.EmptyFields.Count}");
                    // Fields whose id also appears in EmptyFields are removed, so with field ids
                    // 1, 2 and 3 and empty field id 2 only 1 and 3 remain.
                    var results = mergedModel.Fields.Where(x => mergedModel.EmptyFields.Any(k => k.Id == x.Id));
                    LogHelper.Info($"EmptyFields duplicates count={results.Count()}");
                    mergedModel.Fields.RemoveAll(a => results.Any(p => p.Id == a.Id));
                    LogHelper.Info($"After merge: mergedModel->Fields count={mergedModel.Fields.Count}, mergedModel->EmptyFields count={mergedModel.EmptyFields.Count}");


                    // Columns are renamed and ordered against the shared context and the selected
                    // template before rendering.
                    RenameAndOrderColumns(mergedModel.DT, drillDownContext, selectedTemplate);

                    await RenderData(context,
                        workbook,
                        drillDownContext, mergedModel,
                        selectedTemplateId,
                        drillDownDimensions);
                }

                // Named tabs from every group are merged into operand models; the hook can decline
                // them, in which case none are drawn.
                var operandModels = MergeOperandTabs(allDrillDownModelsWithDataAndName);
                if (operandModels.Count > 0 && !OnBeforeOperandTabsCreated(drillDownContext, operandModels))
                    operandModels.Clear();
                foreach (DrillDownModel drillDownModel in operandModels)
                {
                    // Each operand tab starts with a fresh column-name map, so names normalized
                    // for one tab do not carry into the next.
                    drillDownContext.NormalizedColumnNames = new Dictionary<string, string>();
                    await RenderOperandTab(context,
                        workbook,
                        drillDownContext,
                        drillDownModel,
                        selectedTemplateId,
                        drillDownDimensions);
                }
            }
            catch (Exception generalEx)
            {
                // In agent mode the exception goes back to the caller.
                if (context.Agent != null)
                    throw;

                // Outside agent mode, any exception from the steps above is shown as an error
                // alert and the finally block still runs.
                Ctrl.Alerts.ErrorMessage(generalEx.Message);
            }
            finally
            {
                // Events are turned off while recalculation is restored and turned back on just
                // after, so the restore does not raise workbook events.
                if (recalcSuppressedForDraw)
                {
                    context.RunningApp.App.AsExcelApp().SafeEnableEvents(false);
                    RestoreRecalcAfterDraw(context, recalcSuppressedForDraw);
                }
                context.RunningApp.App.AsExcelApp().SafeEnableEvents(true);
                // The after-drill-down event and EndOperation run on every exit path, including
                // the early returns before BeginOperation.
                Ctrl.GlobalEventsPublisher.RaiseFileAfterDrillDown(context);
                Ctrl.UI.EndOperation();

                p?.StopDrawPerformance();
                p?.Stop();

                if (p != null)
                {
                    try
                    {
                        // A failure while serializing the summary is only logged, so the finally
                        // block never throws because of performance logging.
                        string totalSummary = JsonUtils.Serialize(p);
                        LogHelper.Info($"Drill Down Performance Summary:\n{totalSummary}");
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError("DrillDown - writing drill down performance summary to log");
                    }
                }
            }
        }
    }
}
