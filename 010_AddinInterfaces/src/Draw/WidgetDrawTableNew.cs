/*
 * Draws a widget's data into an Excel table (ListObject) anchored at a pivot cell on the active
 * worksheet. Draw runs InitDraw, then either DrawEmptyTable or DrawTableWithData, then marks the
 * widget start and commits the rendered fields. DrawHeader brings the header in line with the
 * widget's ordered fields: it deletes stale columns, reuses or inserts one column per field,
 * reorders them by cut and insert, and counts the user's trailing custom columns. The resulting
 * _numberOfManagedCols and _totalCols, together with _table and _pivotCell, are the shared state
 * that the body drawing depends on. Body values are staged in a static buffer and written in one
 * assignment; filters and sort are captured, cleared and reapplied around the redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DotNetUtils;
using ExcelExtensions;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using Microsoft.Office.Interop.Excel;
using Axis = AddinInterfaces.Models.Axis;
using DataType = AddinInterfaces.Models.DataType;
using Types = AddinInterfaces.Models.Types;


namespace AddinInterfaces.Draw
{
	public class WidgetDrawTableNew : WidgetDrawTableBase
	{
        /// <summary>
        /// Copied from csf.ReturnEmptyData; when true, every non-pivot body cell is staged as 0
        /// instead of a formatted value.
        /// </summary>
        private readonly bool _drawZeros;
		public WidgetDrawTableNew(IUIContext ui, ICustomFunctions csf, 
			IRunningAppContextArgs contextArgs, IAddinTasks tasks, IDataStorage storage, bool newFormula):
			base(ui, csf, contextArgs, tasks, storage, newFormula)
		{
            _drawZeros = csf.ReturnEmptyData;

            LogHelper.Info($"Current Culture for render table {Thread.CurrentThread.CurrentCulture.DisplayName}");
		}

	    /// <summary>
	    /// Static, so a single buffer is shared by all instances and reused across draws; it starts
	    /// at 100 rows by 20 columns and only ever gets replaced by a larger one.
	    /// </summary>
	    private static object[,] _staticBufferArray = new object[100,20];

	    /// <summary>
	    /// Returns the same array when both dimensions already fit, otherwise a fresh empty array
	    /// of exactly rows x cols; old contents are never copied. Example: a 100x20 buffer asked
	    /// for 150x10 becomes 150x10, and a later request for 120x25 replaces that with 120x25
	    /// because 10 &lt; 25 columns.
	    /// </summary>
	    private static object[,] GetOrResize(object[,] array, int rows, int cols)
	    {
            int oldRows = array.GetLength(0);
            int oldCols = array.GetLength(1);

            if (oldRows < rows || oldCols < cols)
            {
                LogHelper.Info($"Need to enlarge the array from rows={oldRows} to {rows}, cols={oldCols} to {cols}");
                return new object[rows, cols];
            }

	        return array;
	    }
		
		#region Draw Header
		protected override void CreateAxisNamedRange(Range range, Axis axis, int idx)
		{
		}

		protected override void BuildFilters()
		{
		}

		protected override void ApplyFormatting()
		{
		}

		/// <summary>
		/// Scans columns from last to first and moves any named column whose field sits at a
		/// different ColumnIndex. Each move restarts the scan from the end, because cut and insert
		/// shift every index; DrawHeaderCycles ends as 1 plus the number of moves. Returns false
		/// only if cancellation is seen right after a move.
		/// </summary>
		protected bool ReOrderColumns()
		{
            DrawHeaderCycles = 1;
            if (!Widget.WidgetDataForTable.OrderedFields.Any())
			{
                return true;
            }


			int i = _table.ListColumns.Count;

		    while (i >= 1)
		    {
				ListColumn listColumn = _table.ListColumns[i];
				Range range = listColumn.Range.FirstCell();
                bool orderChanged = false;

                try
				{
                    string nameRange = range.TryGetName();

					if (StringUtils.IsNullOrWhiteSpace(nameRange))
					{
						// A continue inside the try still runs the finally, which decrements i, so
						// unnamed columns are stepped over rather than looped on.
						continue;
					}

					var field = Widget.WidgetDataForTable.OrderedFields.GetByNamedRange(nameRange);
					if (field == null)
					{
						continue;
					}

					// ColumnIndex is used as the 1-based ListColumns index of the field's
					// destination column.
					Range fieldNewLocation = _table.ListColumns[field.ColumnIndex].Range;
					Range fieldOldLocation = listColumn.Range;
                    
					if (fieldNewLocation.TryGetAddress() != fieldOldLocation.TryGetAddress())
					{
						LogHelper.Info($"Add field to move -> that has order changed. name={field.Name} new={field.ColumnIndex} old={listColumn.Index}");
					    LogHelper.Info($"Cut from {fieldOldLocation.TryGetAddress()} to {fieldNewLocation.TryGetAddress()}");
						// Inserting the cut cells with a right shift puts the column at the
						// destination and pushes the destination and everything after it one place
						// right.
						fieldNewLocation.Insert(XlInsertShiftDirection.xlShiftToRight, fieldOldLocation.Cut()); // CUT-PASTE -> does not loose data
								
						// UI events are pumped only when i is even, not after every move.
						if (i % 2 == 0)
						{
							_ui.DoEvents();
						}

						// A column that did not land on its field's index is only logged; the scan
						// continues.
						if (listColumn.Index != field.ColumnIndex)
						{
							LogHelper.Error("Could not set index.");
						}

						orderChanged = true;

						if (Cts.IsCancellationRequested)
						{
							return false;
						}
					}
				}
				finally
				{
                    // Example with 5 columns: a move at i=3 resets i to 5, while no move lowers i
                    // to 2. The loop ends after a full pass from the last column down to 1 that
                    // moves nothing.
                    if (orderChanged)
				    {
				        DrawHeaderCycles++;
				        LogHelper.Info($"Restart list {DrawHeaderCycles}");
                        // start from the end again
				        i = _table.ListColumns.Count;
				    }
                    else
                    {
                        i--;
                    }
				}
			}

            return true;
		}


	    /// <summary>
	    /// Scans columns right to left. Unnamed columns seen before any named column are kept as
	    /// custom columns; unnamed columns left of a named one are deleted, as are named columns
	    /// with no matching field. Example: [f1, X, stale, Y] keeps Y, deletes stale and X, keeps
	    /// f1.
	    /// </summary>
	    protected bool DeleteOldColumns()
	    {
            if (!Widget.WidgetDataForTable.OrderedFields.Any())
            {
                return true;
            }

	        bool columnsWereDeleted = false;
            List<ListColumn> fieldsToDelete = new List<ListColumn>();
            HashSet<string> namedRangesToDelete = new HashSet<string>();
	        bool anyManagedColumnFound = false;

	        int i = _table.ListColumns.Count;
            for (; i >= 1; i--)
			{
                ListColumn listColumn = _table.ListColumns[i];
				Range range = listColumn.Range.FirstCell();
				string nameRange = range.TryGetName();

				if (StringUtils.IsNullOrWhiteSpace(nameRange))
				{
					if (anyManagedColumnFound)
					{
						fieldsToDelete.Add(listColumn);
						LogHelper.Info($"Add field to delete -> custom column in the middle of table name={range.Value}");
					}
					continue;
				}

			    anyManagedColumnFound = true;

				var field = Widget.WidgetDataForTable.OrderedFields.GetByNamedRange(nameRange);
				if (field == null)
				{
					LogHelper.Info($"Add field to delete -> exists in old, but does not exist in new schema name={range.Value}");
					fieldsToDelete.Add(listColumn);
					namedRangesToDelete.AddIfNotExists(nameRange);

					if (Cts.IsCancellationRequested)
					{
						return false;
					}
				}
			}


			// Deletion waits until the scan is over, so removing columns does not shift the
			// indexes being scanned.
			foreach (ListColumn listColumn in fieldsToDelete)
			{
				LogHelper.Info($"Deleting {listColumn.Name}");
				listColumn.Delete();
				columnsWereDeleted = true;
			}

			foreach (string namedRange in namedRangesToDelete)
			{
				// Only names recognised as table named ranges are removed from the workbook; other
				// names of deleted columns stay.
				if (WidgetTableField.IsTableNamedRange(namedRange))
				{
					LogHelper.Info($"Deleting {namedRange}");
					_workbook.TryDeleteNamedValue(namedRange);
				}
			}

			if (columnsWereDeleted)
			{
				ReInitPivotCell();  // ListObject is cached so probably the pivotCell is invalid because it was shifted
			}

            return true;
        }

	    /// <summary>
	    /// With empty data this only looks up the existing table and counts its managed columns.
	    /// Otherwise it builds the table from the pivot cell, syncs and reorders the columns, and
	    /// sets _numberOfManagedCols and _totalCols. The finally renames the pivot cell as the
	    /// widget start even after an early return or cancellation.
	    /// </summary>
	    protected override void DrawHeader()
		{
            LogHelper.Info("Start DrawHeader -> new implementation.");

			if (Widget.WidgetDataForTable.IsEmpty) // EmptyRow
			{
                LogHelper.Info("Start DrawHeader -> the table is empty.");
				_table = _worksheet.ListObjects.GetListObjectByName(Widget.ListName);
				if (_table != null)
				{
					_numberOfManagedCols = GetManagedColumnCount();
				}
				return;
			}

			LogHelper.Info($"Pivot cell is: {_pivotCell.TryGetAddress()}");
            // Spans one header row plus one data row across all fields. Example: pivot B3 with 4
            // fields gives Offset[1,3] = E4, so the header range is B3:E4.
            var endTableCell = _pivotCell.Offset[1, Widget.WidgetDataForTable.OrderedFields.Count - 1];
			LogHelper.Info($"Data end for table: {endTableCell.TryGetAddress()}");
			var tableHeaderRange = _worksheet[_pivotCell, endTableCell];
			LogHelper.Info($"Table header range: {tableHeaderRange.TryGetAddress()}");

            _table = GetOrCreateListForWidgetRange(tableHeaderRange);
			if (_table == null)
			{
				LogHelper.Error("Table is null -> can't be created.");
				return;
			}
            
			int idx = 0;

			// A missing config only marks every field as new in the debug log below.
			TableConfigStorage tableConfig = _storage.GetTableConfig(_contextArgs.Document, Widget.Key);

		    try
		    {
                // delete the starting range -> maybe the user deleted rows above and the range is now outside the _table
                LogHelper.Info($"DrawHeader() -> Deleting {Widget.StartWidgetNamedRange}");
				_workbook.TryDeleteNamedValue(Widget.StartWidgetNamedRange);

                if (!DeleteOldColumns())
                {
                    return;
                }

                LogHelper.Info($"Header range of table is {_table.HeaderRowRange.TryGetAddress()}");
                foreach (WidgetTableField field in Widget.WidgetDataForTable.OrderedFields)
                {

                    string dispName = field.DisplayFormat;
                    // A non-null value means the field's header cell was named in an earlier draw,
                    // so its column may already exist.
                    int? fieldIndex = field.NamedRangeField;
                    bool isNewField = tableConfig == null;

                    ListColumn listColumn = null;

                    if (fieldIndex != null)
                    {
                        // try to find that dynamic field location
                        Range range = _worksheet.GetRange(field.NamedRange);
                        // If the name is gone or its value is null, the field is treated as new
                        // and gets a column inserted.
                        if (range != null && range.Value2 != null)
                        {
                            listColumn = _table.ListColumns[range.Value2]; // get by position
                        }
                        else
                        {
                            LogHelper.Info($"Can't find named range {field.NamedRange} -> probably deleted by user.");
                        }
                    }

                    if (listColumn == null)
                    {
                        // init listObject _table headers
                        LogHelper.Info($"New field in the server, inserting field {dispName}");
                        // Inserting at idx + 1 places a new field at its 1-based order position;
                        // for example the third field (idx 2) becomes column 3.
                        listColumn = _table.ListColumns.Add(idx + 1);
                    }


                    // Naming the header cell lets ReOrderColumns and later DeleteOldColumns match
                    // this column to its field.
                    SetColumnNamedRange(listColumn.Range.FirstCell(), field);

                    listColumn.Name = field.Name;
                    Range range2 = listColumn.Range.FirstCell();

                    // Pivot fields get LabelFormat only when it is set; other fields always get
                    // ValuesFormat, even an empty one.
                    if (field.IsPivot)
                    {
                        if (field.LabelFormat != null)
                        {
                            range2.TrySetFormat(field.LabelFormat);
                        }
                    }
                    else
                    {
                        range2.TrySetFormat(field.ValuesFormat);
                    }



                    // Overwrites the header text just set through listColumn.Name with the field's
                    // Excel display value.
                    range2.Value = field.ExcelValueFormat;

                    LogHelper.Debug($"Field value={range2.Value}, isNewField={isNewField}");

                    range2.Font.Bold = true;

					if (Cts.IsCancellationRequested)
					{
						return;
					}

                    idx++;
                }

                // find out the number of managed columns of the widget.
                ReOrderColumns();

                // Counts columns from the right until the first header holding a table named
                // range. Example: 6 columns whose last two lack such names give customColumns = 2
                // and _totalCols = field count + 2.
                int customColumns = 0;
				// skip the custom columns in the end.
                if (Widget.WidgetDataForTable.OrderedFields.Any())
                {
                    int i = _table.ListColumns.Count;
                    while (i >= 1)
                    {
                        Range firstCell = _table.ListColumns[i].Range.FirstCell();
                        string nameRange = firstCell.TryGetName();

                        if (!StringUtils.IsNullOrWhiteSpace(nameRange) && WidgetTableField.IsTableNamedRange(nameRange))
                        {
                            break;                        
                        }

                        LogHelper.Info($"Found custom column {firstCell.Value}");
                        customColumns++;
                        i--;
                    }
                }

                // Column moves and deletions can shift the table, so the pivot is taken again from
                // its top-left header cell.
                ReInitPivotCell();

                _numberOfManagedCols = Widget.WidgetDataForTable.OrderedFields.Count;
                _totalCols = _numberOfManagedCols + customColumns;

                LogHelper.Info($"Total managed cols={_numberOfManagedCols}");
            }
		    finally
		    {
				if (_pivotCell != null)
				{
					// start widget marker
					LogHelper.Info($"DrawHeader() -> setting {_pivotCell?.TryGetAddress()} {Widget.StartWidgetNamedRange}");
					_pivotCell?.TrySetName(Widget.StartWidgetNamedRange);
				}
			}
		}

        /// <summary>
        /// Counts from the left while each header carries a table named range or the widget start
        /// name, stopping at the first other header. &amp;&amp; binds tighter than ||, so an empty
        /// name stops the count by itself. Example: [t1, t2, none, t3] gives 2.
        /// </summary>
        protected int GetManagedColumnCount()
		{
		    int cols = _table.ListColumns.Count;
		    int managedCols = 0;
            for (int c = 1; c <= cols; c++)
			{
				Range range = _table.ListColumns[c].Range.FirstCell();
                string nameRange = range.TryGetName();
			    if (StringUtils.IsNullOrWhiteSpace(nameRange) || 
                    !WidgetTableField.IsTableNamedRange(nameRange) && nameRange != Widget.StartWidgetNamedRange)
			    {
                    break;
                }
                managedCols++;
            }
            return managedCols;
        }

        protected override void SetColumnNamedRange(Range range, WidgetTableField field)
		{
			range.TrySetName(field.NamedRange);
		}

		/// <summary>
		/// Does nothing when there is no table; otherwise the widget start marker is moved to the
		/// new pivot cell.
		/// </summary>
		protected void ReInitPivotCell()
        {
			// Initialize the "pivotCell" for the table
			// Selected Point (pivot starting point) 
			if (_table != null)
			{
				_pivotCell = _table.HeaderRowRange.Cells[1, 1];
				SetWidgetStart();
			}

		}
        #endregion

        #region Draw Empty Table
        /// <summary>
        /// Without a table, creates one _totalCols wide from the pivot cell and writes the empty
        /// marker. With a table, it shrinks it to the header plus one row, hiding totals during the
        /// resize and clearing the cells the old rows used.
        /// </summary>
        protected override void DrawEmptyTable()
		{
			if (_table == null)
			{
				LogHelper.Error("Can't create table with 0 (zero) columns.");
				var endTableCell = _pivotCell.Offset[1, _totalCols - 1];
				var tableHeaderRange = _worksheet[_pivotCell, endTableCell];
	            _table = GetOrCreateListForWidgetRange(tableHeaderRange);
				
				SetEmpty();
				return;
			}

			// clear filters and sort order
			_table.ClearTableFilters();
			_table.ClearTableSort();

			int prevTableRows = _table.ListRows.Count;
			bool totalsOn = false;
			if (_table != null)
			{
				totalsOn = _table.ShowTotals;
			}

			if (totalsOn)
			{
				_table.ShowTotals = false;
			}
			
			int prevTableCols = _table.ListColumns.Count;

			// Resize[2] keeps the header row and exactly one body row.
			Range newTableRange = _table.Range.Resize[2];
			
			_table.Resize(newTableRange);

		    // Uses the row and column counts read before the resize, so the cleared range covers
		    // what the old table occupied.
		    ClearRows(prevTableRows, prevTableCols);

		    SetEmpty();
            
			if (totalsOn)
			{
				_table.ShowTotals = true;
			}
		}

	    protected void ClearRows(int prevRowsCount, int prevCols)
	    {
            // delete the rows after to get the same table structure -> Filters and Sort order
            try
            {
                // get the range where we should clean
                Range toClean = _worksheet[_pivotCell.Offset[2], _pivotCell.Offset[prevRowsCount < 2 ? 2 : prevRowsCount, prevCols - 1]];

                // Example: pivot A1, 10 old rows, 5 old columns gives A3:E11; with fewer than 2
                // old rows the end row is forced to 2, so only row 3 is cleared.
                LogHelper.Info($"Try to delete {toClean.TryGetAddress()}");
                toClean.TryClearContentAndFormats();
            }
            catch (Exception e)
            {
                e.LogExceptionError("ClearRows");
            }
        }

	    protected void SetEmpty()
	    {
		    try
		    {
			    // Only the first data row across the managed columns gets the marker; custom
			    // columns are left alone. Failures are logged, not thrown.
			    Range emptyRange = _worksheet[_pivotCell.Offset[1], _pivotCell.Offset[1, _numberOfManagedCols - 1]];

			    LogHelper.Info($"Try to set empty {emptyRange.TryGetAddress()}");

			    emptyRange.TrySetValue(EmptyRowValue);
		    }
		    catch (Exception e)
		    {
			    e.LogExceptionError("SetEmpty");
		    }
        }
        #endregion

	    #region DrawTableWithData

	    /// <summary>
	    /// Returns true when the body was written; any exception is logged and returns false, with
	    /// table state left as it was when the exception occurred.
	    /// </summary>
	    protected bool DrawTableWithData()
	    {
	        try
	        {
	            bool totalsOn = false;
	            int prevTableRows = 0;
	            if (_table != null)
	            {
	                totalsOn = _table.ShowTotals;
	                prevTableRows = _table.ListRows.Count;
	            }

	            if (totalsOn)
	            {
	                _table.ShowTotals = false;
	            }

	            int returnedRows = Widget.WidgetDataForTable.Data.Count;

                // toCreateList is the bottom-right of the whole table including custom columns,
                // managedRange that of the managed columns only. Example: pivot A1, 3 rows, 4
                // managed and 2 custom columns give F4 and D4.
                Range toCreateList = _pivotCell.Offset[returnedRows, _totalCols - 1];
                Range managedRange = _pivotCell.Offset[returnedRows, _numberOfManagedCols - 1];
		        Range toCreateWholeRange = _worksheet[_pivotCell, toCreateList];

				_table = GetOrCreateListForWidgetRange(toCreateWholeRange);

				if (_table == null)
				{
					LogHelper.Error($"Draw -> list can not be create {Widget.Key}");
					return false;
				}

				// Captured before clearing so the user's filters and sort are reapplied after the
				// new data is written.
				FilterOptions filters = _table.GetFilters();
				SortOptions sortFields = _table.GetSortOptions();


				// clear filters and sort order
				_table.ClearTableFilters();
				_table.ClearTableSort();

			    _staticBufferArray = GetOrResize(_staticBufferArray, returnedRows, _numberOfManagedCols);
			    // Clearing the whole buffer keeps values from a previous, larger draw out of the
			    // cells this draw does not set.
			    Array.Clear(_staticBufferArray, 0, _staticBufferArray.Length);

                // create pivot dictionary {value, index}
                Dictionary<string, int> pivotsToIndex = new Dictionary<string, int>();
				// Maps each pivot field's value text to its position in OrderedFields.
				// Dictionary.Add throws on a repeated value, which the outer catch turns into a
				// failed draw.
				for (int addLayer = 0; addLayer < Widget.WidgetDataForTable.OrderedFields.Count ; addLayer++)
				{
					if (Widget.WidgetDataForTable.OrderedFields[addLayer].IsPivot)
					{
						pivotsToIndex.Add(Widget.WidgetDataForTable.OrderedFields[addLayer].Value.ToString(), addLayer);
					}
				}

                for (int i = 0; i < returnedRows; i++)
                {
                    try
                    {
                        DataObjectList dataRow = Widget.WidgetDataForTable.Data[i];
                        // loop all data
                        for (int j = 0; j < dataRow.Count; j++)
                        {
                            // Pivot values go to their ordered position through the map; non-pivot
                            // values go to buffer column j, the same as their position in the data
                            // row.
                            WidgetTableField field = Widget.WidgetDataForTable.Fields[j];

                            if (field.IsPivot)
                            {
                                var pivotValue = field.Value.ToString();
                                if (pivotsToIndex.ContainsKey(pivotValue))
                                {
                                    var pivotIndex = pivotsToIndex[pivotValue];

                                    // The normalisation flag is true only when the schema's
                                    // aggregation type is UniqueValues.
                                    _staticBufferArray[i, pivotIndex] = dataRow[j].ToNormalizedValue(
                                            Widget.Schema.FunctionAggType == FunctionAggType.UniqueValues);
                                }
                                else
                                {
                                    LogHelper.Warn($"Not found {pivotValue} of axis {field.Name}");
                                }
                            }
                            else
                            {
                                if (_drawZeros)
                                {
                                    _staticBufferArray[i, j] = 0;
                                }
                                else
                                {
                                    _staticBufferArray[i, j] = field.SchemaAxis.FormatValueGetNumber(dataRow[j]);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        e.LogExceptionError("Build table array.");
                        // do not return here -> corrupted values != stop the others
                    }
                }

                // Resize EntireTable -> resizing range does not keep the data ahead.
                int newRowCount = returnedRows < 2 ? 2 : returnedRows + 1;
                // Header plus one row per data row, with a minimum of 2: 0 rows gives 2, 5 rows
                // give 6.
                Range newTableRange = _table.Range.Resize[newRowCount];
                _table.Resize(newTableRange);

                // if body does not exist
                if (_table.DataBodyRange == null)
                {
                    // Guarantees a body row exists so the formatting and value writes below have a
                    // target.
                    _table.ListRows.Add(Type.Missing);
                }


                // delete the rows after to get the same table structure -> Filters and Sort order
                if (prevTableRows + 1 > newRowCount)
                {
                    // get the range where we should clean
                    Range toClean = _worksheet[_pivotCell.Offset[returnedRows + 1], _pivotCell.Offset[prevTableRows, _totalCols - 1]];

                    // Example: 10 rows before and 4 now gives newRowCount 5; since 11 > 5, rows
                    // pivot+5 to pivot+10 are cleared across all _totalCols columns.
                    LogHelper.Info($"Try to delete {toClean.TryGetAddress()}");
                    toClean.TryClearContentAndFormats();
                }

                // format table columns properly -> avoid bad interpretation of the data from Excel.
                foreach (WidgetTableField field in Widget.WidgetDataForTable.Fields)
                {
                    // Columns are found by display text; a field with no matching column is
                    // skipped through the null checks.
                    ListColumn tableColumn = _table.ListColumns.GetListColumn(field.DisplayFormat);

                    string format = field.ValuesFormat;

                    // implement default for dates -> fix mortgages issue with month format with '19 -> converted to 2019 by excel automagic
                    // if the user did not specify a specific format.
                    if (StringUtils.IsNullOrWhiteSpace(format) && Types.IsDate(field.SchemaAxis.Type) && !field.IsPivot)
                    {
                        // Date fields without their own values format fall back to the schema
                        // axis's value format, keeping Excel from reinterpreting values such as
                        // '19.
                        format = field.SchemaAxis.ValueFormat;
                    }

                    if (StringUtils.IsNullOrWhiteSpace(format) && field.DataType == DataType.Text)
                    {
                        // Text fields without a format get the text format so Excel does not
                        // convert their values.
                        format = RangeExtensions.TEXT_FORMAT;
                    }

                    tableColumn?.DataBodyRange?.TrySetFormat(format);
                }

                // set the new values of the table -> skip 1 to don't overwrite the header with data
                if (_table.DataBodyRange != null)
                {
                    Range managedRerfresh = _worksheet[_pivotCell.Offset[1], managedRange];
                    var tableToFill = managedRerfresh.TryGetAddress();
                    LogHelper.Info($"managedRange = {tableToFill} - array max len={_staticBufferArray.GetLength(0)}X{_staticBufferArray.GetLength(1)}");
                    LogHelper.Info($"managedRange = {tableToFill} - data len={returnedRows}X{_numberOfManagedCols}");
                    // Assigning the whole buffer covers only the managed columns, so the user's
                    // custom columns to the right keep their contents. The buffer may be larger
                    // than the target range, in which case only the matching top-left block is
                    // written. The buffer is emptied before each draw, so unwritten cells are empty.
                    managedRerfresh.Value = _staticBufferArray;
                }
                // The widget end is the bottom-right of the whole table, custom columns included.
                SetWidgetEnd(toCreateList);

                // redraw totals if needed
                if (totalsOn)
                {
                    _table.ShowTotals = true;
                }

                LogHelper.Info($"ApplyFilterOptions -> count={filters.Count}");
                // Reapplied after totals are restored, so the redrawn rows are filtered and sorted
                // as before.
                _table?.ApplyFilterOptions(filters);

                // reapply sort the old fields
                LogHelper.Info($"ApplySortOptions -> count={sortFields.Count}");
                _table?.ApplySortOptions(sortFields);

		        return true;
            }
            catch (Exception e)
            {
                e.LogExceptionError("Draw");
            }

		    return false;
		}
		#endregion

		#region Interface - Draw
		/// <summary>
		/// Returns false only when DrawTableWithData fails; the empty-table path always finishes
		/// with true.
		/// </summary>
		public override bool Draw()
		{
			InitDraw();

			LogHelper.Info("Draw new table mode");
			if (Widget.WidgetDataForTable.IsEmpty) // EmptyRow
			{
				DrawEmptyTable();
			}
			else
			{
				if (!DrawTableWithData())
				{
					return false;
				}
			}

			SetWidgetStart();

			CommitRenderedFields();

			return true;
		}

        #endregion
        #region public Methods

		/// <summary>
		/// Picks the pivot cell from the widget start name, then the first cell of the list, then
		/// A1. The filter cell sits on the same row, ColsAndRows columns to the right.
		/// </summary>
		protected override void InitPivotCell()
		{
			InitialActiveCellOffset = 0;
			_Worksheet worksheet = _contextArgs.Sh.AsWorksheet();

			// _pivotCell is named cell A1
			_pivotCell = worksheet.GetCell(Widget.StartWidgetNamedRange);
			if (_pivotCell == null)
			{
				_pivotCell = GetFirstTableCellIfExists(worksheet, Widget.ListName);
			}

			if (_pivotCell == null)
			{
				_pivotCell = worksheet.GetCell("A1");
			}
			
			_filterCell = _pivotCell.Offset[0, Widget.Schema.ColsAndRows]; // 1st col
			LogHelper.Info($"Pivot cell address={_pivotCell.TryGetAddress()}");
		}
        #endregion
    }
}
