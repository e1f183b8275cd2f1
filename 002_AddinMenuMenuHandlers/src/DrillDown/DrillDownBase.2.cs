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
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Date;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;

using Talvezo.DotNet.Models;
using Timer = System.Threading.Timer;
using Talvezo.DotNet.Models.ORM;
using AddinManagers;

using MessageBox = System.Windows.Forms.MessageBox;
using System.Net;


namespace AddinMenu.MenuHandlers.DrillDown
{
    public abstract partial class DrillDownBase : MenuHandlerBase
    {
        /// <summary>
        /// Returns (result, model) for one widget. The route depends on the formula type, on
        /// whether a target template was requested, and on the v3 feature flag. The new-table path
        /// also needs targetTemplateId &gt; 0.
        /// </summary>
        protected virtual async Task<Tuple<MultiParamResultHttp, DrillDownModel>> GetDrillDownData(ICallContext context, Widget widget, int targetTemplateId, bool isTemplateDrillDown, List<DrillDownDimensions> paramsForDrillDown, AnalyticsData analytics)
        {
            if (widget.Schema.Values.IsNullOrEmpty())
            {
                return new(null, null);
            }
            LogHelper.Info($"DrillDown target: source={widget.TemplateIdOrZero} target={targetTemplateId} " +
                      $"isTemplateDrill={isTemplateDrillDown} kind={widget.Kind}");
            var selectedVal = widget.Schema.Values.FirstOrSelectedValue();
            FilterValuesList globalFilters = Ctrl.WP.GetMergedGlobalFilters(widget.FilePath, widget.TemplateIdOrZero);

            // The v3 paginated path applies only to new formulas. New tables use the non-paginated
            // function call unless they are template drills.
            bool useV3FunctionDrillDown = Ctrl.AddinManager.HasFeatureFlag("enable_drilldown_v3") && WidgetHelpers.IsNewFormula(widget.Config);
            if (WidgetHelpers.IsNewFormula(widget.Config) || WidgetHelpers.IsNewTable(widget.Config))
            {
                DrillDownModel formulaDrillDownModel;
                if (targetTemplateId > 0 && isTemplateDrillDown)
                {
                    var templateData = await Ctrl.TemplatesAPI.GetTemplateDrillDownData(context, targetTemplateId, selectedVal, widget.CustomWidgetFilters, globalFilters, paramsForDrillDown, analytics);
                    formulaDrillDownModel = templateData.Item1;
                    return new (templateData.Item2, formulaDrillDownModel);
                }
                else
                {
                    if (useV3FunctionDrillDown)
                    {
                        var functionData = await Ctrl.WP.FunctionsAPI.GetFunctionDrillDownDataWithPagination(context, widget, selectedVal, widget.CustomWidgetFilters, globalFilters, paramsForDrillDown, analytics);
                        formulaDrillDownModel = functionData.Item1;
                        return new(functionData.Item2, formulaDrillDownModel);
                    }
                    else
                    {
                        var functionData = await Ctrl.WP.FunctionsAPI.GetFunctionDrillDownData(context, widget, selectedVal, widget.CustomWidgetFilters, globalFilters, paramsForDrillDown, analytics);
                        formulaDrillDownModel = functionData.Item1;
                        return new(functionData.Item2, formulaDrillDownModel);
                    }
                }
            }
            else
            {
                // The legacy path takes all drill parameters flattened into one list instead of
                // grouped per dimension.
                var formulaData = await Ctrl.API.GetWidgetDrillDownData(context, widget.Schema.Id, widget.TemplateIdOrZero, selectedVal, widget.CustomWidgetFilters, globalFilters, new(paramsForDrillDown.SelectMany(x => x)), analytics);
                var drillDownModel = formulaData.Item1;
                return new(formulaData.Item2, drillDownModel);
            }
        }

