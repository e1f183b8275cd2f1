/*
 * Inserts and deletes rows and columns of reports laid out in an Excel workbook, where the report
 * and each of its rows and columns are tracked by workbook names attached to cells. Each routine
 * finds the ranges involved, inserts or deletes whole sheet rows or columns, and points names
 * again so the report range covers the change and the new line carries its id. It then fills the
 * new line through UpdateRow or UpdateColumn. Changes at the report's first row or column insert
 * inside the report and move the first line down or right, so the report keeps its top-left cell.
 * Every method logs any exception and returns false, and a failed step returns at once without
 * undoing sheet changes already made.
 */
using System.Collections.Generic;
using System.Linq;
using Talvezo.DotNet.Models;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelExtensions;

namespace TelteBex.Reports
{
    public partial class ReportCommandsActivator : TalveZo.DotNet.Infra.Abstracts.IReportCommandsActivator
        <Excel.Workbook>
    {
        /// <summary>
        /// Adds a column at the report's right edge. It inserts a sheet column at the current last
        /// column and copies that column one place to the left. The old column name moves onto the
        /// copy, and the range held in lastColumn gets the new column id and the cell data. The
        /// first failed step returns false.
        /// </summary>
        private bool InsertAfterLastColumn(Excel.Workbook workbook, Excel.Range reportRange,
            int reportId, string newColumnId, List<ReportBuilderCellData> cellDatas,
            ReportBuilderThemeData themeData)
        {
            try
            {
                var lastColumn = reportRange?.GetLastColumn();
                if (lastColumn == null)
                {
                    return false;
                }

                // The name is read before the insert, while it is still attached to the last
                // column's first cell.
                var lastColumnNameRange = GetColumnNameRangeFromRange(workbook, reportId, lastColumn);
                if (lastColumnNameRange == null)
                {
                    return false;
                }

                if (!lastColumn.EntireColumn.TryInsertColumn())
                {
                    return false;
                }

                // The column just left of lastColumn receives a full copy of lastColumn before any
                // name changes.
                var newColumnRange = lastColumn.GetColumnOffset(-1);
                lastColumn.EntireColumn.Copy(newColumnRange);

                var newColumnFirstCell = newColumnRange.FirstCell();
                // Moves the existing column name onto the copy, so the original column's id
                // follows its contents.
                if (!TryApplyNameToRange(workbook, newColumnFirstCell, lastColumnNameRange,
                    checkNameRangeExists: true))
                {
                    return false;
                }

                var lastColumnFirstCell = lastColumn.FirstCell();
                // The new id goes onto lastColumn only after the old name has been moved off this
                // cell.
                if (!TryApplyColumnNameToRange(workbook, lastColumnFirstCell, reportId,
                    newColumnId, false))
                {
                    return false;
                }

                // UpdateColumn's result becomes the method's result.
                return UpdateColumn(lastColumn, cellDatas, reportId, themeData);
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".InsertAfterLastColumn");
                return false;
            }
        }

