// Second copies of DrillDownBase members and of DrillDownContext, kept out of the build
// (Compile Remove in 002_AddinMenuMenuHandlers.csproj). Each block says where it stood.
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Performance;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using System.Diagnostics;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Timer = System.Threading.Timer;
using AddinManagers;
using MessageBox = System.Windows.Forms.MessageBox;
using System.Net;

namespace AddinMenu.MenuHandlers.DrillDown
{
    public abstract partial class DrillDownBase : MenuHandlerBase
    {
        // From DrillDownBase.Rendering.cs: the older form of GetMetricDrillDownModels, called only by the
        // older Do below (widgetData.Widgets, drillDownContext.ParamsForDrillDown).
        /// <summary>
        /// Fetches the models for every widget in sequence and records the total time as a single
        /// step.
        /// </summary>
        protected virtual async Task<(MultiParamResultHttp, List<DrillDownModel>)> GetMetricDrillDownModels(ICallContext context, DrillDownContext drillDownContext, DrillDownDataWidget widgetData, AnalyticsData analytics)
        {
            var drillDownModels = new List<DrillDownModel>();
            MultiParamResultHttp multiParamResult = new MultiParamResultHttp();

            // The summary carries the refresh's versions and request id from the analytics data,
            // so the step recorded below is tied to the same refresh request as the rest of its
            // timings.
            RefreshPerformanceSummary perfSummary = new RefreshPerformanceSummary("GetMetricDrillDownModels", analytics.Versions, analytics.RefreshRequestId);

            // A single stopwatch spans the whole loop, and each widget's fetch is awaited before
            // the next one starts, so the recorded duration is the sum of every widget's fetch and
            // not a per-widget figure.
            Stopwatch GetDrillDownDataStopwatch = Stopwatch.StartNew();

            foreach (var widget in widgetData.Widgets.Values)
            {
                var data = await GetDrillDownData(context, widget, widgetData.TemplateId, drillDownContext.IsTemplateDrillDown, drillDownContext.ParamsForDrillDown, analytics);
                // Item1 is the HTTP result of the fetch; when it is null the widget yields no
                // model and is left out, so the returned list can hold fewer models than there are
                // widgets.
                if (data.Item1 != null)
                {
                    drillDownModels.Add(data.Item2);
                    // Each successful widget overwrites the result, so only the last successful
                    // widget's HTTP result is returned; when none succeeds, the caller gets the
                    // empty result created above together with an empty list.
                    multiParamResult = data.Item1;
                }
            }

            GetDrillDownDataStopwatch.Stop();
            perfSummary.RecordStep("GetDrillDownModels", GetDrillDownDataStopwatch.ElapsedMilliseconds);

            return (multiParamResult, drillDownModels);
        }