        /// <summary>
        /// Fetches the models for every widget in sequence and records the total time as a single
        /// step.
        /// </summary>
        protected virtual async Task<(MultiParamResultHttp, List<DrillDownModel>)> GetMetricDrillDownModels(ICallContext context, DrillDownContext drillDownContext, DrillDownDataWidget widgetData, AnalyticsData analytics)
        {
            var drillDownModels = new List<DrillDownModel>();
            MultiParamResultHttp multiParamResult = new MultiParamResultHttp();

            RefreshPerformanceSummary perfSummary = new RefreshPerformanceSummary("GetMetricDrillDownModels", analytics.Versions, analytics.RefreshRequestId);

            Stopwatch GetDrillDownDataStopwatch = Stopwatch.StartNew();

            foreach (var widget in widgetData.Widgets.Values)
            {
                var data = await GetDrillDownData(context, widget, widgetData.TemplateId, drillDownContext.IsTemplateDrillDown, drillDownContext.ParamsForDrillDown, analytics);
                // A widget is counted only when its HTTP result is non-null. The empty-schema path
                // in GetDrillDownData returns (null, null), so such widgets are skipped here.
                if (data.Item1 != null)
                {
                    drillDownModels.Add(data.Item2);
                    // Only the last non-null result is kept, so with several widgets the returned
                    // status describes the final one, not all of them.
                    multiParamResult = data.Item1;
                }
            }

            GetDrillDownDataStopwatch.Stop();
            perfSummary.RecordStep("GetDrillDownModels", GetDrillDownDataStopwatch.ElapsedMilliseconds);

            return (multiParamResult, drillDownModels);
        }

        /// <summary>
        /// Returns false on the first non-table or unrefreshed widget under the selection, so one
        /// bad widget aborts the whole drill.
        /// </summary>
        private bool BuildCellsList(ICallContext context, CellSelections cellSelections, Widgets outWidgets)
        {
            IList<Widget> widgets = cellSelections.UniqueWidgets;
            if (widgets.IsNullOrEmpty())
            {
                List<WidgetWrap> widgetWraps = GetWidgetsUnderSelection(context);
                if (widgetWraps.IsNullOrEmpty())
                {
                    LogHelper.Info("No widget found for drilldown.");
                    ReportMetricCellNotDrillable(context, context.RunningApp.Cell.AsRange()?.TryGetFormula());
                    return false;
                }

                foreach (var widgetWrap in widgetWraps)
                {
                    if (!widgetWrap.Widget.Config.IsNewTable() || widgetWrap.Widget.Schema.Values.IsNullOrEmpty())
                    {
                        LogHelper.Warn($"Drill down -> found non table {widgetWrap.Widget.SafeSchemaName()}.");
                        return false;
                    }

                    // A table without loaded data cannot be drilled. The user is asked to refresh
                    // instead.
                    if (widgetWrap.Widget.WidgetDataForTable.IsEmpty)
                    {
                        Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("RefreshDrillDownMessage"));
                        return false;
                    }

                    // Each widget found under the selection is added both to the widget list and
                    // to the selections, keyed by the widget key.
                    widgets.Add(widgetWrap.Widget);
                    cellSelections.Add(new() { Cell = widgetWrap.Cell, Widget = widgetWrap.Widget, Key = widgetWrap.Widget.Key });
                }
            }

            outWidgets.AddRange(widgets);
            return !outWidgets.IsNullOrEmpty();
        }

        /// <summary>
        /// Manual mode stops every sheet write from triggering a recalculation. Returns false on
        /// failure so that RestoreRecalcAfterDraw skips the switch back.
        /// </summary>
        protected bool TrySuppressRecalcForDraw(ICallContext context)
        {
            try
            {
                Ctrl.CalculationModeSwitcher.SwitchToManualMode(context, null, "DrillDown.RenderData");
            }
            catch (Exception e)
            {
                e.LogExceptionError("DrillDown.TrySuppressRecalcForDraw");
                return false;
            }

            LogHelper.Info("DrillDown: requesting manual calc to suppress per-mutation recalc during draw");
            return true;
        }

        protected void RestoreRecalcAfterDraw(ICallContext context, bool suppressed)
        {
            // Restoring without a prior successful switch would set a previous mode that was never
            // saved here.
            if (!suppressed)
                return;

            Stopwatch sw = Stopwatch.StartNew();
            Ctrl.CalculationModeSwitcher.SwitchToPreviousMode(context, null, "DrillDown.RenderData");
            sw.Stop();

            LogHelper.Info($"DrillDown: post-draw single recalc took {sw.ElapsedMilliseconds}ms");
        }

