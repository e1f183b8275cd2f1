/*
 * Fetches drill-down data for a widget and writes it into Excel worksheets. GetDrillDownData picks
 * one of four data sources from the widget's config, a feature flag and the target template, and
 * returns the HTTP result paired with the model. BuildCellsList decides which widgets a selection
 * drills into. RenderOperandTab either writes an explanatory empty tab or hands the operand to
 * RenderData. BuildDrillDownMetaData writes data rows from row 4 and the header in row 1 through
 * WriteDrillHeader. TrySuppressRecalcForDraw and RestoreRecalcAfterDraw are meant as a pair around
 * drawing, and the CSV methods download a report and report the outcome.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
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


using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;

using Talvezo.DotNet.Models;
using Timer = System.Threading.Timer;
using AddinManagers;

using MessageBox = System.Windows.Forms.MessageBox;
using System.Net;


namespace AddinMenu.MenuHandlers.DrillDown
{
    public abstract partial class DrillDownBase : MenuHandlerBase
    {
        /// <summary>
        /// Returns (http result, model), swapping the (model, http) order the APIs give back, and
        /// (null, null) when the schema has no values. New-formula or new-table widgets use the
        /// template API for a positive target with isTemplateDrillDown set, otherwise a function
        /// API; all other widgets use the widget API.
        /// </summary>
        protected virtual async Task<Tuple<MultiParamResultHttp, DrillDownModel>> GetDrillDownData(ICallContext context, Widget widget, int targetTemplateId, bool isTemplateDrillDown, List<DrillDownDimensions> paramsForDrillDown, AnalyticsData analytics)
        {
            if (widget.Schema.Values.IsNullOrEmpty())
            {
                return new(null, null);
            }
            LogHelper.Info($"DrillDown target: source={widget.TemplateIdOrZero} target={targetTemplateId} " +
                      $"isTemplateDrill={isTemplateDrillDown} kind={widget.Kind}");
            // Every route below uses this one value, taken from the schema values already checked
            // as non-empty.
            var selectedVal = widget.Schema.Values.FirstOrSelectedValue();
            FilterValuesList globalFilters = Ctrl.WP.GetMergedGlobalFilters(widget.FilePath, widget.TemplateIdOrZero);

            // The flag alone is not enough: the widget must also be a new formula, so a new-table
            // widget always takes the non-paginated function call.
            bool useV3FunctionDrillDown = Ctrl.AddinManager.HasFeatureFlag("enable_drilldown_v3") && WidgetHelpers.IsNewFormula(widget.Config);
            if (WidgetHelpers.IsNewFormula(widget.Config) || WidgetHelpers.IsNewTable(widget.Config))
            {
                DrillDownModel formulaDrillDownModel;
                // A target id of zero or below goes to the function path even when
                // isTemplateDrillDown is true.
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
                // This API takes a single collection, so the per-drill dimension lists are
                // flattened into one with SelectMany.
                var formulaData = await Ctrl.API.GetWidgetDrillDownData(context, widget.Schema.Id, widget.TemplateIdOrZero, selectedVal, widget.CustomWidgetFilters, globalFilters, new(paramsForDrillDown.SelectMany(x => x)), analytics);
                var drillDownModel = formulaData.Item1;
                return new(formulaData.Item2, drillDownModel);
            }
        }

        /// <summary>
        /// Uses the widgets already in the selection when there are any. Otherwise it looks up
        /// widgets under the selection, and every one must be a new table with schema values and
        /// loaded table data. The first failing widget returns false, leaving earlier ones already
        /// added to the selection. The result is true only when outWidgets ends up non-empty.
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
                    // A single non-table widget under the selection cancels the whole drill, not
                    // just that widget.
                    if (!widgetWrap.Widget.Config.IsNewTable() || widgetWrap.Widget.Schema.Values.IsNullOrEmpty())
                    {
                        LogHelper.Warn($"Drill down -> found non table {widgetWrap.Widget.SafeSchemaName()}.");
                        return false;
                    }

                    // Empty table data needs a refresh before drilling, so the user is told
                    // instead of getting an empty tab.
                    if (widgetWrap.Widget.WidgetDataForTable.IsEmpty)
                    {
                        Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("RefreshDrillDownMessage"));
                        return false;
                    }

                    // The widget goes into the selection's widget list and into a new selection
                    // entry, so the cell stays linked to its widget for later steps.
                    widgets.Add(widgetWrap.Widget);
                    cellSelections.Add(new() { Cell = widgetWrap.Cell, Widget = widgetWrap.Widget, Key = widgetWrap.Widget.Key });
                }
            }

            outWidgets.AddRange(widgets);
            return !outWidgets.IsNullOrEmpty();
        }

        /// <summary>
        /// Returns whether manual mode was actually set. That result must be passed to
        /// RestoreRecalcAfterDraw so the previous mode is restored only when it was changed here. A
        /// failed switch is logged and treated as not suppressed.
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
            if (!suppressed)
                return;

            // The timing covers the switch back, which is where the one deferred recalculation
            // happens.
            Stopwatch sw = Stopwatch.StartNew();
            Ctrl.CalculationModeSwitcher.SwitchToPreviousMode(context, null, "DrillDown.RenderData");
            sw.Stop();

            LogHelper.Info($"DrillDown: post-draw single recalc took {sw.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// A null or row-less table gets a new uniquely named sheet based on the active sheet, with
        /// the normal header in row 1 and message lines from A3 down. Otherwise columns are renamed
        /// and ordered in place before RenderData draws the tab.
        /// </summary>
        private async Task RenderOperandTab(ICallContext context, Workbook wb, DrillDownContext drillDownContext, DrillDownModel operand, int originalTemplateId, DrillDownDimensions allDimensions)
        {
            string tabName = DrillDownSheetNames.ForOperand(_drillDownPrefix, operand.TabName);
            if (operand.DT == null || operand.DT.Rows.Count == 0)
            {
                LogHelper.Info($"DrillDown operand tab {operand.OperandMetricId}: no rows (failed={operand.OperandFailed})");
                drillDownContext.DrillDownDataSheet = wb.AddUniqueSheet(
                    tabName,
                    (_Worksheet)wb.ActiveSheet,
                    true);
                WriteDrillHeader(drillDownContext, originalTemplateId, allDimensions);
                string emptyMsg = Ctrl.RM.GetString("DrillDownNoRecordsWarn");
                string errorSuffix = $"{Ctrl.RM.GetString("ErrorBuildingDrillDownError")} {Ctrl.RM.GetString("CheckTalveZoRibbonWarn")}";
                IReadOnlyList<string> lines = EmptyOperandTabLines(
                    operand,
                    emptyMsg,
                    EmptyOperandNote,
                    errorSuffix);
                // Each line takes its own row in column A, so three lines fill A3, A4 and A5.
                for (int i = 0; i < lines.Count; i++)
                {
                    drillDownContext.DrillDownDataSheet.Cells[3 + i, 1] = lines[i];
                }
                return;
            }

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

        /// <summary>
        /// Writes row 1 in bold: "Table:", template id, template name, a flag and a source label in
        /// A to E, then the dimension header cells from column F. For a metric drill the flag is
        /// IsTemplateDrillDown; otherwise it records whether the selected template differs from the
        /// original.
        /// </summary>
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
            cell.Value = drillDownContext.IsMetricDrill ? drillDownContext.IsTemplateDrillDown : (drillDownContext.SelectedTemplateId != originalTemplateId);
            cell.Font.Bold = true;

            cell = drillDownContext.DrillDownDataSheet.Cells[1, 5];
            cell.Value = drillDownContext.IsMetricDrill ? DrillDownFavoriteHeader.MetricToken(drillDownContext.MetricLevel) : "Source:";
            cell.Font.Bold = true;

            int index = 6;
            var groupByDrillId = allDimensions.GroupByDrillId();
            // Sections fill columns left to right, so sections of 2 and 3 values take F:G and H:J.
            // Random.Next excludes its upper bound, giving red 200–249 and green and blue 150–249,
            // which keeps the colors light.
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

        /// <summary>
        /// Passes the downloader's pair through unchanged, so callers can hand it to
        /// HandleDrillDownFileDownloadedResult.
        /// </summary>
        public async Task<(DownloadedFileData, MultiParamResultHttp)> HandleDrillDownCsvDownload(ICallContext context, DrillDownReportData reportData, string fileName = null)
        {
            // The report's CSV is downloaded by its id (GetDownloadedDrillDownCsv), which also
            // tells the user the outcome.
            (var data, var httpResult) = await GetDownloadedDrillDownCsv(context, reportData, fileName);

            return (data, httpResult);
        }

        /// <summary>
        /// 405 is checked before the general failure so it shows a permission warning rather than
        /// the download error. On success the file is opened with the shell only if the user picks
        /// the open option.
        /// </summary>
        public void HandleDrillDownFileDownloadedResult(ICallContext context, DownloadedFileData data, MultiParamResultHttp httpResult)
        {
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
                if (ShowDrillDownOpenCsvMessageBox(context))
                {
                    LogHelper.Info($"DrillDown -> Opening downloaded file = {data.Path}");
                    Ctrl.ProcessManager.ShellRun(data.Path);
                }
            }
        }

        /// <summary>
        /// Returns true only when the user presses OK; Cancel or closing the box gives false.
        /// </summary>
        public virtual bool ShowDrillDownCsvMessageBox(ICallContext context)
        {
            String drillDownTooLargeMsg = Ctrl.RM.GetString("DrillDownFileTooLargeMsg");
            LogHelper.Info(drillDownTooLargeMsg);
            var drillDownResult = MessageBox.Show(drillDownTooLargeMsg, Ctrl.RM.GetString("TalveZo"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            return drillDownResult == DialogResult.OK;
        }

        private bool ShowDrillDownOpenCsvMessageBox(ICallContext context)
        {
            String drillDownCsvMsg = Ctrl.RM.GetString("DrillDownOpenCsvMsg");
            // The true result is the user's choice to open the file, as
            // HandleDrillDownFileDownloadedResult uses it.
            return Ctrl.Alerts.InfoMessage(drillDownCsvMsg, true, "Open File", "Close");
        }

        /// <summary>
        /// Copies the table into an object[rows, columns] array, converts date-typed columns from
        /// Unix timestamps to Excel date numbers and escapes formula-like strings. It then writes
        /// the whole block from A4 and the header in row 1. A cancellation stops the loop and
        /// returns before anything is written. A cell whose conversion throws is logged and left
        /// empty.
        /// </summary>
        protected void BuildDrillDownMetaData(ICallContext context, int originalTemplateId, DrillDownContext drillDownContext, DrillDownModel mergedModel, DrillDownDimensions allDimensions)
        {
            // Date columns are recognised by name from the model's fields, so a DataTable column
            // missing from Fields is copied as is.
            var timestampColumns = new HashSet<string>(mergedModel.Fields.Where(a => a.Type == Types.DATE_TYPE).Select(k => k.Name));
            var dataArray = new object[mergedModel.DT.Rows.Count, mergedModel.DT.Columns.Count];
            for (int row = 0; row < mergedModel.DT.Rows.Count; row++)
            {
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
                                // DBNull is not converted and leaves the array slot null, which
                                // writes an empty cell.
                                if (mergedModel.DT.Rows[row][column] != DBNull.Value)
                                {
                                    // The value is coerced to Int64, read as a Unix timestamp in
                                    // UTC and turned into an OLE Automation date number that Excel
                                    // shows as a date once formatted.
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
                            // A leading apostrophe makes Excel store the text instead of
                            // evaluating it, so "=SUM(A1)" becomes "'=SUM(A1)". Hyperlink formulas
                            // are left as they are so they still produce links.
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

            Range fromCell = drillDownContext.DrillDownDataSheet.Cells[4, 1];
            LogHelper.Info($"Start assign:{fromCell.TryGetAddress()}");
            // Data starts in row 4, so the last row is 3 plus the row count: 10 rows by 5 columns
            // fills A4:E13.
            Range toCell = drillDownContext.DrillDownDataSheet.Cells[3 + mergedModel.DT.Rows.Count, mergedModel.DT.Columns.Count];
            LogHelper.Info($"End assign:{toCell.TryGetAddress()}");
            // The whole array goes to the range in one assignment rather than cell by cell.
            drillDownContext.DrillDownDataSheet[fromCell, toCell].Value = dataArray;

            WriteDrillHeader(drillDownContext, originalTemplateId, allDimensions);
        }

        /// <summary>
        /// Expects at least one model and changes the first one in place: the other tables' rows
        /// are appended to it and their field lists are merged into it. Union only removes equal
        /// items, so fields are then made distinct by Id, keeping the first one seen.
        /// </summary>
        private DrillDownModel CreateMergedModel(DrillDownModels dtList)
        {
            var mergedModel = dtList[0];
            for (int i = 1; i < dtList.Count; i++)
            {
                var drillDownModel = dtList[i];
                mergedModel.DT.AppendData(drillDownModel.DT);
                mergedModel.Fields = new AxisList(mergedModel.Fields.Union(drillDownModel.Fields));
                mergedModel.EmptyFields = new AxisList(mergedModel.EmptyFields.Union(drillDownModel.EmptyFields));
            }

            mergedModel.Fields = new AxisList(mergedModel.Fields.DistinctBy(b => b.Id));
            mergedModel.EmptyFields = new AxisList(mergedModel.EmptyFields.DistinctBy(b => b.Id));

            return mergedModel;
        }
    }
}