        // From DrillDownBase.Rendering.cs: the older form of Do; DrillDownBase.Do.cs holds the Do that is built.
        public override async Task Do(ICallContext context)
        {
            var widgets = new Widgets();
            var cellSelections = new CellSelections();
            // BuildCellsList fills both collections from the current selection; false means there
            // is no widget to drill into, so nothing is read, fetched or written.
            if (!BuildCellsList(context, cellSelections, widgets))
            {
                LogHelper.Info("Skip drill down, no valid widgets.");
                return;
            }

            DrillDownContext drillDownContext;
            // Every step that touches the workbook below runs inside this ExcelAppState scope,
            // which is disposed only when the method leaves the block.
            using (new ExcelAppState(context, false, false, false))
            {
                // The context is keyed by the selected cell's address taken relative to that same
                // cell.
                drillDownContext = new(context.RunningApp.SelectedCell.Address[RelativeTo: context.RunningApp.SelectedCell]);
                Workbook wb = context.RunningApp.Cell.AsRange().Application.ActiveWorkbook;

                // Each GetMetricDrillDownModels task starts as soon as it is created; the initial
                // widget data is still awaited one widget at a time, but the model fetches of
                // earlier widgets can run while later widgets are being prepared.
                var tasks = new List<Task<(MultiParamResultHttp, List<DrillDownModel>)>>();
                foreach (var widget in widgets.Values)
                {
                    var widgetData = await widget.GetInitialWidgetData(context);
                    tasks.Add(GetMetricDrillDownModels(context, drillDownContext, widgetData, context.Analytics));
                }

                var dtList = new DrillDownModels();
                var multiParamResults = new List<MultiParamResultHttp>();
                var operandDrillDowns = new List<(OperandDrillDownData, TemplatesResponse)>();
                // Tasks are awaited in the order they were added, and cancellation is checked
                // after each one, so a cancel stops the drill before anything is rendered, though
                // only after the current task has finished.
                foreach (var task in tasks)
                {
                    (var multiParamResult, var drillDownModels) = await task;
                    // A task with no models adds nothing, and a task with models adds one HTTP
                    // result but all of its models, so a task returning two models makes the two
                    // list counts differ; the guard loop below relies on that comparison.
                    if (drillDownModels.Count > 0)
                    {
                        multiParamResults.Add(multiParamResult);
                        dtList.AddRange(drillDownModels);
                    }

                    if (context.Cts.IsCancellationRequested)
                    {
                        return;
                    }
                }

                LogHelper.Info($"Received {dtList?.Count().ToString() ?? "null"} dtList in ${nameof(DrillDownBase)}.");
                if (dtList.IsNullOrEmpty())
                {
                    // When no model came back, a uniquely named sheet with the drill-down prefix
                    // is added next to the active sheet, so the header or disabled message below
                    // has somewhere to go.
                    drillDownContext.DrillDownDataSheet = wb.AddUniqueSheet($"{_drillDownPrefix}", wb.ActiveSheet as _Worksheet);

                    var drillDownDimensions = new DrillDownDimensions(context.GetDrillDownDimensions(), widgets);
                    
                    // Check if it's a persistent API error - only respect kill switch for API errors
                    if (AddinManager.AppOptions.DisableDrillDown && AddinManager.DrillDownFailedPersistently)
                    {
                        LogHelper.Info($"DrillDown disabled by AppOptions - showing disabled message");
                        WriteDrillHeader(drillDownContext, widgets.FirstOrDefault().Value.TemplateIdOrZero, drillDownDimensions);
                        Range disabledCell = drillDownContext.DrillDownDataSheet.Cells[3, 1];
                        disabledCell.Value = Ctrl.RM.GetString("DrillDownDisabledMessage");
                        return;
                    }

                    // With no drill sections, the HTTP results decide what happens: the first
                    // unauthorized result shows a permission warning and the first errored result
                    // shows a retrieval error, each ending the drill; otherwise only the header is
                    // written and the empty list stops the drill at the guard below.
                    if (drillDownDimensions.Sections.IsNullOrEmpty())
                    {
                        foreach (var multiParamResult in multiParamResults)
                        {
                            if (multiParamResult.IsUnauthorized)
                            {
                                Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("DrillDownNoPermissionMessage"));
                                LogHelper.Warn($"Drill down -> Warning, unauthorized API call, Error Code = {multiParamResult.HttpCode}");
                                return;
                            }
                            else if (multiParamResult.ContainsError)
                            {
                                Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("DataRetrievalError"));
                                LogHelper.Error($"Drill down -> Error while calling Templates API, Error Code = {multiParamResult.HttpCode}");
                                return;
                            }
                        }

                        WriteDrillHeader(drillDownContext, widgets.FirstOrDefault().Value.TemplateIdOrZero, drillDownDimensions);
                    }
                    else
                    {
                        // When sections exist, the first widget is re-read as a table pivoted on
                        // its rows without a grand total, and its models are fetched again from
                        // that table data.
                        var widget = widgets.First().Value;
                        var pivotResultType = new PivotResultType { Axis = PivotAxis.TableRows };
                        tasks.Clear();
                        var initialTableParameters = new InitialTableParameters<DataTableOldKeysInfo> { PivotResultType = pivotResultType, CreateGrandTotal = false };
                        var widgetTableParams = new TableOldKeysInput(widget, initialTableParameters);
                        (var initialTableData, var tableDef) = await Ctrl.API.GetInitialWidgetTableData(context, widget.TemplateIdOrZero, widgetTableParams.AsArray(), context.Analytics);

                        if (Ctrl.API.EvaluateTableResults(widget.TemplateIdOrZero, initialTableData, tableDef.HttpStatusCode, new("drill down")))
                        {
                            var tableDataParams = new TableDataParameters<DataTableOldKeysInfo> { InitialParameters = initialTableParameters, ClientFilters = null };
                            var widgetDict = new Dictionary<string, Widget> { { tableDef.Parameters.Key, widget } };
                            var tableDataDict = new Dictionary<string, DataTableOldKeysInfo> { { tableDef.Parameters.Key, tableDataParams.AsDataTableOldKeysInfo(initialTableData) } };
                            var widgetData = context.GetWidgetsData(widgetDict, tableDataDict);
                            (var multiParamResult, var drillDownModels) = await GetMetricDrillDownModels(context, drillDownContext, widgetData, context.Analytics);
                            // A model is accepted only when exactly one comes back; the model and
                            // its HTTP result are added together so that the two list counts stay
                            // equal.
                            if (drillDownModels.Count == 1)
                            {
                                dtList.Add(drillDownModels.First());
                                multiParamResults.Add(multiParamResult);
                            }
                        }
                    }
                }