        public override async Task Do(ICallContext context)
        {
            var widgets = new Widgets();
            var cellSelections = new CellSelections();
            if (!BuildCellsList(context, cellSelections, widgets))
            {
                LogHelper.Info("Skip drill down, no valid widgets.");
                return;
            }

            DrillDownContext drillDownContext;
            using (new ExcelAppState(context, false, false, false))
            {
                // The address is taken relative to the selected cell itself, so it carries no
                // sheet or workbook qualifier.
                drillDownContext = new(context.RunningApp.SelectedCell.Address[RelativeTo: context.RunningApp.SelectedCell]);
                Workbook wb = context.RunningApp.Cell.AsRange().Application.ActiveWorkbook;

                // Each task starts as soon as it is added, so fetches for different widgets
                // overlap. GetInitialWidgetData itself is still awaited one widget at a time.
                var tasks = new List<Task<(MultiParamResultHttp, List<DrillDownModel>)>>();
                foreach (var widget in widgets.Values)
                {
                    var widgetData = await widget.GetInitialWidgetData(context);
                    tasks.Add(GetMetricDrillDownModels(context, drillDownContext, widgetData, context.Analytics));
                }

                var dtList = new DrillDownModels();
                var multiParamResults = new List<MultiParamResultHttp>();
                var operandDrillDowns = new List<(OperandDrillDownData, TemplatesResponse)>();
                foreach (var task in tasks)
                {
                    (var multiParamResult, var drillDownModels) = await task;
                    if (drillDownModels.Count > 0)
                    {
                        multiParamResults.Add(multiParamResult);
                        dtList.AddRange(drillDownModels);
                    }

                    // Cancellation is checked only between awaited tasks, so an in-flight fetch
                    // always completes first.
                    if (context.Cts.IsCancellationRequested)
                    {
                        return;
                    }
                }

                LogHelper.Info($"Received {dtList?.Count().ToString() ?? "null"} dtList in ${nameof(DrillDownBase)}.");
                if (dtList.IsNullOrEmpty())
                {
                    // The sheet is created before the outcome is known, so even error and
                    // permission exits leave an empty drill-down sheet behind.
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

                    if (drillDownDimensions.Sections.IsNullOrEmpty())
                    {
                        // Only the first result that is unauthorized or in error is reported, and
                        // the method then stops.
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
                        // With dimensions present, the drill is retried through a table-rows pivot
                        // of the first widget only.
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
                            // Exactly one model is required. Any other count leaves dtList
                            // unchanged, and the unsupported path below is reached.
                            if (drillDownModels.Count == 1)
                            {
                                dtList.Add(drillDownModels.First());
                                multiParamResults.Add(multiParamResult);
                            }
                        }
                    }
                }

                // This loop never repeats: every branch returns. It runs when nothing was
                // drillable or when the counts of models and results disagree, and it reports the
                // first widget as unsupported.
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

                // Display-only fields are removed before the metadata is built, so they never
                // reach the sheet.
                mergedModel.DT = DataTableUtils.RemoveDsplFields(mergedModel.DT);

                // Log parameters before GetParametersString - Debug to avoid spam
                LogHelper.Debug($"===== DRILL DOWN DEBUG: {dtList.Count} widgets =====");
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

                // The parameters are computed from the individual models, not from the merged one.
                var parametersString = drillDownContext.GetParametersString(dtList);

                // The template id and name come from the first model. The metadata lookup below
                // overrides the name when the id is known.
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
                    // This branch is used only when the id is not in the metadata and the DT has
                    // rows. Otherwise the name from the model stays as it was.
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

                // The dimensions and template id used here come from the first widget.
                BuildDrillDownMetaData(context, widgets.Values.FirstOrDefault()?.TemplateIdOrZero ?? 0, drillDownContext, mergedModel, new DrillDownDimensions(context.GetDrillDownDimensions(), widgets));

                var reportData = new DrillDownReportData(parametersString, mergedModel.Report_Title, mergedModel.AllMetricFilters, dtList[0].WidgetKeys, dtList[0].DrillDownOptions, dtList[0].IsRealtime, drillDownContext.SelectedTemplateId, drillDownContext.SelectedTemplateName);

                // The report data is added to the payload before the CSV-or-render decision, so
                // both paths carry it.
                MultiParamResultHttp.AddValue(context.ResultPayload, TalveZoConstants.DrillDownReportKey, reportData.ToDictionary());

                LogHelper.Info($"CSV Generation threshold: RenderedRows={drillDownContext.RenderedRows}/{Ctrl.RenderDataThreshold}, MergedModel.DT.Rows={mergedModel.DT.Rows.Count}, TotalRows={mergedModel.TotalRows}, DrillDownOptions.IsCSVOptionAvailable={dtList[0].DrillDownOptions.IsCSVOptionAvailable}");

                // A large result switches to CSV instead of sheet rendering. The context state is
                // disposed and the reference cleared first, so nothing below can touch it after
                // the early return.
                if (drillDownContext.RenderedRows >= Ctrl.RenderDataThreshold && dtList[0].DrillDownOptions.IsCSVOptionAvailable)
                {
                    drillDownContext.State.Dispose();
                    drillDownContext = null;
                    await HandleDrillDownCsvDownload(context, reportData);
                    return;
                }

                // The break means at most one placeholder entry is ever added, even when several
                // operands exist.
                while (operandDrillDowns.Count < dtList.Count && operandDrillDowns.Count < OperandSelectionConstraints.MaxOperands)
                {
                    operandDrillDowns.Add((new(), null));
                    break;
                }

                var originalTemplateId = widgets.Values.FirstOrDefault()?.TemplateIdOrZero ?? 0;
                var allDimensions = new DrillDownDimensions(context.GetDrillDownDimensions(), widgets);
                var operandCtx = new OperandDrillDownContext(dtList.Count);
                using var batchState = new DrillBatchState(context, wb);
                try
                {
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
                        // The row index continues from the batch watermark, so each operand's
                        // metadata follows the rows already written.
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

                // Range selection is offered only for multi-operand drills that have at least one
                // entry.
                if (dtList.Count > 1 && operandDrillDowns.Count > 0)
                {
                    var rangeAllMappings = OperandSelectionConstraints.SelectObject(
                        operandDrillDowns,
                        (OperandDrillDownData operand, TemplatesResponse template) => new RangeMapping(operand.Dimensions, template));
                    SelectableDrillDownHelper.Select(context, rangeAllMappings);
                }
            }
        }

