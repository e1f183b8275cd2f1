/*
 * Moves blocks of rows or columns within a report on an Excel worksheet by cutting them and
 * inserting them at a target, and returns false on any failure. MoveBulkColumns finds the source
 * column from its id and picks one of three paths. An empty destination id moves the columns to
 * the end of the report. A destination at the report's first column moves them to the start. Any
 * other destination goes to the general column move. The start path counts the moved columns
 * before the move, because the sheet shifts afterwards, and passes that count to a routine that
 * fixes the column names. AdjustNameRangesAfterRowsToStart widens the report's name upward and
 * copies each column's name onto the new top row.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TalveZo.DotNet.Infra.Abstracts;
using Microsoft.Office.Interop.Excel;
using ExcelExtensions;
using DotNetUtils;


namespace TelteBex.Reports
{
    public partial class ReportCommandsActivator : IReportCommandsActivator<Workbook>
    {
        /// <summary>
        /// Rebuilds names after numOfRows rows have been inserted above the header. For example,
        /// with the header at row 10 and numOfRows 3, the widened range runs from row 7 down to the
        /// total row.
        /// </summary>
        private bool
            AdjustNameRangesAfterRowsToStart(Workbook workbook, Range reportRange, int reportId, int numOfRows) 
        {
            try
            {
                // The report range is looked up again from the workbook rather than taken from
                // reportRange, so the header and total cells reflect the current sheet.
                var reportLightWeightRange = GetReportRange(workbook, reportId);

                if (reportLightWeightRange == null)
                {
                    return false;
                }

                var reportHeaderCell = reportLightWeightRange.FirstCell();
                var reportTotalCell = reportLightWeightRange.LastCell();

                Worksheet worksheet = reportRange.Worksheet;

                /// This will include the options row also
                Range dataRange = worksheet.Range[worksheet.Cells[reportHeaderCell.Row - numOfRows ,reportHeaderCell.Column],
                    worksheet.Cells[reportTotalCell.Row, reportTotalCell.Column]];

                // The report's own name must be reapplied first, because the per-column lookups
                // below are made against this widened range.
                if (!TryApplyNameToRange(workbook, dataRange, reportLightWeightRange.GetSafeRangeName(), true))
                {
                    return false;
                }

                // This is the row GetRowOffset gives at numOfRows, where the column names are
                // read. With the example above, the names are read from row 10 and applied to row
                // 7.
                var columnsAndOptionsRow = dataRange.GetRowOffset(numOfRows);

                if (columnsAndOptionsRow == null)
                {
                    return false;
                }

                var columnsAndOptionsRowFormatRange = dataRange.GetRowOffset(0);

                if (columnsAndOptionsRowFormatRange == null)
                {
                    return false;
                }

                var numOfCols = columnsAndOptionsRow.Columns.Count;

                // Cells are addressed from 1 within the row, so col runs from the first to the
                // last column of the report.
                for (int col = 1; col <= numOfCols; col++)
                {
                    var columnNamedRange = GetColumnNameRangeFromRange(workbook, reportId, columnsAndOptionsRow[1, col]);

                    // A column with no name is logged and skipped, so one unnamed column does not
                    // fail the whole adjustment.
                    if (string.IsNullOrWhiteSpace(columnNamedRange))
                    {
                        DotNetUtils.LogHelper.Warn($@"{GetType().Name}.AdjustNameRangesAfterRowsToStart - could get column named range, reportId = {reportId}, column = {col}");
                        continue;
                    }

                    // The result is not checked, so a failed name on one column still lets the
                    // method return true.
                    TryApplyNameToRange(workbook, columnsAndOptionsRowFormatRange[1, col], columnNamedRange);

                }
            }
            catch (Exception ex)
            {
                DotNetUtils.ExceptionUtils.LogExceptionError(ex, $@"{GetType().Name}.{nameof(AdjustNameRangesAfterRowsToStart)}");
                return false;
            }


            return true;

        }
        /// <summary>
        /// The rows are moved with a cut followed by a shift-down insert, with no try block, so an
        /// exception here reaches the caller.
        /// </summary>
        private bool MoveBulkRowsInternal(Workbook workbook, Range reportRange, int reportId, string rowId, int rowIndexDestination, int numOfRows)
        {
            Worksheet worksheet = reportRange.Worksheet;

            // The width comes from the sheet's used range and not from the report, so whole rows
            // from column 1 are moved.
            int reportLastColumn = worksheet.UsedRange.LastCell().Column;
            var destination = worksheet.Range[worksheet.Cells[rowIndexDestination, 1], worksheet.Cells[rowIndexDestination, reportLastColumn]];

            var sourceFirstRow = GetRowForCommand(workbook, reportId, rowId)?.Row ?? 0;

            if (sourceFirstRow == 0)
            {
                return false;
            }

            // The block is clamped at the report's last row. For example, a source at row 12 with
            // numOfRows 5 and the report ending at row 14 gives min(16, 14) = 14, so rows 12 to 14
            // move. A missing last cell gives 0 and fails below.
            var sourceLastRow = Math.Min(sourceFirstRow + numOfRows - 1 ,reportRange.LastCell()?.Row ?? 0);

            if (sourceLastRow == 0)
            {
                return false;
            }

            var sourceRange = worksheet.Range[worksheet.Cells[sourceFirstRow, 1], worksheet.Cells[sourceLastRow, reportLastColumn]];

            sourceRange.Cut();

            // Inserting at the destination while cut cells are pending places them there and
            // shifts the existing rows down.
            destination.Insert(XlInsertShiftDirection.xlShiftDown);
            return true;
        }
        private bool MoveBulkColumns(Workbook workbook, int reportId, string columnId, string columnIdDestination, int numOfColumns)
        {
            try
            {
                var reportRange = GetReportRange(workbook, reportId);

                if (reportRange == null)
                {
                    return false;
                }

                /// Using original range including the invisible columns
                var reportFirstColumn = reportRange.GetColumnOffset(0);

                var source = GetColumnForCommand(workbook, reportId, columnId);

                if (source == null)
                {
                    return false;
                }

                /// can't move the report's header column (not nessasry - additional check to - code below supports it)
                if (reportFirstColumn.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1] == source.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1])
                {
                    DotNetUtils.LogHelper.Error($@"{GetType().Name}.MoveBulkColumns - command does not support cutting report's first column");
                    return false;
                }

                /// Mover to the end of the report
                if (string.IsNullOrEmpty(columnIdDestination))
                {
                    return MoveBulkColumnsToEndOfReport(workbook, reportRange, reportId, columnId, numOfColumns);
                }

                // An unresolved destination id becomes column 0 and is rejected below.
                var columnNumberInReportDestination = GetColumnForCommand(workbook, reportId, columnIdDestination)?.Column ?? 0;

                if (columnNumberInReportDestination == 0)
                {
                    return false;
                }

                /// Move to the start of the report
                if (columnNumberInReportDestination == reportFirstColumn.Column)
                {
                    return MoveBulkColumnsToStartOfReport(workbook, reportRange, reportId, columnId, numOfColumns);
                }

                /// Move to the middle of the report (or any other valid column)

                return MoveBulkColumnsInternal(workbook, reportRange, reportId, columnId, columnNumberInReportDestination, numOfColumns);
            }
            catch (Exception ex)
            {
                DotNetUtils.ExceptionUtils.LogExceptionError(ex, $@"{GetType().Name}.MoveBulkColumns");
                return false;
            }
        }

        private bool
            MoveBulkColumnsToStartOfReport(Workbook workbook, Range reportRange, int reportId, string columnId, int numOfColumns)   
        {
            try
            {
                /// We can't rely on reportFirstColumn - Because it's the report's first column before the move
                /// On top of that, use the first visible column.
                int reportFirstVisibleColumn = reportRange.FirstCell()?.Column ?? 0;

                if (reportFirstVisibleColumn == 0)
                {
                    return false;
                }

                // The move clamps the count at the report's last column, so the same count is
                // taken here before the command column shifts.
                var commandColumnIndex = GetColumnForCommand(workbook, reportId, columnId)?.Column ?? 0;
                // For example, with numOfColumns 4, the report ending at column 10 and the command
                // column at 9, this gives min(4, 2) = 2.
                var movedColumns = Math.Min(numOfColumns, (reportRange.LastCell()?.Column ?? 0) - commandColumnIndex + 1);

                if (!MoveBulkColumnsInternal(workbook, reportRange, reportId, columnId, reportFirstVisibleColumn, numOfColumns))
                {
                    return false;
                }

                /// Adjust the names ranges of all columns, basically minus movedColumns fromm each columns that currenly exists
                return AdjustNameRangesAfterColsToStart(workbook, reportRange, reportId, movedColumns);
            }
            catch (Exception ex)
            {
                DotNetUtils.ExceptionUtils.LogExceptionError(ex, $@"{GetType().Name}.MoveBulkColumnsToStartOfReport");
                return false;
            }

        }

    }
}