                // Every path through the loop body returns, so it acts as a guard: an empty list
                // or a count mismatch ends the drill with an upgrade prompt chosen by the first
                // widget's kind, and sets the app's result text.
                while (dtList.Count == 0 || dtList.Count != multiParamResults.Count)
                {
                    var currentWidget = widgets.FirstOrDefault().Value;

                    switch (currentWidget.Kind)
                    {
                        case WidgetKind.Table:
                            UpgradeMessageBoxResult unsupportedTableResult = ShowUnsupportedTableMessage(context);
                            OpenWorkbookAtSheetAndCell(context, unsupportedTableResult, currentWidget);
                            context.RunningApp.Result = $"{TableConversionAPIHandler.UnsupportedTablesErrorMessage}Upgrade required to resolve issues with value_column under table properties.To resolve, use the <Update Template> ribbon button available to admins upon .rpln upgrade. Update the required formulas with correct Indicator ID.";
                            return;
                        default:
                            UpgradeMessageBoxResult unsupportedResult = ShowUnsupportedFormulaMessage(context, currentWidget);
                            OpenWorkbookAtSheetAndCell(context, unsupportedResult, currentWidget);
                            context.RunningApp.Result = $"{WidgetsRefreshHandlerBase.UnsupportedFormulaErrorMessage} Upgrade required to resolve issues with unsupported formulas. To resolve, use the <Update Template> ribbon button available to admins upon .rpln upgrade.";
                            return;
                    }
                }

                var mergedModel = CreateMergedModel(dtList);

                // Display fields are removed from the merged table before the metadata and report
                // data are built from it.
                mergedModel.DT = DataTableUtils.RemoveDsplFields(mergedModel.DT);

                // Log parameters before GetParametersString - Debug to avoid spam
                LogHelper.Debug($"===== DRILL DOWN DEBUG: {dtList.Count} widgets =====");
                // This loop only writes debug log lines and changes no state.
                for (int i = 0; i < dtList.Count; i++)
                {
                    var asserts = dtList[i].DrillModelAsserts;
                    LogHelper.Debug($"[Widget {i}] Asserts: Count={asserts?.Count ?? -1}, UseBarRefactorResultType={asserts?.UseBarRefactorResultType}, Dates=({asserts?.DateStart:yyyy-MM-dd}, {asserts?.DateEnd:yyyy-MM-dd})");
                    LogHelper.Debug($"  BarDateRange: Start={dtList[i].BarDateRangeModel?.Start}, End={dtList[i].BarDateRangeModel?.End}, DS={dtList[i].BarDateRangeModel?.DateStart}, DE={dtList[i].BarDateRangeModel?.DateEnd}");
                    
                    if (asserts?.Count == 2)
                    {
                        LogHelper.Debug($"  >> VARIANCE DETECTED! All 186 params will be included!");
                    }
                    else
                    {
                        LogHelper.Debug($"  >> Regular drill - will filter to 31 params based on DRILLDOWN_FILTER_KEYS");
                    }
                }
                LogHelper.Debug($"===========================================");

                var parametersString = drillDownContext.GetParametersString(dtList);

                // The template id and name come from the first model. The name is then replaced by
                // the catalog entry for that id when one is found, otherwise by the first row's
                // Metric_Name column; if neither is available, the value from
                // GetTemplateNameForDrillDown stays.
                drillDownContext.SelectedTemplateId = dtList[0].GetTemplateIdForDrillDown();
                drillDownContext.SelectedTemplateName = dtList[0].GetTemplateNameForDrillDown();

                // Try to get Metric_Name from TemplateInformations (which has full name)
                // If not available, fall back to the DT column from API (which may be empty)
                var selectedTemplate = Ctrl.ModelManager.DynamicMetadataHolder.GetAllTemplates().FirstOrDefault(t => t.Id == drillDownContext.SelectedTemplateId);
                if (selectedTemplate != null)
                {
                    drillDownContext.SelectedTemplateName = selectedTemplate.Name;
                    LogHelper.Debug($"Template name from TemplateInformations: {drillDownContext.SelectedTemplateName}");
                }
                else if (dtList[0].DT.HasColumn("Metric_Name") && dtList[0].DT.Rows.Count > 0)
                {
                    drillDownContext.SelectedTemplateName = dtList[0].DT.Rows[0]["Metric_Name"]?.ToString() ?? "";
                    LogHelper.Debug($"Template name from DT column: {drillDownContext.SelectedTemplateName}");
                }
                