        private async Task RenderOperandTab(ICallContext context, Workbook wb, DrillDownContext drillDownContext, DrillDownModel operand, int originalTemplateId, DrillDownDimensions allDimensions)
        {
            string tabName = DrillDownSheetNames.ForOperand(_drillDownPrefix, operand.TabName);
            // An operand with no rows still gets its own tab with a header and explanatory lines,
            // so the tab count matches the operand count.
            if (operand.DT == null || operand.DT.Rows.Count == 0)
            {
                LogHelper.Info($"DrillDown operand tab {operand.OperandMetricId}: no rows (failed={operand.OperandFailed})");
                drillDownContext.DrillDownDataSheet = wb.AddUniqueSheet(
                    tabName,
                    (_Worksheet)wb.ActiveSheet,
                    rightAligned: true);
                WriteDrillHeader(drillDownContext, originalTemplateId, allDimensions);
                string emptyMsg = Ctrl.RM.GetString("DrillDownNoRecordsWarn");
                string errorSuffix = $"{Ctrl.RM.GetString("ErrorBuildingDrillDownError")} {Ctrl.RM.GetString("CheckTalveZoRibbonWarn")}";
                IReadOnlyList<string> lines = EmptyOperandTabLines(
                    operand,
                    emptyMsg,
                    EmptyOperandNote,
                    errorSuffix);
                for (int i = 0; i < lines.Count; i++)
                {
                    // The lines start at row 3, below the header in row 1.
                    drillDownContext.DrillDownDataSheet.Cells[3 + i, 1] = lines[i];
                }
                return;
            }

            // Columns are renamed and ordered before rendering, so the written headers use the
            // final names.
            RenameAndOrderColumns(operand.DT, drillDownContext);
            await RenderData(
                context,
                wb,
                drillDownContext,
                operand,
                originalTemplateId,
                allDimensions,
                tabName);
        }