        /// <summary>
        /// Adds a column to the right of the report. It inserts a sheet column just past the last
        /// column, widens the report name by one column, then names and fills that new rightmost
        /// column.
        /// </summary>
        private bool InsertAfterSingleColumn(Excel.Workbook workbook, Excel.Range reportRange,
            int reportId, string newColumnId, List<ReportBuilderCellData> cellDatas,
            ReportBuilderThemeData themeData)
        {
            try
            {
                // Null only when reportRange is null; otherwise this is the sheet column just
                // right of the report.
                var lastColumn = reportRange != null
                                                ? reportRange
                                                    .GetLastColumn()
                                                    .GetColumnOffset(1)
                                                : null;
                if (lastColumn == null)
                {
                    return false;
                }

                if (!lastColumn.EntireColumn.TryInsertColumn())
                {
                    return false;
                }

                var reportFirstCell = reportRange.FirstCell();
                // Keeps the rows and adds one column, since Columns.Count is used without
                // subtracting one. For a report at B2:B5 (row 2, column 2, 4 rows, 1 column), the
                // rows run from 2 to 2+4-1=5 and the columns from 2 to 2+1=3, giving B2:C5.
                var resizedRange = reportFirstCell.Worksheet.TryCreateRange(reportFirstCell.Row,
                    reportFirstCell.Column, reportFirstCell.Row + reportRange.Rows.Count - 1,
                    reportFirstCell.Column + reportRange.Columns.Count);
                if (resizedRange == null)
                {
                    return false;
                }

                // The report's name is pointed at the widened range.
                var reportNameRange = GetReportNameRange(reportId);
                if (!TryApplyNameToRange(workbook, resizedRange, reportNameRange, true))
                {
                    return false;
                }

                // The last column of the widened range is the inserted sheet column.
                var lastColumnInResizedRange = resizedRange.GetLastColumn();
                var lastColumnInResizedRangeFirstCell = lastColumnInResizedRange.FirstCell();
                if (!TryApplyColumnNameToRange(workbook, lastColumnInResizedRangeFirstCell,
                    reportId, newColumnId, false))
                {
                    return false;
                }

                return UpdateColumn(lastColumnInResizedRange, cellDatas, reportId, themeData);
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".InsertAfterLastColumn");
                return false;
            }
        }

        /// <summary>
        /// Inserts a row identified by newRowId. A blank rowId appends it at the bottom; otherwise
        /// it goes directly above the row named rowId. The routine used depends on whether the
        /// target is the first row and whether the report has one row.
        /// </summary>
        private bool InsertRow(Excel.Workbook workbook, int reportId, string rowId,
            string newRowId, List<ReportBuilderCellData> cellDatas,
            ReportBuilderThemeData themeData)
        {
            try
            {
                var reportRange = GetReportRange(workbook, reportId);
                if (reportRange == null)
                {
                    return false;
                }

                // A null, empty or whitespace rowId means append, with a separate path for one-row
                // reports.
                if (rowId.IsNullOrWhiteSpace())
                {
                    return reportRange.Rows.Count == 1
                                            ? InsertAfterSingleRow(workbook, reportRange, reportId, newRowId,
                                                cellDatas, themeData)
                                            : InsertAfterLastRow(workbook, reportRange, reportId, newRowId,
                                                cellDatas, themeData);
                }

                var row = GetRowForCommand(workbook, reportId, rowId);
                if (row == null)
                {
                    return false;
                }

                // The target counts as the report's first row when the names on both first cells
                // refer to the same place. Range.Name is typed as object, so dynamic is used to
                // reach RefersTo. Any exception raised here is logged and yields false.
                var firstRow = reportRange.GetRowOffset(0);
	            if (((dynamic)firstRow.FirstCell().Name).RefersTo == ((dynamic)row.FirstCell().Name).RefersTo)
                {
	                // Above the first row, the before-first routines insert inside the report
	                // instead.
	                return reportRange.Rows.Count == 1
													? InsertBeforeSingleRow(workbook, reportRange, reportId, newRowId, cellDatas, themeData)
													: InsertBeforeFirstRow(workbook, reportRange, reportId, newRowId, cellDatas, themeData);
                }

                if (!row.EntireRow.TryInsertRow(false))
                {
                    return false;
                }
                
                // The row just above the range held in row, which is the freshly inserted sheet
                // row.
                var newRow = row.GetRowOffset(-1);
                var newRowFirstCell = newRow.FirstCell();

                TryApplyNameToRange(workbook, newRowFirstCell, GetRowNameRange(reportId, newRowId),
                    false); // Needed to update name (new name and old name pointed to the original row)
                // The naming call's result is ignored; only UpdateRow decides the return value.
                return UpdateRow(newRow, cellDatas, reportId, themeData);
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".InsertRow");
                return false;
            }
        }

        /// <summary>
        /// Inserts a row at the last row in the report.
        /// The new row will be inserted after the last row of the report.
        /// </summary>
        /// <returns>True - if succeeded, False - otherwise</returns>
        private bool InsertAfterLastRow(Excel.Workbook workbook, Excel.Range reportRange,
            int reportId, string newRowId, List<ReportBuilderCellData> cellDatas,
            ReportBuilderThemeData themeData)
        {
            try
            {
                // If reportRange is null, the null-conditional chain yields null; otherwise this
                // is the sheet row just below the report.
                var lastRow = reportRange
                    ?.GetLastRow()
                    .GetRowOffset(1);
                if (lastRow == null)
                {
                    return false;
                }

                if (!lastRow.EntireRow.TryInsertRow(false))
                {
                    return false;
                }

                var reportFirstCell = reportRange.FirstCell();
                // Keeps the columns and adds one row. For B2:D4 (3 rows, 3 columns), the rows run
                // from 2 to 2+3=5 and the columns from 2 to 2+3-1=4, giving B2:D5.
                var resizedRange = reportFirstCell.Worksheet.TryCreateRange(reportFirstCell.Row,
                    reportFirstCell.Column,
                    reportFirstCell.Row + reportRange.Rows.Count,
                    reportFirstCell.Column + reportRange.Columns.Count - 1);
                if (resizedRange == null)
                {
                    return false;
                }

                // The name is read from the range itself. If it has none, false is returned with
                // the sheet row already inserted.
                var reportName = reportRange.TryGetName();
                if (reportName == null)
                {
                    return false;
                }

                if (!TryApplyNameToRange(workbook, resizedRange, reportName, checkNameRangeExists: true))
                {
                    return false;
                }

                // The last row of the resized range is the inserted row, which takes the new row
                // id and the cell data.
                var lastRowInResizedRange = resizedRange.GetLastRow();
                var lastRowInResizedRangeFirstCell = lastRowInResizedRange.FirstCell();
                if (!TryApplyRowNameToRange(workbook, lastRowInResizedRangeFirstCell, reportId,
                    newRowId, false))
                {
                    return false;
                }

                return UpdateRow(lastRowInResizedRange, cellDatas, reportId, themeData);
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".InsertAfterLastRow");
                return false;
            }
        }

        /// <summary>
        /// Inserts a new column at the first column in the report
        /// The new column will be inserted after the first column
        /// of the report, preserving the existing report named
        /// range.
        /// </summary>
        /// <returns>True - if succeeded, False - otherwise</returns>
        private bool InsertBeforeFirstColumn(Excel.Workbook workbook, Excel.Range reportRange,
            int reportId, string newColumnId, List<ReportBuilderCellData> cellDatas,
            ReportBuilderThemeData themeData)
        {
            try
            {
                // The first column's name is read before anything moves.
                var firstColumnNameRange = GetColumnNameRangeFromRange(workbook, reportId,
                    reportRange.FirstCell());
                if (firstColumnNameRange == null)
                {
                    return false;
                }

                // Offset 1 is the report's second column, so the sheet column is inserted inside
                // the report rather than in front of it.
                var firstColumnInRangeOffset = reportRange.GetColumnOffset(1);
                if (firstColumnInRangeOffset == null)
                {
                    return false;
                }

                if (!firstColumnInRangeOffset.EntireColumn.TryInsertColumn())
                {
                    return false;
                }

                // After the insert, offset 0 is still the original first column and offset 1 is
                // the blank inserted column.
                var oldReportFirstColumn = reportRange.GetColumnOffset(0);
                var newReportFirstColumn = reportRange.GetColumnOffset(1);

                // The copy must come before the clear, or an empty column would be copied.
                // Together they move the first column's contents one place right and leave the
                // first column empty for the new data.
                oldReportFirstColumn.EntireColumn.Copy(newReportFirstColumn);
                oldReportFirstColumn.EntireColumn.TryClearContents();

                var newReportFirstColumnFirstCell = newReportFirstColumn.FirstCell();
                // The original first column's id follows its contents to offset 1; this call's
                // result is not checked.
                TryApplyNameToRange(workbook, newReportFirstColumnFirstCell,
                    firstColumnNameRange, false);

                var reportFirstColumnFirstCell = oldReportFirstColumn.FirstCell();
                // The emptied first column takes the new column's id.
                TryApplyNameToRange(workbook, reportFirstColumnFirstCell,
                    GetColumnNameRange(reportId, newColumnId), false);

                // UpdateColumn's result is not used; the method returns true at the end
                // regardless.
                UpdateColumn(oldReportFirstColumn, cellDatas, reportId, themeData);
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".InsertBeforeFirstColumn");
                return false;
            }

            // Reached once every step ran without throwing or hitting an early return.
            return true;
        }

        /// <summary>
        /// Inserts a column before a one-column report. It grows the report to two columns, copies
        /// the original column into the second, moves names so the copy keeps the original id, then
        /// clears and fills the first column under newRowId, which here is the new column's id.
        /// </summary>
        private bool InsertBeforeSingleColumn(Excel.Workbook workbook, Excel.Range reportRange,
            int reportId, string newRowId, List<ReportBuilderCellData> cellDatas,
            ReportBuilderThemeData themeData)
        {
            try
            {
                var reportNameRange = GetReportNameRange(reportId);
                if (reportNameRange == null)
                {
                    return false;
                }

                // The sheet column just right of the single report column.
                var columnOffset = reportRange.GetColumnOffset(1);
                if (columnOffset == null)
                {
                    return false;
                }

                if (!columnOffset.EntireColumn.TryInsertColumn())
                {
                    return false;
                }

                var reportFirstCell = reportRange.FirstCell();
                // The end column is the first column plus one because the report has one column.
                // For B2:B5, this gives B2:C5.
                var resizedRange = reportFirstCell.Worksheet.TryCreateRange(reportFirstCell.Row,
                    reportFirstCell.Column, reportFirstCell.Row + reportRange.Rows.Count - 1,
                    reportFirstCell.Column + 1);
                if (!TryApplyNameToRange(workbook, resizedRange, reportNameRange, true))
                {
                    return false;
                }

                // Offset 0 is the original column and offset 1 is the inserted blank column.
                var firstColumnInResizedRange = resizedRange.GetColumnOffset(0);
                columnOffset = firstColumnInResizedRange.GetColumnOffset(1);

                if (columnOffset == null)
                {
                    return false;
                }

                // The copy is made before clearing; the name is looked up while the first column
                // still carries it.
                firstColumnInResizedRange.EntireColumn.Copy(columnOffset);
                var firstColumnInResizedRangeNameRange = GetColumnNameRangeFromRange(workbook,
                    reportId, firstColumnInResizedRange);
                if (firstColumnInResizedRangeNameRange == null)
                {
                    return false;
                }

                TryApplyNameToRange(workbook, columnOffset.FirstCell(),
                    firstColumnInResizedRangeNameRange, true);

                // The first column takes the new id only after its old name has been moved to the
                // copy.
                TryApplyColumnNameToRange(workbook, firstColumnInResizedRange.FirstCell(),
                    reportId, newRowId, false);

                // Contents are cleared last, after both the copy and the renaming have read from
                // this column.
                firstColumnInResizedRange.EntireColumn.TryClearContents();

                return UpdateColumn(firstColumnInResizedRange, cellDatas, reportId, themeData);
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".InsertBeforeSingleColumn");
                return false;
            }
        }

        /// <summary>
        /// The row version of InsertBeforeSingleColumn. It grows a one-row report to two rows,
        /// copies the original row down, moves its name onto the copy, then clears and fills the
        /// first row under newRowId. The report name is taken from the range itself.
        /// </summary>
        private bool InsertBeforeSingleRow(Excel.Workbook workbook, Excel.Range reportRange,
            int reportId, string newRowId, List<ReportBuilderCellData> cellDatas,
            ReportBuilderThemeData themeData)
        {
            try
            {
                var reportName = reportRange.TryGetName();
                if (reportName == null)
                {
                    return false;
                }

                var rowOffset = reportRange.GetRowOffset(1);
                if (rowOffset == null)
                {
                    return false;
                }

                if (!rowOffset.EntireRow.TryInsertRow(false))
                {
                    return false;
                }

                var reportFirstCell = reportRange.FirstCell();
                // The end row is the first row plus one. For B2:D2, this gives B2:D3.
                var resizedRange = reportFirstCell.Worksheet.TryCreateRange(reportFirstCell.Row,
                    reportFirstCell.Column, reportFirstCell.Row + 1,
                    reportFirstCell.Column + reportRange.Columns.Count - 1);
                if (!TryApplyNameToRange(workbook, resizedRange, reportName, checkNameRangeExists: true))
                {
                    return false;
                }

                var firstRowInResizedRange = resizedRange.GetRowOffset(0);
                rowOffset = firstRowInResizedRange.GetRowOffset(1);

                if (rowOffset == null)
                {
                    return false;
                }

                // The copy is made before clearing; the row name is looked up while the first row
                // still carries it.
                firstRowInResizedRange.EntireRow.Copy(rowOffset);
                var firstRowInResizedRangeNameRange = GetRowNameRangeFromRange(workbook,
                    reportId, firstRowInResizedRange);
                if (firstRowInResizedRangeNameRange == null)
                {
                    return false;
                }

                TryApplyNameToRange(workbook, rowOffset.FirstCell(),
                    firstRowInResizedRangeNameRange, true);

                // The first row takes the new id only after its old name has been moved to the
                // copy.
                TryApplyRowNameToRange(workbook, firstRowInResizedRange.FirstCell(),
                    reportId, newRowId, false);

                firstRowInResizedRange.EntireRow.TryClearContents();

                return UpdateRow(firstRowInResizedRange, cellDatas, reportId, themeData);
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".InsertBeforeSingleRow");
                return false;
            }
        }

        /// <summary>
        /// Inserts a row at the last row in the report.
        /// The new row will be inserted after the last row of the report.
        /// </summary>
        /// <returns>True - if succeeded, False - otherwise</returns>
        private bool InsertAfterSingleRow(Excel.Workbook workbook, Excel.Range reportRange,
            int reportId, string newRowId, List<ReportBuilderCellData> cellDatas,
            ReportBuilderThemeData themeData)
        {
            try
            {
                // The name is fetched by report id and not checked for null. It is applied below
                // without checking the result.
                var reportNameRange = GetReportNameRange(reportId);

                // The sheet row just below the single report row.
                var firstRow = reportRange.GetRowOffset(1);
                if (firstRow == null)
                {
                    return false;
                }

                if (!firstRow.EntireRow.TryInsertRow(false))
                {
                    return false;
                }

                var reportFirstCell = reportRange.FirstCell();
                // Stretches the report to exactly two rows, its original row plus the inserted
                // one.
                var resizedRange = reportFirstCell.Worksheet.TryCreateRange(reportFirstCell.Row,
                    reportFirstCell.Column,
                    reportFirstCell.Row + 1,
                    reportFirstCell.Column + reportRange.Columns.Count - 1);

                TryApplyNameToRange(workbook, resizedRange, reportNameRange, checkNameRangeExists: true);

                var firstRowInResizedRange = resizedRange.GetRowOffset(0);
                if (firstRowInResizedRange == null)
                {
                    return false;
                }

                // Offset 1 of the resized range is the inserted row, which takes the new id and
                // the cell data.
                firstRow = firstRowInResizedRange.GetRowOffset(1);
                if (firstRow == null)
                {
                    return false;
                }

                TryApplyRowNameToRange(workbook, firstRow.FirstCell(), reportId, newRowId, false);

                return UpdateRow(firstRow, cellDatas, reportId, themeData);
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".InsertAfterLastRow");
                return false;
            }
        }

        /// <summary>
        /// Inserts a new row at the first row in the report
        /// The new row will be inserted after the first row
        /// of the report, preserving the existing report named
        /// range.
        /// </summary>
        /// <returns>True - if succeeded, False - otherwise</returns>
        private bool InsertBeforeFirstRow(Excel.Workbook workbook, Excel.Range reportRange,
            int reportId, string newRowId, List<ReportBuilderCellData> cellDatas,
            ReportBuilderThemeData themeData)
        {
            try
            {
                // The first row's name is read before anything moves.
                var firstRowNameRange = GetRowNameRangeFromRange(workbook, reportId,
                    reportRange.FirstCell());
                if (firstRowNameRange == null)
                {
                    return false;
                }

                // Offset 1 is the report's second row, so the sheet row is inserted inside the
                // report rather than above it.
                var firstRowInRangeOffset = reportRange.GetRowOffset(1);
                if (firstRowInRangeOffset == null)
                {
                    return false;
                }

                if (!firstRowInRangeOffset.EntireRow.TryInsertRow(false))
                {
                    return false;
                }

                var oldReportFirstRow = reportRange.GetRowOffset(0);
                var newReportFirstRow = reportRange.GetRowOffset(1);

                // The copy must come before the clear. Together they move the first row's contents
                // down one row and leave the first row empty for the new data.
                oldReportFirstRow.EntireRow.Copy(newReportFirstRow);
                oldReportFirstRow.EntireRow.TryClearContents();

                var newReportFirstRowFirstCell = newReportFirstRow.FirstCell();
                // The original first row's id follows its contents, and the emptied first row then
                // takes newRowId; neither result is checked.
                TryApplyNameToRange(workbook, newReportFirstRowFirstCell, firstRowNameRange, false);

                var reportFirstRowFirstCell = oldReportFirstRow.FirstCell();
                TryApplyNameToRange(workbook, reportFirstRowFirstCell,
                    GetRowNameRange(reportId, newRowId), false);

                // UpdateRow's result is not used; true is returned once no exception occurred.
                UpdateRow(oldReportFirstRow, cellDatas, reportId, themeData);
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".InsertBeforeFirstRow");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes the row named rowId. The report's first row goes to DeleteFirstRow so the report
        /// keeps its top-left cell; any other row loses its name and then its sheet row.
        /// </summary>
        private bool DeleteRow(Excel.Workbook workbook, int reportId, string rowId)
        {
            try
            {
                var rowToDelete = GetRowForCommand(workbook, reportId, rowId);
                if (rowToDelete == null)
                {
                    return false;
                }

                var reportRange = GetReportRange(workbook, reportId);
                var firstRow = reportRange?.GetRowOffset(0);
                if (firstRow == null)
                {
                    return false;
                }

                // This is the same RefersTo comparison used in InsertRow to detect the first row.
                if (((dynamic)firstRow.FirstCell().Name).RefersTo == ((dynamic)rowToDelete.FirstCell().Name).RefersTo)
                {
                    return DeleteFirstRow(workbook, firstRow, reportId);
                }

                // The name is deleted before the row. If the lookup or the deletion fails, the
                // sheet row stays in place.
                var rowNameRangeToDelete = GetRowNameRangeFromRange(workbook, reportId, rowToDelete);
                if (rowNameRangeToDelete == null || !SafeDeleteNamedRange(workbook, rowNameRangeToDelete))
                {
                    return false;
                }

                rowToDelete.EntireRow.Delete();
                return true;
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".DeleteRow");
                return false;
            }
        }

        /// <summary>
        /// Removes the first row by pulling the second row up into it, leaving the report's
        /// top-left cell in place. The second row's name then moves onto the first row, and the
        /// first row's old name is deleted.
        /// </summary>
        private bool DeleteFirstRow(Excel.Workbook workbook, Excel.Range firstRow,
            int reportId)
        {
            try
            {
                var rowOffset = firstRow.GetRowOffset(1);
                if (rowOffset == null)
                {
                    return false;
                }

                var rowOffsetNameRange = GetRowNameRangeFromRange(workbook, reportId, rowOffset);
                var firstRowNameRange = GetRowNameRangeFromRange(workbook, reportId, firstRow);

                // Both names are required; if either is missing, nothing on the sheet has changed
                // yet.
                if (rowOffsetNameRange == null || firstRowNameRange == null)
                {
                    return false;
                }

                // The first row is cleared, then overwritten with the second row, and the second
                // row is then deleted. Deleting before copying would lose its contents.
                firstRow.EntireRow.TryClear();
                rowOffset.EntireRow.Copy(firstRow);
                rowOffset.EntireRow.Delete();

                // Because of the short-circuit, the old first-row name is deleted only after the
                // second row's name has been applied to the first cell.
                return TryApplyNameToRange(workbook, firstRow.FirstCell(), rowOffsetNameRange,
                           true) &&
                       SafeDeleteNamedRange(workbook, firstRowNameRange);
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".DeleteFirstRow");
                return false;
            }
        }
    }
}
