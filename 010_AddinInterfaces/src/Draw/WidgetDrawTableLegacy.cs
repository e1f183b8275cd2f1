/*
 * Renders a widget's data into an Excel table (ListObject) on a worksheet, keeping the existing
 * table and reconciling its columns with the widget's current fields. Draw calls InitDraw, then
 * DrawEmptyTable or DrawTableWithData, then marks the widget start and commits the rendered
 * fields. DrawHeader deletes columns for fields that are gone, inserts columns for new fields,
 * writes header captions and formats, and counts custom columns to the right of the managed ones.
 * Cell values are packed into a static object array shared by all instances and written to the
 * managed range in one assignment. Filters, sort and the totals row are saved before the resize
 * and restored after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Draw
{
    public class WidgetDrawTableLegacy: WidgetDrawTableBase
    {
        /// <summary>
        /// When true, every non-pivot value cell is written as 0 and its data is ignored; the value
        /// comes from ReturnEmptyData on the ICustomFunctions argument.
        /// </summary>
        private readonly bool _drawZeros;

        public WidgetDrawTableLegacy(IUIContext ui, ICustomFunctions csf, IRunningAppContextArgs contextArgs, IAddinTasks tasks, IDataStorage storage, bool newFormula) : base(ui, csf, contextArgs, tasks, storage, newFormula)
        {
            _drawZeros = csf.ReturnEmptyData;
        }

        /// <summary>
        /// Because the field is static, one buffer serves every instance and draw; it starts at
        /// 100x20 and is replaced only when GetOrResize finds it too small.
        /// </summary>
        private static object[,] _staticBufferArray = new object[100, 20];

        /// <summary>
        /// Returns the same array when both dimensions already fit, otherwise a new empty array of
        /// exactly rows by cols; for example 100x20 asked for 150x10 becomes 150x10, so a later
        /// request for 20 columns allocates again.
        /// </summary>
        private static object[,] GetOrResize(object[,] array, int rows, int cols)
        {
            var currRows = array.GetLength(0);
            var currCols = array.GetLength(1);

            if (currRows < rows || currCols < cols)
            {
                LogHelper.Info($"Need to enlarge the array from rows={currRows} to {rows}, cols={currCols} to {cols}");

                return new object[rows, cols];
            }

            return array;
        }

        /// <summary>
        /// The named ranges per axis, filters and extra formatting hooks do nothing here.
        /// </summary>
        protected override void CreateAxisNamedRange(Range range, Axis axis, int idx)
        {
        }

        protected override void BuildFilters() { }

        protected override void ApplyFormatting(){}

        /// <summary>
        /// Column deletions and inserts only happen when the storage holds a saved table config for
        /// this document and widget key; without it, headers are just written in place.
        /// </summary>
        protected override void DrawHeader()
        {
            LogHelper.Warn($"Using Legacy implementation in ExTables ({Widget.SchemaId}, {Widget.SchemaName}, {Widget.ListName}). It's recommended to delete and re-add the table to Excel.");

            _table = _worksheet.ListObjects.GetListObjectByName(Widget.ListName);
            var newIndex = 0;

            var savedTable = _storage.GetTableConfig(_contextArgs.Document, Widget.Key);
            var columnDeleted = false;

            // Columns listed in the saved config whose formatted name no longer matches any field
            // are deleted from the table.
            if (savedTable != null && Widget.WidgetDataForTable.OrderedFields.Any())
            {
                foreach (var fieldName in savedTable.Fields)
                {
                    if (Widget.WidgetDataForTable.OrderedFields.GetByFormattedName(fieldName.FormattedName) == null)
                    {
                        LogHelper.Info($"Deleting field that exists in old, but does not exist in new schema name={fieldName.FormattedName}");
                        _table.ListColumns.TryDeleteColumn(fieldName.FormattedName);
                        columnDeleted = true;

                        // Cancelling here leaves the header partly updated, with
                        // _numberOfManagedCols and _totalCols not recalculated.
                        if (Cts.IsCancellationRequested)
                            return;                        
                    }
                }
            }
            
            // Deleting columns can move the header, so the pivot cell is re-read from the table's
            // first header cell.
            if(columnDeleted)
                ReInitPivotCell();
            
            foreach (var field in Widget.WidgetDataForTable.OrderedFields)
            {
                var formattedName = field.DisplayFormat;

                var listColumn = _table?.ListColumns.GetListColumn(formattedName);
                
                // A field counts as new only if both a table and a saved config exist, and either
                // the config does not list it or the table has no column by that name.
                var newField = _table != null && savedTable != null &&
                               (!savedTable.Fields.Any(a => a.FormattedName == formattedName) || listColumn == null);
                
                if (newField)
                {
                    LogHelper.Info($"New field in the server, inserting field {formattedName}");
                    // Inserts at the field's 1-based position in OrderedFields; for example, the
                    // third field (newIndex 2) becomes column 3.
                    listColumn = _table.ListColumns.Add(newIndex + 1);
                    listColumn.Name = field.Name;
                    
                    // refresh the table object so that later .Range calls don't use the old table
                    _table = _worksheet.ListObjects.GetListObjectByName(Widget.ListName);

                    ReInitPivotCell();
                }
                
                // Without a matching column, the header cell is the cell newIndex columns right of
                // the pivot cell.
                var cell = listColumn != null ? (Range)listColumn.Range[1] : _pivotCell.get_Offset(0, newIndex);

                // Pivot headers take the axis value format for date axes, otherwise the label
                // format if one is set; value headers take the values format.
                if (field.IsPivot)
                {
                    if (Types.IsDate(field.SchemaAxis.Type))
                        cell.TrySetFormat(field.SchemaAxis.ValueFormat);
                    else if (field.LabelFormat != null)
                        cell.TrySetFormat(field.LabelFormat);
                }
                else
                {
                    cell.TrySetFormat(field.ValuesFormat);
                }

                cell.Value = field.ExcelValueFormat;

                LogHelper.Debug($"Field value={cell.Value}, isNewField={newField}");

                cell.Font.Bold = true;

                if (Cts.IsCancellationRequested)
                    return;

                newIndex++;
            }

            var numberOfCustomColumns = 0;

            if (_table != null && Widget.WidgetDataForTable.OrderedFields.Any())
            {
                // Walks from the last column to the first and stops at the first header that
                // matches a field, so only trailing custom columns are counted; with five columns
                // whose last two are custom, the count is 2.
                for (var i = _table.ListColumns.Count; i >= 1; i--)
                {
                    var cell = _table.ListColumns[i];
                    var colName = cell.Range[1, 1].Value;

                    if (Widget.WidgetDataForTable.OrderedFields.GetByFormattedName(colName) != null)
                        break;

                    LogHelper.Info($"Found custom column {colName}");
                    numberOfCustomColumns++;
                }
            }

            ReInitPivotCell();

            // DrawTableWithData uses _totalCols for the table width and _numberOfManagedCols for
            // the part written from the buffer.
            _numberOfManagedCols = Widget.WidgetDataForTable.OrderedFields.Count;
            _totalCols = _numberOfManagedCols + numberOfCustomColumns;

            LogHelper.Info($"Total managed cols={_numberOfManagedCols}");
        }

        /// <summary>
        /// Resets the pivot cell to the table's top-left header cell and records it as the widget
        /// start; without a table nothing changes.
        /// </summary>
        protected void ReInitPivotCell()
        {
            if (_table != null)
            {
                _pivotCell = _table.HeaderRowRange.Cells[1, 1];

                SetWidgetStart();
            }
        }

        protected override void DrawEmptyTable()
        {
            if (_table == null)
            {
                LogHelper.Error("Can't create table with 0 (zero) columns.");
                
                // Builds a range of two rows (header plus one) and _totalCols columns from the
                // pivot cell; for example, _totalCols 4 gives a 2x4 range.
                Range empty = _pivotCell.get_Offset(1, _totalCols-1);
                Range widgetRange = _worksheet.Range[_pivotCell, empty];

                _table = GetOrCreateListForWidgetRange(widgetRange);
            }
            else
            {
                _table.ClearTableFilters();
                _table.ClearTableSort();

                var originalRows = _table.ListRows.Count;
                var showTotals = false;

                if (_table != null)
                    showTotals = _table.ShowTotals;
                
                if (showTotals)
                    _table.ShowTotals = false;
                
                var originalCols = _table.ListColumns.Count;
                // Resize[2] keeps only the header and one data row.
                var resizedRange = _table.Range.Resize[2];

                _table.Resize(resizedRange);
                
                // A table with zero or one rows still clears from the third row, so the range is never
                // inverted.
                var range = _worksheet.Range[_pivotCell.get_Offset(2), _pivotCell.get_Offset(originalRows < 2 ? 2 : originalRows, originalCols - 1)];
                
                LogHelper.Info($"Try to delete {range.TryGetAddress()}");
                
                range.TryClearContentAndFormats();

                if (showTotals)
                    _table.ShowTotals = true;
            }
        }

        /// <summary>
        /// Reuses the current table, then one found by the widget's list name, and only otherwise
        /// creates a new styled table whose first row is the header.
        /// </summary>
        protected override ListObject GetOrCreateListForWidgetRange(Range widgetRange)
        {
            if (_table != null)
                return _table;
            
            var listObject = _worksheet.ListObjects.GetListObjectByName(Widget.ListName);
            
            if (listObject != null)
                return listObject;

            LogHelper.Info($"Adding new table to range {Widget.Key}, widgetRange={widgetRange.TryGetAddress()}");

            listObject = _worksheet.ListObjects.Add(XlListObjectSourceType.xlSrcRange, widgetRange, Type.Missing, XlYesNoGuess.xlYes, Type.Missing);
            listObject.Name = Widget.ListName;
            listObject.TableStyle = "TableStyleMedium6";

            return listObject;
        }

        /// <summary>
        /// Returns false when no table can be obtained or any step throws; errors in a single row
        /// are logged and do not stop the draw.
        /// </summary>
        protected bool DrawTableWithData()
        {
            try
            {
                var showTotals = false;
                var originalRows = 0;

                if (_table != null)
                {
                    showTotals = _table.ShowTotals;
                    originalRows = _table.ListRows.Count;
                }

                if (showTotals)
                    _table.ShowTotals = false;

                var rows = Widget.WidgetDataForTable.Data.Count;

                // With rows 3, _totalCols 5 and _numberOfManagedCols 4, the widget spans 4 rows by
                // 5 columns, while values go to rows 2 to 4 of the first 4 columns.
                Range lastWidgetRange = _pivotCell.get_Offset(rows, _totalCols -1 );
                Range lastManagedDataRange = _pivotCell.get_Offset(rows, _numberOfManagedCols - 1);
                Range widgetRange = _worksheet.Range[_pivotCell, lastWidgetRange];

                _table = GetOrCreateListForWidgetRange(widgetRange);

                if (_table == null)
                {
                    LogHelper.Error($"Draw -> list can not be create {Widget.Key}");
                    return false;
                }

                // Filters and sort are captured before being cleared, so the rewrite cannot be
                // disturbed by them, and are reapplied at the end.
                var filters = _table.GetFilters();
                var sortOptions = _table.GetSortOptions();

                _table?.ClearTableFilters();
                _table?.ClearTableSort();
                
                // The buffer is shared across draws and only grows; it is emptied before each
                // draw, and only the managed range is written from it.
                _staticBufferArray = GetOrResize(_staticBufferArray, rows, _numberOfManagedCols);
                Array.Clear(_staticBufferArray, 0, _staticBufferArray.Length);
                
                // Maps each pivot field's Value text to its position in OrderedFields;
                // Dictionary.Add throws on a duplicate key, which the outer catch turns into a
                // false result.
                var mapAxisValueToIndex = new Dictionary<string, int>();

                for (var i = 0; i < Widget.WidgetDataForTable.OrderedFields.Count; i++)
                {
                    if (Widget.WidgetDataForTable.OrderedFields[i].IsPivot)
                        mapAxisValueToIndex.Add(Widget.WidgetDataForTable.OrderedFields[i].Value.ToString(), i);
                }

                for (var row = 0; row < rows; row++)
                {
                    try
                    {
                        var dataRow = Widget.WidgetDataForTable.Data[row];

                        // Data cells are matched to fields by position in Fields; pivot values go
                        // to their OrderedFields column through the map, value cells keep their
                        // Fields index as buffer column.
                        for (var dataRowIdx = 0; dataRowIdx < dataRow.Count; dataRowIdx++)
                        {
                            var field = Widget.WidgetDataForTable.Fields[dataRowIdx];

                            if (field.IsPivot)
                            {
                                var key = field.Value.ToString();

                                if (mapAxisValueToIndex.ContainsKey(key))
                                {
                                    var idx = mapAxisValueToIndex[key];
                                    // The normalizing flag is true only when the schema
                                    // aggregation is UniqueValues.
                                    _staticBufferArray[row, idx] = dataRow[dataRowIdx].ToNormalizedValue(Widget.Schema.FunctionAggType == FunctionAggType.UniqueValues);
                                }
                                else
                                {
                                    LogHelper.Warn($"Not found {key} of axis {field.Name}");
                                }
                            }
                            else
                            {
                                if (_drawZeros)
                                {
                                    _staticBufferArray[row, dataRowIdx] = 0;
                                    continue;
                                }

                                _staticBufferArray[row, dataRowIdx] = field.SchemaAxis.FormatValueGetNumber(dataRow[dataRowIdx], false, false);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError("Build table array.");
                    }
                }

                // The height includes the header and never falls below 2, so a table with zero or
                // one data rows keeps one; rows 0 gives 2, rows 5 gives 6.
                var resizedHeight = (rows < 2) ? 2 : rows + 1;

                Range resizedRange = _table.Range.Resize[resizedHeight];
                _table.Resize(resizedRange);

                // If the resize left no data body, a row is added so the managed range has
                // somewhere to go.
                if (_table.DataBodyRange == null)
                    _table.ListRows.Add();

                // When the table shrank, the rows below the new last row down to the old last row
                // are cleared across the widget width.
                if ((originalRows + 1) > resizedHeight)
                {
                    // For example, originalRows 10 and rows 4 give a height of 5, so rows at
                    // offsets 5 to 10 are cleared.
                    Range clear = _worksheet.Range[_pivotCell.get_Offset(rows + 1), _pivotCell.get_Offset(originalRows, _totalCols - 1)];
                    LogHelper.Info($"Try to delete {clear.TryGetAddress()}");
                    clear.TryClearContentAndFormats();
                }

                // Number formats are set per column body by display name; date value fields
                // without a values format fall back to the axis value format.
                foreach (var field in Widget.WidgetDataForTable.Fields)
                {
                    var list = _table.ListColumns.GetListColumn(field.DisplayFormat);
                    var formatAxis = field.ValuesFormat;

                    if (formatAxis.IsNullOrWhiteSpace() && Types.IsDate(field.SchemaAxis.Type) && !field.IsPivot)
                        formatAxis = field.SchemaAxis.ValueFormat;

                    list?.DataBodyRange?.TrySetFormat(formatAxis);
                }

                if (_table.DataBodyRange != null)
                {
                    var managedRange = _worksheet.Range[_pivotCell.get_Offset(1), lastManagedDataRange];
                    var address = managedRange.TryGetAddress();

                    LogHelper.Info($"managedRange = {address} - array max len={_staticBufferArray.GetLength(0)}X{_staticBufferArray.GetLength(1)}");
                    LogHelper.Info($"managedRange = {address} - data len={rows}X{_numberOfManagedCols}");

                    // The buffer may be larger than this range from an earlier draw; its top-left
                    // rows by managed columns hold this draw's values.
                    managedRange.Value = _staticBufferArray;
                }

                // The last widget cell includes the custom columns, not just the managed ones.
                SetWidgetEnd(lastWidgetRange);

                if (showTotals) 
                    _table.ShowTotals = true;

                LogHelper.Info($"ApplyFilterOptions -> count={filters.Count}");
                _table?.ApplyFilterOptions(filters);

                LogHelper.Info($"ApplySortOptions -> count={sortOptions.Count}");
                _table?.ApplySortOptions(sortOptions);

                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Draw");
            }

            return false;
        }
        
        /// <summary>
        /// Returns false only when DrawTableWithData fails; the widget start and rendered fields
        /// are recorded after either branch.
        /// </summary>
        public override bool Draw()
        {
            InitDraw();

            LogHelper.Info("Draw new table mode");

            if (Widget.WidgetDataForTable.IsEmpty)
            {
                DrawEmptyTable();
            }
            else if (!DrawTableWithData())
                return false;
            
            SetWidgetStart();
            CommitRenderedFields();
            return true;
        }

        protected override void InitPivotCell()
        {
            // The anchor is chosen in order from the start named range, then the first cell of the
            // widget's table, then A1.
            InitialActiveCellOffset = 0;
            
            // align to the worksheet where the context is pointing at
            var ws = _contextArgs.Sh.AsWorksheet();
            
            // see if the start of widget is marked by its named range
            _pivotCell = ws.GetCell(Widget.StartWidgetNamedRange);
            
            // see if there's a listObject on the sheet and return 
            if (_pivotCell == null)
                _pivotCell = WidgetDraw.GetFirstTableCellIfExists(ws, Widget.ListName);
            
            // if no widget was found in this sheet, start at A1
            if (_pivotCell == null)
                _pivotCell = ws.GetCell("A1");
         
            // The filter cell sits ColsAndRows columns right of the pivot cell on the same row.
            _filterCell = _pivotCell.get_Offset(0, Widget.Schema.ColsAndRows);
            
            LogHelper.Info($"Pivot cell address={_pivotCell.TryGetAddress()}");
        }
    }
}
