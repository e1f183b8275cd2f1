/*
 * Builds drill-down parameters for one target widget from the selected cells, filling
 * DrillDownDimensions and TestQueries and reporting through Run's result whether there is anything
 * to drill into. For each sub-cell inside an Excel table, when the widget has table data, the
 * parameters come from the cell's table row. For other cells that have a formula, the formula is
 * re-entered while the custom functions are in evaluate mode, and whatever they collect in
 * EffectedWidgetCalls is copied. Either way, the collected parameter lists go through
 * _targetWidget.BuildDrillDown. Cells must be set before Run is called.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using ExcelExtensions;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinAPI.CommonTasks
{
    public class BuildDrillDownParams : ICommonTask
    {
        /// <summary>
        /// Set only when a table cell is not on a pivot column; it is not reset at the start of
        /// Run.
        /// </summary>
        public string CustomError { get; protected set; }
        public IList<Excel.Range> Cells { private get; set; }
        /// <summary>
        /// Never cleared in Run, so repeated Run calls on one instance keep adding to the same
        /// list.
        /// </summary>
        public DrillDownDimensions DrillDownDimensions { get; } = new();
        public FunctionDataQueries TestQueries { get; private set; } = new();

        private readonly Widget _targetWidget;
        private readonly ICustomFunctions _customFunctions;
        /// <summary>
        /// Settable so the re-entry step can be swapped out; by default it calls ForceChangeFormula
        /// on the cell and reports whether that worked.
        /// </summary>
        public Func<object, bool> ReEnterFormula { get; set; } = cell => ((Excel.Range)cell).ForceChangeFormula();

        public BuildDrillDownParams(Widget targetWidget, ICustomFunctions customFunctions)
        {
            _customFunctions = customFunctions;
            _targetWidget = targetWidget;
        }

        public async Task<bool> Run(ICallContext context)
        {
            LogHelper.Info($@"Start BuildDrillDownParams, widget={_targetWidget.Key} Cells count={Cells.Count}");
            // Cleared first so that the TestQueries snapshot taken after each cell holds only
            // queries added during this run.
            _targetWidget.TestDataQueries.Clear();
            foreach (var cell in Cells)
            {
                LogHelper.Info($@"BuildDrillDownParams try address {cell.TryGetAddress()}");
                // Enumerating a range yields each single cell, so a multi-cell selection is
                // handled one cell at a time.
                foreach (Excel.Range subCell in cell)
                {
                    if (context.Cts.IsCancellationRequested)
                    {
                        LogHelper.Warn("BuildDrillDownParams, task is cancelled.");
                        return false;
                    }

                    LogHelper.Info($@"GetTalveZoFunctionsList {subCell.TryGetAddress()}");
                    Dictionary<string, WidgetResultList> talveZoFunctionLists = null;
                    if (subCell.ListObject != null && _targetWidget.WidgetDataForTable != null)
                    {
                        var tempCell = subCell;

                        var resultForWidget = new Dictionary<string, WidgetResultList>()
                        {
                            [_targetWidget.KeyAndType] = new (_targetWidget.KeyAndType)
                            {
                                ParamsLists =
                                {
                                    [DataProcessingExtensions.DefaultAgg] = new (_targetWidget.KeyAndType),
                                },
                            },
                        };

                        var listFuncParams = new List<KeyValuePair<string, object>>();
                        var pivotAdded = false;
                        // Converts the sheet column to a 1-based table column: a table starting in
                        // sheet column C (3) with the cell in column E (5) gives 5 - 3 + 1 = 3, so
                        // table columns 3, 2 and 1 are visited.
                        var startColumn = tempCell.Column - tempCell.ListObject.Range.Column + 1;
                        // Walks left from the selected column to the table's column 1, collecting one
                        // parameter per table column; stepping stops early if the cell leaves the
                        // table.
                        for (int colIndex = startColumn; colIndex >= 1; colIndex--)
                        {
                            try
                            {
                                LogHelper.Info($@"Cell is {tempCell.TryGetAddress()}");
                                if (tempCell.ListObject == null)
                                {
                                    break;
                                }

                                var column = tempCell.ListObject.ListColumns[colIndex];
                                var formattedColumnName = column.Name;
                                var fieldForColumn = _targetWidget.WidgetDataForTable.Fields.GetByFormattedName(formattedColumnName);
                                if (fieldForColumn == null)
                                {
                                    LogHelper.Warn($@"Col name {formattedColumnName} not found in widget data table. Refresh missing?");
                                    // Unknown column names are skipped, but the finally block
                                    // still moves tempCell left so it stays aligned with colIndex.
                                    continue;
                                }

                                // The column the user picked must be a pivot field. Returning here
                                // still runs the finally block but discards the collected
                                // parameters.
                                if (startColumn == colIndex && !fieldForColumn.IsPivot)
                                {
                                    CustomError = "This option is available only on the dimension fields of the table.";
                                    LogHelper.Warn(CustomError);
                                    return false;
                                }

                                // Only the first pivot field, which is the start column itself, is
                                // added; other pivot columns further left are skipped.
                                if (pivotAdded && fieldForColumn.IsPivot)
                                {
                                    continue;
                                }

                                if (fieldForColumn.IsPivot)
                                {
                                    pivotAdded = fieldForColumn.IsPivot;
                                    // A pivot field contributes its value format instead of the
                                    // cell value.
                                    listFuncParams.Add(new KeyValuePair<string, object>(fieldForColumn.Name, fieldForColumn.ExcelValueFormat));
                                }
                                else
                                {
                                    var cellValue = tempCell.Value;
                                    if (cellValue is DateTime dt)
                                    {
                                        // Dates are passed as OLE Automation date numbers rather
                                        // than DateTime objects.
                                        listFuncParams.Add(new KeyValuePair<string, object>(fieldForColumn.Name, DateUtils.ToOADateLong(dt)));
                                    }
                                    else
                                    {
                                        listFuncParams.Add(new KeyValuePair<string, object>(fieldForColumn.Name, cellValue));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // An error on one column is logged, and the walk continues with
                                // the next column to the left.
                                ExceptionUtils.LogExceptionError(ex);
                            }
                            finally
                            {
                                // Stepping is skipped at column 1, so the walk never moves left of
                                // the table's first column.
                                if (colIndex > 1)
                                {
                                    tempCell = tempCell.PrevCol();
                                }
                            }
                        }

                        if (listFuncParams.Count > 0)
                        {
                            // The whole row becomes one WidgetResult under the default aggregation
                            // key, in the shape the formula path produces.
                            resultForWidget[_targetWidget.KeyAndType].ParamsLists[DataProcessingExtensions.DefaultAgg].Add(new WidgetResult(listFuncParams));

                            talveZoFunctionLists = new Dictionary<string, WidgetResultList>(resultForWidget);
                        }
                    }
                    else if (!subCell.HasFormulaValue())
                    {
                        LogHelper.Info($@"Skipping cell {subCell.TryGetAddress()} since it's empty formula.");
                        continue;
                    }

                    try
                    {
                        if (talveZoFunctionLists == null)
                        {
                            // The target address is built as [file name]sheet!address from the
                            // workbook file name, sheet name and cell address.
                            _customFunctions.TargetDrillDownAddress = $@"[{FilesUtils.GetFileNameOnly(context.FilePath)}]{subCell.TryGetParentSheetName()}!{subCell.TryGetAddress()}";
                            LogHelper.Info($"Changing formula {subCell.Formula} - target address {_customFunctions.TargetDrillDownAddress}");

                            _customFunctions.EvaluateMode = true;
                            // If re-entry reports failure, talveZoFunctionLists stays null and
                            // this cell adds no dimensions.
                            if (ReEnterFormula(subCell))
                            {
                                talveZoFunctionLists = new Dictionary<string, WidgetResultList>(_customFunctions.EffectedWidgetCalls);
                            }
                        }
                    }
                    finally
                    {
                        LogHelper.Debug("Restoring formula");
                        TestQueries = new FunctionDataQueries(_targetWidget.TestDataQueries);
                        _customFunctions.EvaluateMode = false;
                        _customFunctions.TargetDrillDownAddress = null;
                    }

                    subCell.TryGetParentSheet().SafeSelect();

                    // Only results recorded under this widget's key and type are used; results for
                    // other widgets are ignored.
                    if (!talveZoFunctionLists.IsNullOrEmpty() && talveZoFunctionLists.ContainsKey(_targetWidget.KeyAndType))
                    {
                        // Ids restart at 1 for each sub-cell and increase across every parameter
                        // list under every key, so for example two keys with two lists each give
                        // ids 1 to 4.
                        var currId = 1;
                        foreach (var drillDownTalveZoFunctionParamsKey in talveZoFunctionLists[_targetWidget.KeyAndType].ParamsLists.Keys)
                        {
                            foreach (var talveZoFunctionParams in talveZoFunctionLists[_targetWidget.KeyAndType].ParamsLists[drillDownTalveZoFunctionParamsKey])
                            {
                                LogHelper.Info($@"Extracted parameters of the function count = {talveZoFunctionParams.Params.Count}");
                                var newDimensions = _targetWidget.BuildDrillDown(talveZoFunctionParams.Params, drillDownTalveZoFunctionParamsKey, currId++);
                                if (newDimensions.IsNullOrEmpty())
                                {
                                    LogHelper.Warn($"No Params for building drill down for {_targetWidget.Key}");
                                }
                                else
                                {
                                    DrillDownDimensions.AddRange(newDimensions);
                                }
                            }
                        }
                    }
                }
            }

            // New formula and new table configurations report success even when no dimensions were
            // built.
            if (_targetWidget.Config.IsNewFormula() || _targetWidget.Config.IsNewTable())
            {
                return true;
            }

            if (_targetWidget.Config.IsMetric())
            {
                // Metric widgets succeed on collected test queries rather than on drill-down
                // dimensions.
                return !TestQueries.IsNullOrEmpty();
            }

            LogHelper.Info($@"DrillDownDimensions->params count={DrillDownDimensions.Count}");
            return !DrillDownDimensions.IsNullOrEmpty();
        }
    }
}