                LogHelper.Debug($"Final template name: {drillDownContext.SelectedTemplateName}");
                LogHelper.Debug($"Template ID: {drillDownContext.SelectedTemplateId}");

                // Log merged model before BuildDrillDownMetaData
                LogHelper.Debug($"===== MERGED MODEL =====");
                LogHelper.Debug($"Merged DT rows: {mergedModel.DT.Rows.Count}");
                LogHelper.Debug($"Merged filters count: {mergedModel.AllMetricFilters?.Count ?? 0}");
                if (mergedModel.AllMetricFilters != null)
                {
                    for (int i = 0; i < mergedModel.AllMetricFilters.Count; i++)
                    {
                        var filter = mergedModel.AllMetricFilters[i];
                        LogHelper.Debug($"  [Filter {i}] Id={filter.FilterId}, Name={filter.Name}, Values={filter.Values?.Count ?? 0}");
                    }
                }
                LogHelper.Debug($"========================");

                // The metadata uses the first widget's template id, or 0 when no widget is found.
                BuildDrillDownMetaData(context, widgets.Values.FirstOrDefault()?.TemplateIdOrZero ?? 0, drillDownContext, mergedModel, new DrillDownDimensions(context.GetDrillDownDimensions(), widgets));

                var reportData = new DrillDownReportData(parametersString, mergedModel.Report_Title, mergedModel.AllMetricFilters, dtList[0].WidgetKeys, dtList[0].DrillDownOptions, dtList[0].IsRealtime, drillDownContext.SelectedTemplateId, drillDownContext.SelectedTemplateName);

                // The report data is added to the result payload before the CSV decision, so the
                // payload holds it on both the CSV path and the sheet-rendering path.
                MultiParamResultHttp.AddValue(context.ResultPayload, TalveZoConstants.DrillDownReportKey, reportData.ToDictionary());

                LogHelper.Info($"CSV Generation threshold: RenderedRows={drillDownContext.RenderedRows}/{Ctrl.RenderDataThreshold}, MergedModel.DT.Rows={mergedModel.DT.Rows.Count}, TotalRows={mergedModel.TotalRows}, DrillDownOptions.IsCSVOptionAvailable={dtList[0].DrillDownOptions.IsCSVOptionAvailable}");

                // The comparison is >=, so with a threshold of 1000, a drill that has rendered
                // exactly 1000 rows already takes the CSV path. On that path the context state is
                // disposed and the drill ends with a download instead of rendered tabs.
                if (drillDownContext.RenderedRows >= Ctrl.RenderDataThreshold && dtList[0].DrillDownOptions.IsCSVOptionAvailable)
                {
                    drillDownContext.State.Dispose();
                    drillDownContext = null;
                    await HandleDrillDownCsvDownload(context, reportData);
                    return;
                }

                // Because of the break, at most one entry is added, with empty operand data and a
                // null template, and only when there is at least one model and MaxOperands allows
                // one.
                while (operandDrillDowns.Count < dtList.Count && operandDrillDowns.Count < OperandSelectionConstraints.MaxOperands)
                {
                    operandDrillDowns.Add((new(), null));
                    break;
                }

                var originalTemplateId = widgets.Values.FirstOrDefault()?.TemplateIdOrZero ?? 0;
                var allDimensions = new DrillDownDimensions(context.GetDrillDownDimensions(), widgets);
                var operandCtx = new OperandDrillDownContext(dtList.Count);
                // The batch state lives until the end of the enclosing block, so it still exists
                // for the failure handling and the selection step that follow.
                using var batchState = new DrillBatchState(context, wb);
                try
                {
                    // Each model is rendered to its own tab and its metadata is written; the row
                    // index then moves to the batch's watermark so that the next operand's
                    // metadata starts below the rows already written.
                    for (int i = 0; i < dtList.Count; i++)
                    {
                        await RenderOperandTab(context, wb, drillDownContext, dtList[i], originalTemplateId, allDimensions);
                        WriteOperandMetadata(
                            dtList[i],
                            operandCtx.Resolve(insertUnionGap: false),
                            operandCtx.CommentHeaders,
                            operandCtx.CommentRows,
                            operandCtx.Dimensions,
                            FormulaIcons);
                        operandCtx.RowIndex = batchState.SyncWatermark();
                    }
                }
                catch (Exception ex) when (dtList.Count > 1)
                {
                    context.RunningApp.Result = $"DrillDown stopped after {batchState.WrittenCount} of {dtList.Count} operands";
                    batchState.BreakOut(ex);
                    LogHelper.Error($"RenderOperandTab failed after wrote {batchState.WrittenCount}: {ex.Message}");
                    NotifyRenderError(context, ex);
                }

