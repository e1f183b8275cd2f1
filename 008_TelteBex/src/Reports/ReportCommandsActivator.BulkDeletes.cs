/*
 * Deletes a run of report rows or columns and inserts a report column in an Excel workbook through
 * Office interop. Each bulk delete works in three steps: it finds the span on the sheet, removes
 * the named range that tags each row or column, then deletes the whole span in one call. A count
 * of one goes to the single-item delete instead. When the first column of a report is targeted,
 * the columns after it are deleted first, the report range is read again, and the first column is
 * then removed by its own path. Failures are logged and returned as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteBex.Properties;
using TalveZo.DotNet.Infra.Abstracts;
using ExcelExtensions;
using Talvezo.DotNet.Models;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using Microsoft.Extensions.Logging;
using Application = Microsoft.Office.Interop.Excel.Application;
using ExcelDna.Integration;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using Range = Microsoft.Office.Interop.Excel.Range;
using NamedRange = Microsoft.Office.Interop.Excel.Name;

using Newtonsoft.Json;
using System.Windows;

namespace TelteBex.Reports
{
    public partial class ReportCommandsActivator : IReportCommandsActivator<Workbook>
    {
        /// <summary>
        /// Deletes numOfRows report rows starting at the row tagged rowId; the caller passes a
        /// reportRange that is already resolved.
        /// </summary>
        private bool DeleteBulkRowsInternal(Workbook workbook, Range reportRange, int reportId, string rowId, int numOfRows)
        {
            // Zero or negative counts are rejected before any sheet access.
            if (numOfRows < 1)
            {
                LogHelper.Error($"{GetType().Name}.{nameof(DeleteBulkRowsInternal)} - numOfRows={numOfRows}!");
                return false;
            }

            if (numOfRows == 1)
            {
                return DeleteRow(workbook, reportId, rowId);
            }

            var reportWorksheet = reportRange.Worksheet;
            // Uses the sheet's used range, so the deleted block spans every used column, not only
            // the report's own columns.
            var lastColumn = reportWorksheet.UsedRange.LastCell().Column;
            // A missing row comes back as 0, which stops the delete here.
            var startRowIndex = GetRowForCommand(workbook, reportId, rowId)?.Row ?? 0;
            if (startRowIndex == 0) { return false; }
            // Clamps the span to the report's last row, e.g. start 10, numOfRows 5, report ending
            // at row 12 gives lastRowIndex 12, so only 3 rows go.
            var lastRowIndex = Math.Min(startRowIndex + numOfRows - 1, reportRange.LastCell()?.Row ?? 0);
            if (lastRowIndex == 0) { return false; }
            // The block is captured before the names are removed, because the row names are what
            // GetRowForCommand relies on to find rows.
            Range bulkRowsRange = reportWorksheet.Range[reportWorksheet.Cells[startRowIndex, 1], reportWorksheet.Cells[lastRowIndex, lastColumn]];

            // Names are removed one row at a time; on a failure the method returns, and names
            // removed in earlier iterations stay removed while the rows themselves remain.
            for (int row = startRowIndex; row <= lastRowIndex; row++)
            {
                var nameRange = GetRowNameRangeFromRange(workbook, reportId, reportWorksheet.Cells[row, 1]);
                if (!SafeDeleteNamedRange(workbook, nameRange))
                {
                    LogHelper.Error($"{GetType().Name}.{nameof(DeleteBulkRowsInternal)} - nameRange: {nameRange} cannot be deleted.");
                    return false;
                }
            }

            // A single range delete removes the whole block, so later rows shift up only once.
            return TryDeleteRowsRange(bulkRowsRange);
        }

        private bool DeleteBulkColumns(Workbook workbook, 
            int reportId, 
            string columnId,
            int numOfColumns)
        {
            try
            {
                if (numOfColumns < 1)
                {
                    LogHelper.Error($"{GetType().Name}.{nameof(DeleteBulkColumns)} - numOfRows={numOfColumns}!");
                    return false;
                }

                if (numOfColumns == 1)
                {
                    return DeleteColumn(workbook, reportId, columnId);
                }

                var reportRange = GetReportRange(workbook, reportId, null);
                if (reportRange == null) { return false; }
                var firstColumn = reportRange.GetColumnOffset(0);
                Range deletedColumn = GetColumnForCommand(workbook, reportId, columnId);
                if (deletedColumn == null) { return false; }
                // Comparing absolute addresses detects that the targeted column is the report's
                // first column, which goes through a separate path.
                if (firstColumn.Address[true, true] 
                    == deletedColumn.Address[true, true])
                {
                    // The remaining numOfColumns - 1 columns are deleted starting from the second
                    // column, e.g. a count of 3 removes report columns 2 and 3 here and column 1
                    // after.
                    var nextColumn = reportRange.GetColumnOffset(1);
                    var nextColumnId = GetColumnIdFromRange(workbook, reportId, nextColumn, null);
                    if (nextColumnId.IsNullOrEmpty()) { return false; }

                    if (! DeleteBulkColumnsInternal(workbook, reportRange, reportId, nextColumnId, numOfColumns - 1))
                    {
                        return false;
                    }

                    // The report range is read again because the deletion above changed the sheet,
                    // and the cached Range may no longer describe the report.
                    reportRange = GetReportRange(workbook, reportId, null);
                    if (reportRange == null) { return false; }
                    firstColumn = reportRange.GetColumnOffset(0);
                    return DeleteFirstColumn(workbook, firstColumn, reportId);
                }

                return DeleteBulkColumnsInternal(workbook, reportRange, reportId, columnId, numOfColumns);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, GetType().Name + ".DeleteBulkRows", null);
                return false;
            }
        }

        private bool DeleteBulkColumnsInternal(Workbook workbook, Range reportRange, int reportId, string columnId,
            int numOfColumns)
        {
            if (numOfColumns < 1)
            {
                LogHelper.Error($"{GetType().Name}.{nameof(DeleteBulkRowsInternal)} - numOfColumns={numOfColumns}!");
                return false;
            }

            if (numOfColumns == 1)
            {
                return DeleteColumn(workbook, reportId, columnId);
            }

            var reportWorksheet = reportRange.Worksheet;
            // The block reaches down to the last used row of the sheet, not just the last row of
            // the report.
            var lastRow = reportWorksheet.UsedRange.LastCell().Row;
            var startColumnIndex = GetColumnForCommand(workbook, reportId, columnId)?.Column ?? 0;
            if (startColumnIndex == 0) { return false; }
            // Clamps to the report's last column, so a count that runs past the report edge
            // deletes only up to that edge.
            var lastColumnIndex = Math.Min(startColumnIndex + numOfColumns - 1, reportRange.LastCell()?.Column ?? 0);
            if (lastColumnIndex == 0) { return false; }
            Range bulkColumnsRange = reportWorksheet.Range[reportWorksheet.Cells[1, startColumnIndex], reportWorksheet.Cells[lastRow, lastColumnIndex]];

            for (int column = startColumnIndex; column <= lastColumnIndex; column++)
            {
                // Each column's name is looked up through its cell in sheet row 1.
                var nameRange = GetColumnNameRangeFromRange(workbook, reportId, reportWorksheet.Cells[1, column]);
                if (!SafeDeleteNamedRange(workbook, nameRange))
                {
                    LogHelper.Error($"{GetType().Name}.{nameof(DeleteBulkColumnsInternal)} - nameRange: {nameRange} cannot be deleted.");
                    return false;
                }
            }

            return TryDeleteColumnsRange(bulkColumnsRange);
        }

        private bool InsertColumn(Workbook workbook,
            int reportId,
            string columnId,
            string newColumnId,
            List<ReportBuilderCellData> cellDatas,
            ReportBuilderThemeData themeData)
        {
            try
            {
                Range reportRange = GetReportRange(workbook, reportId);
                if (reportRange == null) { return false; }

                // An empty or blank columnId means the new column goes after the report's last
                // column.
                if (columnId.IsNullOrWhiteSpace())
                {
                    return reportRange.Columns.Count == 1 ? InsertAfterSingleColumn(workbook, reportRange, reportId, newColumnId, cellDatas, themeData) :
                        InsertAfterLastColumn(workbook, reportRange, reportId, newColumnId, cellDatas, themeData);
                }

                Range columnRange = GetColumnForCommand(workbook, reportId, columnId);
                if (columnRange == null) { return false; }

                var firstColumn = reportRange.GetColumnOffset(0);
                // Matching what the first cells' names refer to detects insertion before the
                // report's first column, which needs its own handling for one-column and wider
                // reports.
                if(firstColumn.FirstCell().Name.RefersTo == columnRange.FirstCell().Name.RefersTo)
                {
                    return reportRange.Columns.Count == 1 ? InsertBeforeSingleColumn(workbook, reportRange, reportId, newColumnId, cellDatas, themeData):
                        InsertBeforeFirstColumn(workbook, reportRange, reportId, newColumnId, cellDatas, themeData);
                }

                // Inserting shifts the target column right, so the new column ends up immediately
                // to the left of columnRange.
                if (!columnRange.EntireColumn.TryInsertColumn()) { return false; }

                var firstColumnCell = columnRange.GetColumnOffset(-1);
                // Tags the new column by naming its first cell, then fills it from cellDatas with
                // the theme.
                TryApplyNameToRange(workbook, firstColumnCell.FirstCell(), GetColumnNameRange(reportId, newColumnId), false);

                return UpdateColumn(firstColumnCell, cellDatas, reportId, themeData);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, GetType().Name + ".InsertColumn", null);
                return false;
            }
        }
    }
}
