/*
 * Turns the cells the user picked into drill-down dimensions for one widget, collected in
 * DrillDownDimensions. A cell inside an Excel table that the widget has table data for gets its
 * parameters from the fields of that table row. Any other cell, or a table cell that yields no
 * parameters, has its formula recomputed in evaluate mode so the custom functions record the
 * widget calls it makes. Each parameter set is passed to the widget's BuildDrillDown. Cells must
 * be set before Run.
 */
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Date;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Logging;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.Models.Functions;

namespace AddinAPI.CommonTasks
{
    public class BuildDrillDownParams : ICommonTask
    {
        /// <summary>
        /// Results from every cell are appended here; Run never clears it, so a second Run on the
        /// same instance adds to the earlier results.
        /// </summary>
        public DrillDownDimensions DrillDownDimensions { get; } = new DrillDownDimensions();
        /// <summary>
        /// Replaced from the widget's TestDataQueries each time a cell reaches the evaluation step.
        /// </summary>
        public FunctionDataQueries TestQueries { get; private set; } = new();

        public BuildDrillDownParams(Widget targetWidget, ICustomFunctions customFunctions)
        {
            _customFunctions = customFunctions;
            _targetWidget = targetWidget;
        }
        /// <summary>
        /// Must be set before Run, which reads Cells.Count straight away; each Range may span
        /// several cells and is walked cell by cell.
        /// </summary>
        public IList<Range> Cells { private get; set;}
        /// <summary>
        /// Set only when a table cell is not on a pivot field; Run then returns false.
        /// </summary>
        public string CustomError { get; protected set; }
        private readonly Widget _targetWidget;
        private readonly ICustomFunctions _customFunctions;
        public async Task<bool> Run(ICallContext context)
        {
            try
            {
                LogHelper.Info($"Start BuildDrillDownParams, widget={_targetWidget.Key} Cells count={Cells.Count}");
                foreach (Range cell in Cells)
                {
                    LogHelper.Info($"BuildDrillDownParams try address {cell.TryGetAddress()}");

                    // Enumerating a Range gives its single cells, so a multi-cell selection is
                    // handled one cell at a time.
                    foreach (Range c in cell)
                    {
                        // Cancellation is checked before each cell; returning false keeps whatever
                        // dimensions earlier cells already added.
                        if (context.Cts.IsCancellationRequested)
                        {
                            LogHelper.Warn($"BuildDrillDownParams, task is cancelled.");
                            return false;
                        }

                        LogHelper.Info($"GetTalveZoFunctionsList {c.TryGetAddress()}");
                        Dictionary<string, WidgetResultList> call = null;

                        // Table path: parameters come from the row's columns, not from a formula.
                        if (c.ListObject != null && _targetWidget.WidgetDataForTable != null)
                        {
                            Range currentCell = c;
                            // One widget entry with one list under the default aggregation key,
                            // the same shape EffectedWidgetCalls has on the formula path.
                            Dictionary<string, WidgetResultList> wrl = new() { [_targetWidget.Key] = new WidgetResultList(_targetWidget.Key) };
                            wrl[_targetWidget.Key].ParamsLists[AddinInterfaces.DataProcessingExtensions.DefaultAgg] = new WidgetResultList(_targetWidget.Key);

                            List<KeyValuePair<string, object>> slicers = new();
                            bool isPivot = false;
                            // Position of the cell within the table, counted from 1; for a table
                            // starting in column C (3) and a cell in column E (5), cellIndex is 5
                            // - 3 + 1 = 3, so the loop reads table columns 3, 2, 1.
                            int cellIndex = currentCell.Column - currentCell.ListObject.Range.Column + 1;
                            // Walks leftwards from the clicked column to the table's first column,
                            // moving currentCell along the same row.
                            for (int col = cellIndex; col >= 1; col--)
                            {
                                {
                                    try
                                    {
                                        LogHelper.Info($"Cell is {currentCell.TryGetAddress()}");

                                        if (currentCell.ListObject == null)
                                        {
                                            break;
                                        }

                                        ListColumn listcol = currentCell.ListObject.ListColumns[col];
                                        WidgetTableField field = _targetWidget.WidgetDataForTable.Fields.GetByFormattedName(listcol.Name);

                                        // Skipping still runs the finally block, so currentCell
                                        // keeps in step with col.
                                        if (field == null)
                                        {
                                            LogHelper.Warn($@"Col name {listcol.Name} not found in widget data table. Refresh missing?");
                                            continue;
                                        }

                                        // Only the starting column is checked: the clicked cell
                                        // must be on a pivot field.
                                        if (cellIndex == col && !field.IsPivot)
                                        {
                                            CustomError = "This option is available only on the dimension fields of the table.";
                                            LogHelper.Warn(CustomError);
                                            return false;
                                        }

                                        // Once the clicked pivot field is recorded, further pivot
                                        // columns to its left are ignored; only non-pivot columns
                                        // add row values.
                                        if (isPivot && field.IsPivot)
                                            continue;

                                        if (field.IsPivot)
                                        {
                                            isPivot = field.IsPivot;
                                            // A pivot field adds its value format, not the cell
                                            // content.
                                            slicers.Add(new KeyValuePair<string, object>(field.Name, field.ExcelValueFormat));
                                        }
                                        else
                                        {
                                            object currCell = currentCell.Value;
                                            if (currCell is DateTime)
                                            {
                                                DateTime dt = (DateTime)currCell;
                                                // Dates are stored as their OLE Automation number so
                                                // they match the numeric form used elsewhere.
                                                slicers.Add(new KeyValuePair<string, object>(field.Name, dt.ToOADateLong()));
                                            }
                                            else
                                                slicers.Add(new KeyValuePair<string, object>(field.Name, currCell));
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A failure on one column is logged and the walk goes on
                                        // with the next column to the left.
                                        e.LogExceptionError();
                                    }
                                    finally
                                    {
                                        // Steps one column left, except after column 1, so
                                        // currentCell never moves past the table's first column.
                                        if (col > 1)
                                            currentCell = currentCell.PrevCol();
                                    }
                                }
                            }

                            // With no slicers, call stays null and the cell falls through to
                            // formula evaluation below.
                            if (slicers.Count > 0)
                            {
                                ((List<WidgetResult>)wrl[_targetWidget.Key].ParamsLists[AddinInterfaces.DataProcessingExtensions.DefaultAgg]).Add(new WidgetResult(slicers));
                                call = new Dictionary<string, WidgetResultList>(wrl);
                            }
                        }
                        else if (!c.HasFormulaValue())
                        {
                            LogHelper.Info($"Skipping cell {c.TryGetAddress()} since it's empty formula.");
                            continue;
                        }

                        try
                        {
                            if (call == null)
                            {
                                // Address in the form [file]Sheet!A1, set before evaluation and
                                // cleared in the finally block below.
                                _customFunctions.TargetDrillDownAddress = $@"[{context.FilePath.GetFileNameOnly()}]{c.TryGetParentSheetName()}!{c.TryGetAddress()}";
                                LogHelper.Info($@"Changing formula {c.Formula} - target address {_customFunctions.TargetDrillDownAddress}");


                                // While EvaluateMode is on, the forced recalculation of the
                                // formula fills EffectedWidgetCalls; it is copied into a new
                                // dictionary before the mode is switched off.
                                _customFunctions.EvaluateMode = true;
                                c.ForceChangeFormula();
                                call = new Dictionary<string, WidgetResultList>(_customFunctions.EffectedWidgetCalls);
                            }
                        }
                        finally
                        {
                            LogHelper.Info("Restoring formula");
                            // The finally block runs on both paths, so TestQueries is refreshed
                            // even when parameters came from the table.
                            TestQueries = new FunctionDataQueries(_targetWidget.TestDataQueries);

                            _customFunctions.EvaluateMode = false;
                            _customFunctions.TargetDrillDownAddress = null;
                        }

                        // Reselects the cell's sheet after the formula was recalculated.
                        c.TryGetParentSheet().SafeSelect();

                        if (!call.IsNullOrEmpty() && call.ContainsKey(_targetWidget.Key))
                        {
                            // callindex counts across all aggregation keys and results of this
                            // cell, starting again at 1 for each cell.
                            int callindex = 1;
                            foreach (string i in call[_targetWidget.Key].ParamsLists.Keys)
                            {
                                foreach (WidgetResult result in (List<WidgetResult>)call[_targetWidget.Key].ParamsLists[i])
                                {
                                    LogHelper.Info($@"Extracted parameters of the function count = {result.Params.Count}");

                                    DrillDownDimensions ddd = _targetWidget.BuildDrillDown(result.Params, i, callindex++);
                                    // An empty result from BuildDrillDown is logged and skipped;
                                    // it does not stop the other results.
                                    if (ddd.IsNullOrEmpty())
                                    {
                                        LogHelper.Warn($"No Params for building drill down for {_targetWidget.Key}");
                                        continue;
                                    }

                                    DrillDownDimensions.AddRange(ddd);
                                }
                            }
                        }
                    }
                }

                // For new-formula or new-table configurations Run succeeds even when no dimensions
                // were built.
                if (_targetWidget.Config.IsNewFormula() || _targetWidget.Config.IsNewTable())
                    return true;

                LogHelper.Info($"DrillDownDimensions->params count={DrillDownDimensions.Count}");

                // Otherwise success means at least one dimension was collected across all cells.
                return !DrillDownDimensions.IsNullOrEmpty();

            }
            catch (Exception e)
            {
                // Logged here, then passed on to the caller.
                e.LogExceptionError();
                throw;
            }
        }
    }
}
