/*
 * Draws a widget's table data into an Excel list object, where the leading columns hold row axes,
 * column axes and at most one value column, and any later table columns are left as they are.
 * DrawHeader writes the header cells, measures how many table columns the widget manages, removes
 * pivot columns past the schema's highest pivot index and clears the old data block. Draw then
 * fills an array row by row, resizes the table and writes the array over the managed columns only.
 * DrawHeader must run before Draw, because Draw relies on _totalCols and _numberOfManagedCols
 * being set.
 */
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using System;

namespace AddinInterfaces.Draw
{
	public class WidgetDrawOldTable : WidgetDrawTableBase
	{
		public WidgetDrawOldTable(IUIContext       ui,
		                          ICustomFunctions csf,
		                          IRunningAppContextArgs contextArgs,
		                          IAddinTasks      tasks,
		                          IDataStorage     storage,
		                          bool             newFormula) : base(ui, csf, contextArgs, tasks, storage, newFormula)
		{
			ColRowStartOffset = -1;
		}

		protected override void DrawHeader()
		{
			_table = _worksheet.ListObjects.GetListObjectByName(Widget.ListName);
			int idx = 0;
			int fields = 0;
			foreach (RowAxis r in Widget.Schema.Rows)
			{
				ApplyFormattingForHeader(r, idx);
				idx++;
			}
			foreach (ColAxis r in Widget.Schema.Cols)
			{
				ApplyFormattingForHeader(r, idx);
				idx++;
			}

			// With no column axes, the first value gets its own header after the row axes, so a
			// schema with 2 row axes puts it at offset 2.
			if (Widget.Schema.Cols.Count ==0 && Widget.Schema.Values.Count>0)
			{
				ApplyValueFormattingForHeader(Widget.Schema.Values[0], idx);
				idx++;
			}

			int pivotEnd = Widget.Schema.Cols.MaxPivotIndex;
			// When there is no table yet, the header cells just written are the whole table.
			if (_table?.ListColumns == null)
			{
				_totalCols = _numberOfManagedCols = idx;
				LogHelper.Info($"Total managed cols={_numberOfManagedCols}");
				return;
			}

			if (Widget.Schema.Values.Count > 0 && Widget.Schema.Cols.Count == 0)
			{
				LogHelper.Info($"Widget={Widget.Key} append 1 value.");
				fields = 1;
			}

			// Stays -1 unless a pivot column lies past the schema's last pivot index, and -1 tells
			// DeleteUnusedColumns to delete nothing.
			int deleteFrom = -1;
			foreach (ListColumn lc in _table.ListColumns)
			{
				string name = lc.Range.GetStart().GetSafeRangeName();
				// Counting stops at the first column without a readable name, so later columns are
				// not managed.
				if (name == null)
					break;
				var pivotIdx = ColAxis.GetPivotColIndex(name);
				if (pivotIdx.HasValue && pivotIdx.Value > pivotEnd)
				{
					deleteFrom = lc.Index;
					break;
				}

				_numberOfManagedCols++;
				LogHelper.Info($"{lc.Name} {lc.Range.GetStart().TryGetAddress()}");
			}

			// Adds the value column when the value header was written above, since it may not yet
			// exist in the table.
			_numberOfManagedCols += fields;
			DeleteUnusedColumns(deleteFrom);

			if (Cts.IsCancellationRequested)
				return;
			_totalCols = _table.ListColumns.Count;

			try
			{
				Range nextRow    = _pivotCell.NextRow();
				// The block spans every existing list row across the managed columns; with 3 list
				// rows and 4 managed columns it is 3 by 4, starting one row below the header.
				Range clearStart = nextRow.Offset[_table.ListRows.Count - 1, _numberOfManagedCols - 1];
				Range clearRange = _worksheet[nextRow, clearStart];

				LogHelper.Info($"Clear range {clearRange.TryGetAddress()}");
				clearRange?.TryClearContents();
			}
			catch (Exception e)
			{
				e.LogExceptionError("Error in clear range.");
			}

			LogHelper.Info($"Total managed cols={_numberOfManagedCols}");
		}

