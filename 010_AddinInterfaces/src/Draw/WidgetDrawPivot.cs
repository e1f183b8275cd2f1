/*
 * Lays out a pivot-style widget on an Excel sheet. Field names sit at fixed offsets from
 * `_pivotCell`, with column values to their right and row values below, and one formula per
 * leaf-row/leaf-column pair fills the body. `Draw` runs in order: column headers, row headers, the
 * value formulas, then merging of parent header cells. `DrawCols` and `DrawRows` walk the
 * `ValueNode` trees recursively. They fill 2D arrays written to the sheet in one assignment, and
 * `DrawCell` stores each node's sheet address, row and column on the node. `DrawValues` and the
 * merge methods later read those stored positions. Many loops check `Cts` for cancellation and
 * return early, leaving a partial layout.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;


namespace AddinInterfaces.Draw
{
    public class WidgetDrawPivot : WidgetDraw
    {


        /// <summary>
        /// Style for row field name cells: a single bold entry with no colours, so
        /// `SetDisplayParam` changes only the font weight.
        /// </summary>
        private readonly CellDisplayParams _rowColors = new CellDisplayParams
        {
            new CellDisplayParam {
                BoldFont = true,
            }
        };
        /// <summary>
        /// Column levels are styled from darkest to lightest. Entry 0 is the top field, and the
        /// last two entries are not bold. Colours are stored as OLE values because Excel Interop's
        /// `Color` properties take OLE colours.
        /// </summary>
        private readonly CellDisplayParams _colColors = new CellDisplayParams
        {
            new CellDisplayParam {
                OleBackgroundColor = ColorTranslator.ToOle(Color.FromArgb(47, 117, 181)),
                OleFontColor = ColorTranslator.ToOle(Color.White),
                BoldFont = true
            },
            new CellDisplayParam {
                OleBackgroundColor = ColorTranslator.ToOle(Color.FromArgb(155, 194, 230)),
                OleFontColor = ColorTranslator.ToOle(Color.Black),
                BoldFont = true
            },
            new CellDisplayParam{
                OleBackgroundColor = ColorTranslator.ToOle(Color.FromArgb(189, 215, 238)),
                OleFontColor = ColorTranslator.ToOle(Color.Black),
                BoldFont = false
            },
            new CellDisplayParam{
                OleBackgroundColor = ColorTranslator.ToOle(Color.FromArgb(221, 235, 247)),
                OleFontColor = ColorTranslator.ToOle(Color.Black),
                BoldFont = false
            },
        };

        /// <summary>
        /// Sets `ColRowStartOffset` to 0. With this value, the start formulas in `Draw` put the
        /// first column value one column past the column field names, and the first row value one
        /// row below the row field names.
        /// </summary>
        public WidgetDrawPivot(IUIContext ui, ICustomFunctions csf, IRunningAppContextArgs contextArgs, IAddinTasks tasks, IDataStorage storage, bool newFunction) : base(ui, csf, contextArgs, tasks, storage, newFunction)
        {
			ColRowStartOffset = 0;
        }

        /// <summary>
        /// Returns false only when `InitDraw` fails. Cancellation inside the steps does not change
        /// the result. `DrawValues` and `MergeCells` read the `RowIndex`, `ColIndex` and `Leaf`
        /// values that `DrawCell` sets during `DrawCols` and `DrawRows`, so the header steps must
        /// run first.
        /// </summary>
        public override bool Draw()
        {
            if (!InitDraw())
            {
                return false;
            }
            LogHelper.Info("Draw cols");
            // One array row per column field level and one array column per leaf column. This
            // matches the block that `SetDataCols` writes.
            var colData = new object[Widget.Schema.Cols.Count, Widget.FlatCols.LeafRecordsCount];
            // The step count is subtracted here because `DrawCols` adds it back when it places the
            // first child. Example: with 2 row fields and step count S, the start is 3 - (S - 1) =
            // 4 - S. The first child then lands at (4 - S) - 1 + S = 3, which is row field count +
            // 1.
            int startColRow = (Widget.Schema.Rows.Count + 1 /* blank space */ - (Widget.Cols.GetNodesStepCount() - 1 /* blank space */)) + ColRowStartOffset;
            // The root is drawn at row offset -1, so its children land on offset 0. The root
            // itself is skipped when its value is blank. The array column offset of row field
            // count + 1 maps the first column header to array column 0.
            DrawCols(Widget.Cols, -1, startColRow, colData, 0, Widget.Schema.Rows.Count + 1);
            SetFormatCols();
            SetDataCols(colData);

            LogHelper.Info("End Draw cols");
            LogHelper.Info("Draw rows");
            var rowsData = new object[Widget.FlatRows.LeafRecordsCount, Widget.Schema.Rows.Count];
            // Mirror of the column formula. With 2 column fields, the first row header lands at
            // row offset 3, which is column field count + 1, and maps to array row 0.
            int startRowCol = (Widget.Schema.Cols.Count + 1 /* blank space */ - (Widget.Rows.GetNodesStepCount() - 1 /* blank space */)) + ColRowStartOffset;
            DrawRows(Widget.Rows, startRowCol, -1, rowsData, Widget.Schema.Cols.Count + 1, 0);
            SetFormatRows();
            SetDataRows(rowsData);
            LogHelper.Info("End Draw rows");
            LogHelper.Info("Start drawing values");
            DrawValues();
            LogHelper.Info("End drawing values");
            // Merging runs after all data is written. `SetDataCols` and `SetDataRows` unmerge
            // their target before writing, so merges must not happen before those writes.
            MergeCells();
            SetWidgetStart();
            return true;
        }

        /// <summary>
        /// Clears the pivot cell. It then writes column field names down the column at offset equal
        /// to the row field count, and row field names across the row at offset equal to the column
        /// field count. Each name cell gets a workbook name from `NamedRange`. `SetFormatCols`,
        /// `SetDataCols`, `SetFormatRows` and `SetDataRows` later find their anchor cells through
        /// these names.
        /// </summary>
        private void BuildHeader()
        {
            _pivotCell.Value2 = string.Empty;
            int index = 0;
            foreach (var col in Widget.Schema.Cols)
            {
                Range cell = _pivotCell.Offset[index, Widget.Schema.Rows.Count];
                cell.Value2 = col.Name;
                cell.TrySetName(col.NamedRange(Widget));
                SetDisplayParam(cell, _colColors.GetByIndexOrDefault(index));
                index++;
            }
            index = 0;
            foreach (var row in Widget.Schema.Rows)
            {
                // Only the row field loop checks for cancellation. The column field loop always
                // runs to completion.
                if (Cts.IsCancellationRequested)
                {
                    return;
                }
                Range cell = _pivotCell.Offset[Widget.Schema.Cols.Count, index];
                cell.Value2 = row.Name;
                cell.TrySetName(row.NamedRange(Widget));
                cell.Font.Bold = true;
                SetDisplayParam(cell, _rowColors.GetByIndexOrDefault(index));
                index++;
            }
        }

        protected override void DrawHeader()
        {
            BuildHeader();
            // Runs after `BuildHeader`, so the colours applied to each column level's band replace
            // the colour given to that level's name cell.
            BuildHeaderBlankSpaces();
        }

        /// <summary>
        /// Fills every cell between the smallest and largest leaf sheet row and column with a data
        /// formula. The formulas are written in one `Formula` assignment, then the number format is
        /// set and the columns are autofitted. Example: leaf rows 5 to 7 and leaf columns 3 to 4
        /// give a 3×2 array, with `offsetRow` running from 0 to 2.
        /// </summary>
        private void DrawValues()
        {
            SetWidgetStart();
            string functionSeparator = ExcelExtensions.ExcelExtensions.GetFunctionsSeparator();
            var minRow = Widget.MinFlatRowIndexOrZero;
            int maxRow = Widget.MaxFlatRowIndexOrZero;
            var minCol = Widget.MinFlatColIndexOrZero;
            var maxCol = Widget.MaxFlatColIndexOrZero;
            LogHelper.Info($"Draw -> minRow {minRow} maxRow {maxRow}, minCol {minCol}  maxCol {maxCol}");
            var valuesToDraw = new object[maxRow - minRow + 1, maxCol - minCol + 1];
            int offsetRow = 0;
            // Leaf records are keyed by absolute sheet row, which `DrawCell` sets from `cell.Row`.
            // `Dictionary.Add` throws if two leaves share the same index.
            var rowsDictionary = new Dictionary<int, ValueNode>(1024);
            foreach (var rowRecord in Widget.FlatRows)
            {
                if (rowRecord.Leaf)
                {
                    rowsDictionary.Add(rowRecord.RowIndex, rowRecord);
                }
            }
            var colsDictionary = new Dictionary<int, ValueNode>(1024);
            foreach (var colRecord in Widget.FlatCols)
            {
                if (colRecord.Leaf)
                {
                    colsDictionary.Add(colRecord.ColIndex, colRecord);
                }
            }
            int rowProcessed = 0;
            // `row` and `col` are sheet indices, while `offsetRow` and `offsetCol` index the
            // array. A skipped sheet row still advances `offsetRow`, so its array row stays null.
            for (int row = minRow; row <= maxRow; row++, offsetRow++)
            {
                rowProcessed++;
                if (Cts.IsCancellationRequested)
                {
                    return;
                }
                if (!rowsDictionary.ContainsKey(row))
                {
                    LogHelper.Warn($"Invalid row {row}");
                    continue;
                }
                var rowRecord = rowsDictionary[row];
                if (rowRecord == null)
                {
                    LogHelper.Warn($"Invalid row {row}");
                    continue;
                }
                // Yields to the UI every 500 rows that pass the dictionary checks, keeping Excel
                // responsive on large pivots.
                if (rowProcessed % 500 == 0)
                {
                    _ui.DoEvents();
                }
                int offsetCol = 0;
                for (int col = minCol; col <= maxCol; col++, offsetCol++)
                {
                    if (Cts.IsCancellationRequested)
                    {
                        return;
                    }
                    if (!colsDictionary.ContainsKey(col))
                    {
                        LogHelper.Warn($"Invalid col {col}");
                        continue;
                    }
                    var colRecord = colsDictionary[col];
                    if (colRecord == null)
                    {
                        LogHelper.Warn($"Invalid col {col}");
                        continue;
                    }
                    try
                    {
                        string rowKeys = rowRecord.GetFullPathConcatenateKeys(_newFormula, functionSeparator);
                        string colKeys = colRecord.GetFullPathConcatenateKeys(_newFormula, functionSeparator);
                        // The new form passes the widget name, followed by the row and column key
                        // paths. The old form passes the widget key as a quoted string and the
                        // widget control named range before the key paths. Both forms use the
                        // separator from `GetFunctionsSeparator`.
                        if (_newFormula)
                        {
							valuesToDraw[offsetRow, offsetCol] = $"={_customFunctions.DataFormulaNew}({Widget.Config.WidgetName}{functionSeparator} {rowKeys}{functionSeparator}{colKeys})";
                        }
                        else
                        {
                            valuesToDraw[offsetRow, offsetCol] = $"={_customFunctions.DataFunction}(\"{Widget.Key}\"{functionSeparator} {Widget.WidgetControlNamedRange}{functionSeparator} {rowKeys}{functionSeparator} {colKeys})";
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure in one cell is logged and leaves that array element null. The
                        // rest of the grid is still built.
                        e.LogExceptionWarn($"Can't update cell at [{row},{col}]");
                    }
                }
            }
            try
            {

                // `Cells` takes 1-based sheet indices, so `minRow`, `maxRow`, `minCol` and
                // `maxCol` must be real sheet positions, as recorded by `DrawCell`.
                var startRange = _worksheet.Cells[minRow, minCol];
                var endRange = _worksheet.Cells[maxRow, maxCol];
                Range addressRange = _worksheet.Range[startRange, endRange];
                if (Widget.Schema != null) // Widget.Schema may by null when draw destination is changing
                {
                    // The number format is applied only when the first or selected value is a
                    // float type. A custom `ValuesFormat` takes priority over the default decimal
                    // format.
                    Val val = Widget.Schema.Values.FirstOrSelectedValue();
                    if (val != null && val.Type.IsFloat())
                    {
                        if (!string.IsNullOrWhiteSpace(Widget.Schema.ValuesFormat))
                        {
                            LogHelper.Info($"Set custom format {Widget.Schema.ValuesFormat} to address {addressRange.TryGetAddress()}");
                            addressRange.TrySetFormat(Widget.Schema.ValuesFormat);
                        }
                        else
                        {
                            LogHelper.Info($"Set decimal format to address {addressRange.TryGetAddress()}");
                            addressRange.TrySetDecimalFormat();
                        }
                    }
                }
                LogHelper.Info($"Update range with data. {valuesToDraw.GetLength(0) * valuesToDraw.GetLength(1)}");
                // The whole formula array is assigned in one Interop call rather than cell by
                // cell.
                addressRange.Formula = valuesToDraw;

                addressRange.EntireColumn.TryAutoFit();
                SetWidgetEnd(_worksheet.Cells[maxRow, maxCol]);
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("SetFormula for range");
            }
        }

        /// <summary>
        /// Bold is always set, even to false. Font and background colours are changed only when the
        /// setting provides them, so a null colour keeps the cell's existing colour.
        /// </summary>
        public static void SetDisplayParam(Range range, CellDisplayParam setting)
        {
            range.Font.Bold = setting.BoldFont;
            if (setting.OleFontColor != null)
            {
                range.Font.Color = setting.OleFontColor;
            }
            if (setting.OleBackgroundColor != null)
            {
                range.Interior.Color = setting.OleBackgroundColor;
            }
        }

        protected virtual void MergeCells()
        {
            LogHelper.Info("MergeCells");
            // Defaults to true, so the `finally` block turns alerts back on if reading
            // `DisplayAlerts` itself fails.
            bool displayAlerts = true;
            try
            {
                LogHelper.Info("Get/Set display alerts");
                displayAlerts = _app.DisplayAlerts;
                // Alerts are off so that Excel does not prompt while merging cells that already
                // hold values. The `finally` block restores the saved value even when merging
                // throws.
                _app.DisplayAlerts = false;
                LogHelper.Info("Merge cols");
                MergeCols(Widget.Cols);
                LogHelper.Info("End Merge cols");
                LogHelper.Info("Merge rows");
                MergeRows(Widget.Rows);
                LogHelper.Info("End Merge rows");
            }
            catch (Exception e)
            {
                e.LogExceptionError("MergeCells");
            }
            finally
            {
                LogHelper.Info($"Restoring DisplayAlerts={displayAlerts}");
                _app.DisplayAlerts = displayAlerts;
            }
        }

        /// <summary>
        /// The anchor is the cell right of the first column field's name cell. The target block is
        /// leaf-column count wide and column-field count tall, which matches `colData`. It is
        /// unmerged first, and an unmerge failure is only logged before the write.
        /// </summary>
        private void SetDataCols(object[,] data)
        {
            var ds = Widget.Schema.Cols.FirstOrDefault();
            if (ds == null)
            {
                return;
            }
            var startCell = _worksheet.Range[ds.NamedRange(Widget)].NextCol();

            string lastCol = Talvezo.DotNet.WinUtils.ExcelUtils.GetExcelColumnName(startCell.Column + Widget.FlatCols.LeafRecordsCount - 1);
            var range = _worksheet.Range[startCell, $"{lastCol}{(startCell.Row + Widget.Schema.Cols.Count - 1)}"];
            LogHelper.Info($"Data for col address {range.TryGetAddress()}");
            try
            {
                range.UnMerge();
            }
            catch (Exception e)
            {
                e.LogExceptionError("Unmerge Cols");
            }
            range.Value2 = data;
            
        }

        /// <summary>
        /// For each row field, formats the column directly below its name cell. The formatted area
        /// is one column wide and leaf-row count tall.
        /// </summary>
        private void SetFormatRows()
        {
            foreach (var ds in Widget.Schema.Rows)
            {
                var name = ds.NamedRange(Widget);
                Range startCell = _worksheet.Range[name].NextRow();

                string lastCol = Talvezo.DotNet.WinUtils.ExcelUtils.GetExcelColumnName(startCell.Column);
                var range = _worksheet.Range[startCell, $"{lastCol}{(startCell.Row + Widget.FlatRows.LeafRecordsCount - 1)}"];
                LogHelper.Info("Set format for row " + range.TryGetAddress());
                range.TrySetFormat(ds.ValueFormat);
            }
        }

        /// <summary>
        /// For each column field, formats the row right of its name cell across all leaf columns.
        /// It also colours that row from `_colColors`. The colour is picked by the field's
        /// `DataTableColumnIndex`, not by its position in the schema as in `BuildHeader`.
        /// </summary>
        private void SetFormatCols()
        {
            foreach (var ds in Widget.Schema.Cols)
            {
                var name = ds.NamedRange(Widget);
                Range startCell = _worksheet.Range[name].NextCol();

                string lastCol = Talvezo.DotNet.WinUtils.ExcelUtils.GetExcelColumnName(startCell.Column + Widget.FlatCols.LeafRecordsCount - 1);
                var range = _worksheet.Range[startCell, $"{lastCol}{(startCell.Row)}"];
                LogHelper.Info("Set format for col " + range.TryGetAddress());
                range.TrySetFormat(ds.ValueFormat);
                var params1 = _colColors?.GetByIndexOrDefault(ds.DataTableColumnIndex);
                if (params1 != null)
                {
                    SetDisplayParam(range, params1);
                }
            }
        }

        /// <summary>
        /// Mirror of `SetDataCols`. The block starts below the first row field's name cell, is
        /// row-field count wide and leaf-row count tall, which matches `rowsData`.
        /// </summary>
        private void SetDataRows(object[,] data)
        {
            var ds = Widget.Schema.Rows.FirstOrDefault();
            if (ds == null)
            {
                return;
            }
            var startCell = _worksheet.Range[ds.NamedRange(Widget)].NextRow();
            string lastCol = Talvezo.DotNet.WinUtils.ExcelUtils.GetExcelColumnName(startCell.Column + Widget.Schema.Rows.Count - 1);
            var range = _worksheet.Range[startCell, $"{lastCol}{(startCell.Row + Widget.FlatRows.LeafRecordsCount - 1)}"];
            LogHelper.Info($"Data for row address {range.TryGetAddress()}");
            try
            {
                range.UnMerge();
            }
            catch (Exception e)
            {
                e.LogExceptionError("Unmerge Cols");
            }
            range.Value2 = data;
        }

        /// <summary>
        /// Merges each non-leaf node's header cell across to the column of its last descendant
        /// returned by `GetLastChildUniqueValue`. It then recurses into that node's children.
        /// </summary>
        private void MergeCols(ValueNode node)
        {
            try
            {
                if (_worksheet == null)
                {
                    return;
                }
                foreach (var child in node.UniqueValues)
                {
					
                    // `break` rather than `continue`: iteration over this level stops at the first
                    // leaf child, so later siblings are neither merged nor visited.
                    if (child.Leaf || Cts.IsCancellationRequested)
                    {
                        break;
                    }
                    var last = child.GetLastChildUniqueValue();
                    if (last != null)
                    {
                        var start = _worksheet.Cells[child.RowIndex, child.ColIndex];
                        var end = _worksheet.Cells[child.RowIndex, last.ColIndex];
                        var address = _worksheet.Range[start, end];
                        // Center-across-selection is set before merging, so the label appears
                        // centred over the merged span.
                        address.HorizontalAlignment = XlHAlign.xlHAlignCenterAcrossSelection;
                        address.Merge();
                        MergeCols(child);
                    }
                }
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("MergeCols");
            }
        }

        /// <summary>
        /// Colours each column level's full header row, from offset 0 to the row field count, with
        /// that level's `_colColors` entry. This includes the blank area above the row field names.
        /// </summary>
        private void BuildHeaderBlankSpaces()
        {
            for (int col = 0; col < Widget.Schema.Cols.Count; col++)
            {
                if (Cts.IsCancellationRequested)
                {
                    return;
                }
                SetDisplayParam(_contextArgs.Sh.AsWorksheet().Range[_pivotCell.Offset[col, 0], _pivotCell.Offset[col, Widget.Schema.Rows.Count]], _colColors.GetByIndexOrDefault(col));
            }
        }

        /// <summary>
        /// Vertical counterpart of `MergeCols`. Each non-leaf row header is merged down to the row
        /// of its last descendant and centred vertically. It also stops at the first leaf child.
        /// </summary>
        private void MergeRows(ValueNode node)
        {
            if (_worksheet == null)
            {
                return;
            }
            try
            {

                foreach (var child in node.UniqueValues)
                {

                    if (child.Leaf || Cts.IsCancellationRequested)
                    {
                        break;
                    }
                    var last = child.GetLastChildUniqueValue();
                    if (last != null)
                    {
                        var start = _worksheet.Cells[child.RowIndex, child.ColIndex];
                        var end = _worksheet.Cells[last.RowIndex, child.ColIndex];
                        var address = _worksheet.Range[start, end];
                        address.VerticalAlignment = XlVAlign.xlVAlignCenter;
                        address.Merge();
                        MergeRows(child);
                    }
                }
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("MergeRows");
            }
        }

        /// <summary>
        /// `rowOffset` and `columnsOffset` are relative to `_pivotCell`, and subtracting the array
        /// offsets gives the array index. When `_pivotCell` is null, nothing is written and no
        /// position is stored on the node. The node's axis value, `Key` and `Leaf` flag are still
        /// set.
        /// </summary>
        private void DrawCell(ValueNode node, int rowOffset, int columnsOffset, object[,] valuesArray, int arrayOffsetRows, int arrayOffsetColumns)
        {
            if (_pivotCell != null)
            {
                Range cell = _pivotCell.Offset[rowOffset, columnsOffset];
                valuesArray[rowOffset - arrayOffsetRows, columnsOffset - arrayOffsetColumns] = node.DisplayValue;
                node.Address = cell.Address[ReferenceStyle: XlReferenceStyle.xlA1];
                node.ColIndex = cell.Column;
                node.RowIndex = cell.Row;
            }
            Widget.AxisFlatStringValues.Add(node.Axis.Id, node.Value);
            node.Key = node.Value;
            // A node counts as a leaf when it has no unique child values. `DrawValues` builds
            // formulas only for leaf rows and leaf columns.
            node.Leaf = node.UniqueValues.Count == 0;
        }

        /// <summary>
        /// Column levels go down one row per tree depth. Siblings move right through the running
        /// `childNodesCount`, which starts from the node's step count and grows by each child's
        /// returned span. The returned value tells the parent how far to shift the next sibling. On
        /// cancellation it returns 0.
        /// </summary>
        private int DrawCols(ValueNode node, int rowOffset, int columnsOffset, object[,] valuesArray, int arrayOffsetRows, int arrayOffsetColumns)
        {
            int childNodesCount = node.GetNodesStepCount();
            if (!StringUtils.IsNullOrWhiteSpace(node.Value))
            {
                DrawCell(node, rowOffset, columnsOffset, valuesArray, arrayOffsetRows, arrayOffsetColumns);
            }
            rowOffset++;
            foreach (var child in node.UniqueValues)
            {
                if (Cts.IsCancellationRequested)
                {
                    return 0;
                }
                childNodesCount += DrawCols(child, rowOffset, columnsOffset - 1 + childNodesCount, valuesArray, arrayOffsetRows, arrayOffsetColumns);
            }
            if (node.UniqueValues.Count > 0) // i have draw at least one child
            {
                // One is removed when the node has children, so the returned span does not count
                // an extra column.
                childNodesCount--;
            }
            return childNodesCount;
        }
         /// <summary>
         /// Same layout as `DrawCols` with the axes swapped. Tree depth moves one column right, and
         /// siblings move down by the running span. It also yields to the UI after each child.
         /// </summary>
         private int DrawRows(ValueNode node, int rowOffset, int columnsOffset, object[,] valuesArray, int arrayOffsetRows, int arrayOffsetColumns)
        {
            int childNodesCount = node.GetNodesStepCount();
            if (!StringUtils.IsNullOrWhiteSpace(node.Value))
            {
                DrawCell(node, rowOffset, columnsOffset, valuesArray, arrayOffsetRows, arrayOffsetColumns);
            }
            columnsOffset++;
            foreach (var child in node.UniqueValues)
            {
                if (Cts.IsCancellationRequested)
                {
                    return 0;
                }
                childNodesCount += DrawRows(child, rowOffset  - 1 + childNodesCount, columnsOffset , valuesArray, arrayOffsetRows, arrayOffsetColumns);
                _ui.DoEvents();
            }
            if (node.UniqueValues.Count > 0) // i have draw at least one child
            {
                childNodesCount--;
            }
            return childNodesCount;
        }

        
    }
}