                // Selection mappings are built only for multi-operand drills that have operand
                // entries.
                if (dtList.Count > 1 && operandDrillDowns.Count > 0)
                {
                    var rangeAllMappings = OperandSelectionConstraints.SelectObject(
                        operandDrillDowns,
                        (OperandDrillDownData operand, TemplatesResponse template) => new RangeMapping(operand.Dimensions, template));
                    SelectableDrillDownHelper.Select(context, rangeAllMappings);
                }
            }
        }

        // From DrillDownBase.MetricsContext.cs: second copy of ResolveTemplatesAsync (DrillDownBase.cs holds the one built).
        /// <summary>
        /// Resolves the per-operand data templates from the in-memory schema
        /// cache, fetching the missing ones through one GetSchemas round trip.
        /// A lookup that needs the network must never fail the drill.
        /// </summary>
        private async Task<Dictionary<int, TemplateTable>> ResolveTemplatesAsync(ICallContext context, List<int> ids)
        {
            // Cached schemas are used directly, and every id missing from the cache is gathered so
            // that all of them are fetched in one request.
            var resolved = new Dictionary<int, TemplateTable>();
            var missing = new List<int>();
            foreach (var id in ids)
            {
                var cached = Ctrl.TemplatesAPI.GetSchemaFromCache(id);
                if (cached != null)
                {
                    resolved[id] = cached;
                }
                else
                {
                    missing.Add(id);
                }
            }

            // When every id is cached, the method returns without any network call.
            if (missing.Count == 0)
            {
                return resolved;
            }

            try
            {
                // ConfigureAwait(false) lets the rest of the method run off the UI context;
                // nothing after it touches Excel.
                var (templates, _) = await Ctrl.TemplatesAPI.GetSchemas(context, missing).ConfigureAwait(false);
                foreach (var template in templates ?? new TemplateTables())
                {
                    // Only templates that were requested are kept and null entries are skipped; an
                    // id the server does not return is left out of the dictionary, so callers must
                    // handle a missing key.
                    if (template != null && missing.Contains(template.Id))
                    {
                        resolved[template.Id] = template;
                    }
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                LogHelper.Warn(
                    "DrillDown: the metric's source tables could not be read (" + e.GetType().Name +
                    ") StackTrace=" + e.StackTrace);
                LogHelper.Debug($"DrillDown: the metric's source tables could not be read: {e}");
            }

            return resolved;
        }

        // From DrillDown.cs: an older form of RenderData (same parameters: the analysis sheet of a merged
        // model added to the workbook, here through a temporary workbook); nothing calls it, and the
        // SheetCreator / UtilitiesWindows / WorkbookEvents it uses stand nowhere.
        public async Task AddAnalysisSheetToWorkbook(ICallContext context, DrillDownContext drillDownContext, Workbook wb, string sheetBaseName, DrillDownModel mergedModel, int originalTemplateId, DrillDownDimensions allDimensions)
        {
            // The report is built without returning to the UI context, and the next line switches
            // back to it before the workbook's worksheets are read.
            var drillDownReportData = await SheetCreator.CreateDrillDownReport(
                    mergedModel, originalTemplateId, allDimensions.Select(di => new KeyValuePair<string, string>(di.FilterId, di.FilterName)))
                .ConfigureAwait(false);

            await Ctrl.UI.SynchronizationContext;
            var sheetName = GetUniqueSheetName(wb.Worksheets, sheetBaseName);
            // The worksheet is added together with its data and a file path is returned; after
            // control returns to the UI context, that path is registered as an add-in temporary
            // workbook under the call's cancellation source.
            var filePath = await Ctrl.UI.UtilitiesWindows.AddWorksheetWithData(context.Cts, wb, drillDownReportData, sheetName).ConfigureAwait(false);
            await Ctrl.UI.SynchronizationContext;
            WorkbookEvents.RegisteringAddinTempWorkbookPath(context.Cts, filePath);
        }
    }

    // From DrillDown.cs: older struct form of DrillDownContext (DrillDownContext.cs holds the class that is built).
    public struct DrillDownContext
    {
        /// <summary>
        /// As a struct, DrillDownContext is copied on assignment and when passed by value, so
        /// changes made to a copy do not reach the original.
        /// </summary>
        public int SelectedTemplateId;
        public string MetricLevel;
        public IReadOnlyList<(WidgetSchema Schema, TemplateTable Template)> MetricOperands;
    }
}