		public override bool Draw()
		{
			InitDraw();

			LogHelper.Info("Draw table mode");
			if (Widget.WidgetDataForTable.IsEmpty)
			{
				DrawEmptyTable();
				SetWidgetStart();
				return true;
			}

			try
			{
				var rows = Widget.WidgetDataForTable.Data.Count;
				// The table spans every column, but the managed range covers only the columns this
				// widget writes, and it keeps at least one data row.
				var tableRange = _pivotCell.Offset[rows, _totalCols - 1];
				var managedRange = _pivotCell.Offset[Math.Max(rows, 1), _numberOfManagedCols-1];
					
				Range widgetRange  = _worksheet[_pivotCell, tableRange];
				_table             = GetOrCreateListForWidgetRange(widgetRange);
				if (_table == null)
				{
					LogHelper.Error($"Draw -> list can not be create {Widget.Key}");
					return false;
				}

				_table?.ClearTableFilters();

				object[,] tableArray = null;
				if (rows == 0)
				{
					// With no data rows the loop does not run, so this single cell is never
					// filled.
					tableArray = new object[1, 1];
				}
				else
				{
					tableArray = new object[rows, _numberOfManagedCols];
				}

				for (int i = 0; i < rows; i++)
				{
					try
					{
						var l = Widget.WidgetDataForTable.Data[i];

						for (int k = 0; k < l.Count; k++)
						{
							// Cells past the schema's axes and cells of pivot axes keep their
							// normalized raw value, and the other cells are formatted by their
							// axis.
							if (k >= Widget.Schema.AllAxises.Count)
							{	
								tableArray[i, k] = l[k].ToNormalizedValue();
							}
							else
							{
								var a = Widget.Schema.AllAxises[k];
								if (a.IsPivot)
								{
									tableArray[i, k] = l[k].ToNormalizedValue();
								}
								else
								{
									tableArray[i, k] = a.FormatValue(l[k], false, true);
								}
							}
						}
					}
					catch (Exception e)
					{
						e.LogExceptionError("Build table array.");
					}
				}

				// The header plus one row per data row, with at least two rows: 5 data rows give
				// 6, and 0 or 1 give 2.
				int rgSize = rows < 2 ? 2 : rows + 1;
				Range r = _table.Range.Resize[rgSize, _totalCols];
				_table.Resize(r);
				// A table needs at least one body row before it can be formatted and written to.
				if (_table.DataBodyRange == null)
					_table.ListRows.Add();

				ApplyFormatting();
				if (_table.DataBodyRange != null)
				{
					// Runs from the row below the header to the managed range's corner, so 3 rows
					// and 4 managed columns give a 3 by 4 block that matches tableArray.
					var x = _worksheet[_pivotCell.Offset[1], managedRange];

					LogHelper.Info($"managedRange = {x.TryGetAddress()}");
					x.Value = tableArray;
				}

				SetWidgetEnd(tableRange);
			}
			catch (Exception e)
			{
				e.LogExceptionError("Draw");
			}

			SetWidgetStart();
			return true;
		}

		protected override void ApplyFormatting()
		{
			try
			{
				foreach (RowAxis axis in Widget.Schema.Rows)
				{
					var cl = _table.ListColumns.GetListColumn(axis.Name);
					if (cl == null)
						continue;
					Range dataArea = cl.DataBodyRange;
					if (dataArea == null)
						continue;
					dataArea.TrySetFormat(axis.ValueFormat);
				}

				// Pivot column axes get a decimal format instead of their own value format, and
				// columns missing from the table or without a body are skipped.
				foreach (ColAxis axis in Widget.Schema.Cols)
				{
					var cl = _table.ListColumns.GetListColumn(axis.Name);
					if (axis.IsPivot)
					{
						if (cl == null)
							continue;
						Range r = cl.DataBodyRange;
						if (r == null)
							continue;
						r.TrySetDecimalFormat();
						continue;
					}

					if (cl == null)
						continue;
					Range dataArea = cl.DataBodyRange;
					if (dataArea == null)
						continue;
					dataArea.TrySetFormat(axis.ValueFormat);
				}
			}
			catch (Exception e)
			{
				e.LogExceptionError("ApplyFormatting");
			}
		}
	}
}
