/*
 * Shared table support for widget drawers that render into an Excel list object. It writes header
 * cells and their named ranges, finds or creates the named table, shrinks it when there is no data
 * and deletes surplus columns. It also writes the rendered field list into document config
 * storage. Subclasses provide ApplyFormatting and may override how tables and column names are
 * created.
 */
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using System;
using System.Linq;

namespace AddinInterfaces.Draw
{
	public abstract class WidgetDrawTableBase : WidgetDraw
	{
		/// <summary>
		/// The widget's list object, which GetOrCreateListForWidgetRange returns as soon as it is
		/// set.
		/// </summary>
		protected ListObject  _table             = null;
		/// <summary>
		/// Count of leading table columns that the widget writes, while _totalCols counts all of
		/// the table's columns.
		/// </summary>
		protected int         _numberOfManagedCols;
		protected int         _totalCols;

		protected abstract void ApplyFormatting();

		protected WidgetDrawTableBase(IUIContext       ui,
		                              ICustomFunctions csf,
		                              IRunningAppContextArgs contextArgs,
		                              IAddinTasks      tasks,
		                              IDataStorage     storage,
		                              bool             newFormula) : base(ui, csf, contextArgs, tasks, storage, newFormula)
		{
			ColRowStartOffset = -1;
		}

		/// <summary>
		/// A startFrom of -1 deletes nothing, and any other value deletes from the last column back
		/// to that 1-based column index.
		/// </summary>
		protected void DeleteUnusedColumns(int startFrom)
		{
			if (startFrom > -1)
			{
				// Deleting from the end keeps the indices of the columns still to be deleted from
				// shifting.
				for (int j = _table.ListColumns.Count; j >= startFrom; j--)
				{
					try
					{
						var lc           = _table.ListColumns[j];
						LogHelper.Info($"Delete table column {lc.Name}");
						lc.Delete();
						// Cancellation is checked after each deletion, so a cancelled run leaves
						// the earlier columns in place.
						if (Cts.IsCancellationRequested)
							break;
					}
					catch (Exception ex)
					{
						ex.LogExceptionError($"Error deleting column index {j}");
					}
				}
			}
		}

		protected virtual void CreateAxisNamedRange(Range range, Axis axis, int idx)
		{
			// Pivot axes get a name built from their column index, while other axes get one name
			// for the whole widget, and a null name falls back to an empty string.
			if (axis.IsPivot)
			{
				range.TrySetName(axis.NamedRangePivot(Widget, idx) ?? "");
				return;
			}
			range.TrySetName(axis.NamedRange(Widget) ?? "");
		}

		protected void ApplyFormattingForHeader(Axis axis, int idx)
		{
			// Header cells sit in the pivot cell's row, idx columns to its right.
			var headerRange = _pivotCell.Offset[0, idx];
			headerRange.TrySetFormat(axis.ValueFormat);
			headerRange.Value      = axis.Name;
			CreateAxisNamedRange(headerRange, axis, idx);
			headerRange.Font.Bold  = true;
		}


		/// <summary>
		/// Value headers get only a name and bold text, with no format or named range.
		/// </summary>
		protected void ApplyValueFormattingForHeader(Val val, int idx)
		{
			var headerRange = _pivotCell.Offset[0, idx];
			headerRange.Value     = val.Name;
			headerRange.Font.Bold = true;
		}

		protected virtual void DrawEmptyTable()
		{
			// Nothing is done when there is no table or it has no body rows.
			if (_table?.DataBodyRange == null)
				return;
			_table.DataBodyRange.TryClearContents();
			try
			{
				// Leaves the header row plus one empty data row.
				Range r = _table.Range.Resize[2];
				_table.Resize(r);
			}
			catch (Exception e)
			{
				e.LogExceptionError("DrawEmptyTable");
			}
		}

		protected virtual ListObject GetOrCreateListForWidgetRange(Range widgetRange)
		{
			// The cached table is used first, then a table found on the sheet by the widget's list
			// name, and only then is a new table created from widgetRange with its first row as
			// headers.
			if (_table != null)
				return _table;

			var list = _worksheet.ListObjects.GetListObjectByName(Widget.ListName);
			if (list != null)
				return list;

			LogHelper.Info($"Adding new table to range {Widget.Key}, widgetRange={widgetRange.TryGetAddress()}");
			list = _worksheet.ListObjects.Add(SourceType: XlListObjectSourceType.xlSrcRange,
			                                  Source: widgetRange,
			                                  XlListObjectHasHeaders: XlYesNoGuess.xlYes);
			list.Name = Widget.ListName;
			list.TableStyle = "TableStyleMedium6";
			for (int i = 0; i < Widget.WidgetDataForTable.OrderedFields.Count; i++)
			{
				// HeaderRowRange indexing is 1-based, so field i maps to header column i + 1.
				SetColumnNamedRange(list.HeaderRowRange[1, i + 1], Widget.WidgetDataForTable.OrderedFields[i]);
			}

			return list;
		}

		/// <summary>
		/// Empty here, so a new table's header cells get no named ranges unless a subclass
		/// overrides this.
		/// </summary>
		protected virtual void SetColumnNamedRange(Range range, WidgetTableField field)
		{
		}

		protected void CommitRenderedFields()
		{
			// Nothing is stored when the widget has no fields, and otherwise one entry per field
			// is saved under the widget key for the current document.
			if (Widget.WidgetDataForTable.Fields.Any())
				_storage.AddOrUpdateConfigStorage(_contextArgs.Document,
												  new TableConfigStorage
												  {
													  WidgetKey = Widget.Key,
													  Fields = new TableFieldsStorage(Widget.WidgetDataForTable.Fields.Select(a => new TableFieldStorage
													  {
														  FieldId      = a.Field,
														  FormattedName = a.DisplayFormat,
														  AxisType     = a.SchemaAxis?.Type,
														  ValuesFormat = a.ValuesFormat,
														  LabelFormat  = a.LabelFormat,
														  IsPivot      = a.IsPivot,
														  Value        = a.Value?.ToString(),
														  NamedRange   = a.NamedRange
													  }))
												  });
		}

	}
}