        private void WriteDrillHeader(DrillDownContext drillDownContext, int originalTemplateId, DrillDownDimensions allDimensions)
        {
            var cell = drillDownContext.DrillDownDataSheet.Cells[1, 1];
            cell.Value = "Table:";
            cell.Font.Bold = true;

            cell = drillDownContext.DrillDownDataSheet.Cells[1, 2];
            cell.Value = drillDownContext.SelectedTemplateId;
            cell.Font.Bold = true;

            cell = drillDownContext.DrillDownDataSheet.Cells[1, 3];
            cell.Value = drillDownContext.SelectedTemplateName;
            cell.Font.Bold = true;

            cell = drillDownContext.DrillDownDataSheet.Cells[1, 4];
            // For metric drills this cell shows the template-drill flag. Otherwise it is true when
            // the drilled template differs from the original.
            cell.Value = drillDownContext.IsMetricDrill ? drillDownContext.IsTemplateDrillDown : (drillDownContext.SelectedTemplateId != originalTemplateId);
            cell.Font.Bold = true;

            cell = drillDownContext.DrillDownDataSheet.Cells[1, 5];
            cell.Value = drillDownContext.IsMetricDrill ? DrillDownFavoriteHeader.MetricToken(drillDownContext.MetricLevel) : "Source:";
            cell.Font.Bold = true;

            // Dimension header cells start at column F, after the five fixed cells.
            int index = 6;
            var groupByDrillId = allDimensions.GroupByDrillId();
            foreach (var sectionValues in DrillDownHeaderText.HeaderCells(groupByDrillId, CultureInfo.CurrentCulture))
            {
                // Each section's cells share one color.
                var sectionColor = ColorTranslator.ToOle(Color.FromArgb(_random.Next(200, 250), _random.Next(150, 250), _random.Next(150, 250)));
                foreach (var value in sectionValues)
                {
                    Range headerCell = drillDownContext.DrillDownDataSheet.Cells[1, index];
                    headerCell.Value = value;
                    headerCell.TrySetColor(sectionColor);
                    index++;
                }
            }
        }

        public async Task<(DownloadedFileData, MultiParamResultHttp)> HandleDrillDownCsvDownload(ICallContext context, DrillDownReportData reportData, string fileName = null)
        {
            (var data, var httpResult) = await Ctrl.API.DrillDownDownloadCsv(context, reportData);

            if (data != null)
            {
                // A server-side file is fetched only when the response gives a URL and no local
                // path. Otherwise the data is returned as it is.
                if (data.Path.IsNullOrEmpty() && !data.Url.IsNullOrEmpty())
                {
                    return (await Ctrl.API.DownloadDrillDownFile(context, data.Url, true, true, ShowDrillDownCsvMessageBox, fileName), httpResult);
                }
            }

            return (data, httpResult);
        }

        public void HandleDrillDownFileDownloadedResult(ICallContext context, DownloadedFileData data, MultiParamResultHttp httpResult)
        {
            // 405 is treated as a permission refusal, with a warning instead of an error.
            if (httpResult.HttpCode == HttpStatusCode.MethodNotAllowed)
            {
                Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("DrillDownNoPermissionMessage"), false, "Close");
                LogHelper.Warn($"DrillDown -> Warning downloading CSV, Error Code = {httpResult.HttpCode}");
            }
            else if (!httpResult.Success)
            {
                Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("ErrorDownloadingDrillDownCsv"));
                LogHelper.Error($"DrillDown -> Error downloading CSV, Error Code = {httpResult.HttpCode}");
            }
            else
            {
                // The file is opened only if the user picks "Open File".
                if (ShowDrillDownOpenCsvMessageBox(context))
                {
                    LogHelper.Info($"DrillDown -> Opening downloaded file = {data.Path}");
                    Ctrl.ProcessManager.ShellRun(data.Path);
                }
            }
        }

        public virtual bool ShowDrillDownCsvMessageBox(ICallContext context)
        {
            String drillDownTooLargeMsg = Ctrl.RM.GetString("DrillDownFileTooLargeMsg");
            LogHelper.Info(drillDownTooLargeMsg);
            var drillDownResult = MessageBox.Show(drillDownTooLargeMsg, Ctrl.RM.GetString("TalveZo"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            // Only OK counts as consent. Cancel or closing the dialog returns false.
            return drillDownResult == DialogResult.OK;
        }

        private bool ShowDrillDownOpenCsvMessageBox(ICallContext context)
        {
            String drillDownCsvMsg = Ctrl.RM.GetString("DrillDownOpenCsvMsg");
            return Ctrl.Alerts.InfoMessage(drillDownCsvMsg, true, "Open File", "Close");
        }

        protected void BuildDrillDownMetaData(ICallContext context, int originalTemplateId, DrillDownContext drillDownContext, DrillDownModel mergedModel, DrillDownDimensions allDimensions)
        {
            var timestampColumns = new HashSet<string>(mergedModel.Fields.Where(a => a.Type == Types.DATE_TYPE).Select(k => k.Name));
            // The array matches the DataTable shape exactly, which the range bounds below rely on.
            var dataArray = new object[mergedModel.DT.Rows.Count, mergedModel.DT.Columns.Count];
            for (int row = 0; row < mergedModel.DT.Rows.Count; row++)
            {
                // On cancellation nothing has been written yet, because the whole array is
                // assigned only after the loop.
                if (context.Cts.IsCancellationRequested)
                {
                    return;
                }

                for (int column = 0; column < mergedModel.DT.Columns.Count; column++)
                {
                    try
                    {
                        string columnName = mergedModel.DT.Columns[column].ColumnName;
                        if (timestampColumns.Contains(columnName))
                        {
                            try
                            {
                                // DBNull dates leave their array slot null, so the cell stays
                                // empty. The continue skips the generic copy below.
                                if (mergedModel.DT.Rows[row][column] != DBNull.Value)
                                {
                                    // Date columns arrive as Unix timestamps and are converted to
                                    // OLE Automation dates, so Excel can format them as dates.
                                    var oaDate = ((long)Convert.ChangeType(mergedModel.DT.Rows[row][column], TypeCode.Int64)).UnixTimestampToUtcDateTime().ToOADateLong();
                                    dataArray[row, column] = oaDate;
                                }
                                continue;
                            }
                            catch (Exception e)
                            {
                                e.LogExceptionWarn("timestampColumns ->UnixTimestampToDateTime");
                                continue;
                            }
                        }

                        var rowvalue = mergedModel.DT.Rows[row][column];
                        if (rowvalue is string x)
                        {
                            // A leading '=' would make Excel treat the text as a formula when the
                            // array is assigned. The apostrophe forces plain text. Values that
                            // start with the hyperlink function stay live formulas so links remain
                            // clickable.
                            if (x.Length > 0 && x[0].Equals('=') && !x.StartsWithNoCase("=" + AppExtensions.HyperLinkFunction))
                            {
                                x = x.Insert(0, "'");
                                rowvalue = x;
                            }

                            dataArray[row, column] = rowvalue;
                            continue;
                        }

                        dataArray[row, column] = rowvalue;
                    }
                    catch (Exception e)
                    {
                        e.LogExceptionWarn($"Can't set value for row={row} cell={column}");
                    }
                }
            }

            // Data starts at row 4. Rows 1 to 3 are kept for the header and messages. For example,
            // 10 rows and 5 columns fill A4:E13.
            Range fromCell = drillDownContext.DrillDownDataSheet.Cells[4, 1];
            LogHelper.Info($"Start assign:{fromCell.TryGetAddress()}");
            Range toCell = drillDownContext.DrillDownDataSheet.Cells[3 + mergedModel.DT.Rows.Count, mergedModel.DT.Columns.Count];
            LogHelper.Info($"End assign:{toCell.TryGetAddress()}");
            // A single bulk assignment writes every value in one interop call instead of one call
            // per cell.
            drillDownContext.DrillDownDataSheet[fromCell, toCell].Value = dataArray;

            // The header is written after the data, so header values win if both touch row 1.
            WriteDrillHeader(drillDownContext, originalTemplateId, allDimensions);
        }

        private DrillDownModel CreateMergedModel(DrillDownModels dtList)
        {
            // The first model is reused as the merge target and is changed in place. After this
            // call dtList[0].DT holds every operand's rows.
            var mergedModel = dtList[0];
            for (int i = 1; i < dtList.Count; i++)
            {
                var drillDownModel = dtList[i];
                mergedModel.DT.AppendData(drillDownModel.DT);
                mergedModel.Fields = new AxisList(mergedModel.Fields.Union(drillDownModel.Fields));
                mergedModel.EmptyFields = new AxisList(mergedModel.EmptyFields.Union(drillDownModel.EmptyFields));
            }

            // Union deduplicates only by the items' own equality, so fields are also reduced to
            // one per Id. The first occurrence wins, which gives the first model's definition.
            mergedModel.Fields = new AxisList(mergedModel.Fields.DistinctBy(b => b.Id));
            mergedModel.EmptyFields = new AxisList(mergedModel.EmptyFields.DistinctBy(b => b.Id));

            return mergedModel;
        }
    }
}
