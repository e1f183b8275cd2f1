using System;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelExtensions;
using AddinAPI;

using TalveZo.DotNet.Infra.Abstracts;

using DotNetUtils;

using TelteBex;
namespace TelteBex.Reports
{
    #region Report Commands Class

    public partial class ReportCommandsActivator : IReportCommandsActivator<Excel.Workbook>
    {
        #region private


        /// <summary>Handle adjustments of named ranges after cols are added to start of the report.
        /// </summary>
        private bool AdjustNameRangesAfterColsToStart( Excel.Workbook workbook, Excel.Range reportRange, int reportId, int numOfColumns )
           {

               try
               {

                   var reportNameRange = GetReportRange( workbook, reportId );
                    if (reportNameRange == null)
                        return false;

                    var firstReportNameRangeCell = reportNameRange.FirstCell( );
                    var lastReportNameRangeCell = reportNameRange.LastCell( );
                    var reportWorkSheet = reportRange.Worksheet;

                    // The widened range starts numOfColumns to the left of the report name's first
                    // column and keeps its last cell. For example, a name over C2:F9 with 2 added
                    // columns becomes A2:F9. The name's first column must be greater than
                    // numOfColumns, or the cell column would be below 1.
                    Excel.Range reportLastCellMovedRange = reportWorkSheet.Range[reportWorkSheet.Cells[firstReportNameRangeCell.Row, firstReportNameRangeCell.Column - numOfColumns],
                        reportWorkSheet.Cells[lastReportNameRangeCell.Row, lastReportNameRangeCell.Column]];

                    // Apply the report name to the widened range.
                    //
                    if (!TryApplyNameToRange( workbook, reportLastCellMovedRange, reportNameRange.GetSafeRangeName( ),true ))
                    return false;

                    // Now we need to adjust row names.
                    // First create range for all cols that were moved.
                    //
                    Excel.Range colRange = reportLastCellMovedRange.GetColumnOffset( numOfColumns );
                    if (colRange == null)
                        return false;

                    // Note:
                    // From here I work with range that does not have a name.
                    // I go all over the rows and take their name using (some consts) + the first cell value in the row.
                    // 

                    // Now get the first column of the report range
                    //

                    Excel.Range firstColRange = reportLastCellMovedRange.GetColumnOffset( 0 );
                    if (firstColRange == null)
                        return false;

                    int numOfRows = colRange.Rows.Count;

                    for (int currentRow = 1; currentRow <= numOfRows; currentRow++)
                        {
                        // Row names are looked up in the column numOfColumns to the right of the
                        // widened range's start, which is where the old first column now sits.
                        // Each name found there is then re-applied to the same row of the new
                        // first column.
                        var cellForRowNameRangeId = GetRowNameRangeFromRange( workbook, reportId, colRange[currentRow, 1] );

                        if (string.IsNullOrWhiteSpace(cellForRowNameRangeId))
                        {
                            LogHelper.Warn($"{GetType().Name}.{nameof(AdjustNameRangesAfterColsToStart)} - could get row named range, reportId = {reportId}, row = {currentRow}");
                            // A row without a name is only logged and skipped. It does not make
                            // the whole adjustment fail, so the method can still return true.
                            continue;

                        }

                        // ok so we have the named range before the cell for the new range,
                        // therefore we will need to move the name to the user range .
                        //
                        TryApplyNameToRange( workbook, firstColRange[currentRow, 1], cellForRowNameRangeId);


                    }





                }
               catch (Exception e)
               {

                ExceptionUtils.LogExceptionError( e, (GetType().Name + ".AdjustNameRangesAfterColsToStart"), null, true );

                return false;

            }

            return true;

            }

        /// <summary>Move numOfColumns columns, starting at the command column, to the end of the report.
        ///
        /// </summary>
        private bool MoveBulkColumnsToEndOfReport( Excel.Workbook workbook, Excel.Range reportRange, int reportId, string columnId, int numOfColumns )
        {

            try
            {
                var reportLastCell = reportRange.LastCell( );
                // The destination is the column just past the report, so the moved block lands
                // after its current last column. A value of 0 means the report has no last cell.
                var breakingPoint = (reportLastCell == null) ? 0 : reportLastCell.Column + 1;

                if (breakingPoint == 0)
                    return false;

                // The move clamps the count at the report's last column, so the same count is
                // taken here before the command column shifts.
                var commandColumnIndex = GetColumnForCommand( workbook, reportId, columnId )?.Column ?? 0;
                var movedColumns = Math.Min( numOfColumns, reportLastCell.Column - commandColumnIndex + 1 );

                if (!MoveBulkColumnsInternal( workbook, reportRange, reportId, columnId, breakingPoint, numOfColumns ))
                    return false;

                // The name is read again after the move, because the cut and insert shift cells
                // and may change what the name refers to.
                var reportRangeToUse2 = GetReportRange( workbook, reportId );
                    if (reportRangeToUse2 == null)
                        return false;

                var reportNameRangeFirstCell = reportRangeToUse2.FirstCell( );
                var reportNameRangeLastCell = reportRangeToUse2.LastCell( );
                var reportWorkSheet = reportRange.Worksheet;

                // The name is extended on the right by the number of columns actually moved. For
                // example, A2:F9 with 2 moved columns becomes A2:H9.
                var reportRangeToUse = reportWorkSheet.Range[reportWorkSheet.Cells[reportNameRangeFirstCell.Row, reportNameRangeFirstCell.Column],
                    reportWorkSheet.Cells[reportNameRangeLastCell.Row, reportNameRangeLastCell.Column + movedColumns]];

                return TryApplyNameToRange( workbook, reportRangeToUse, reportRangeToUse2.GetSafeRangeName( ) );


            }
            catch (Exception e)
            {

                ExceptionUtils.LogExceptionError( e, (GetType().Name + ".MoveBulkColumnsToEndOfReport"), null, true );

                return false;

            }


            }

        /// <summary>Move columns starting at the command column to the 'columnIndexDestination' column index.
        /// </summary>
        private bool MoveBulkColumnsInternal( Excel.Workbook workbook, Excel.Range reportRange, int reportId, string columnId, int columnIndexDestination, int numOfColumns )
        {

            // This method has no catch of its own. Interop exceptions reach the caller's handler,
            // which logs them and returns false.
            var reportWorkSheet = reportRange.Worksheet;
            // Source and destination span from row 1 to the last used row, so whole column
            // contents move together and not only the report rows.
            var lastRowIndex = reportWorkSheet.UsedRange.LastCell( ).Row;
           

            var destinationRange = reportWorkSheet.Range[reportWorkSheet.Cells[1, columnIndexDestination],
                reportWorkSheet.Cells[lastRowIndex, columnIndexDestination]];

            var columnIndex = GetColumnForCommand( workbook, reportId, columnId )?.Column ?? 0;
            if (columnIndex == 0)
                return false;

            // The last source column is clamped to the report's last column, so the cut never
            // takes columns outside the report. For example, command column 5 with 4 columns, in a
            // report ending at column 6, gives columns 5 to 6.
            var adjustedColumnIndex = Math.Min( columnIndex + numOfColumns - 1,
                reportRange.LastCell( )?.Column ?? 0 );
            
            if (adjustedColumnIndex == 0)
                return false;

            var sourceRange = reportWorkSheet.Range[reportWorkSheet.Cells[1, columnIndex],
                reportWorkSheet.Cells[lastRowIndex, adjustedColumnIndex]];

            // cut source range and insert it before the destination column.
            sourceRange.Cut( );
            // The insert must follow the cut directly: inserting while cells are on the cut
            // clipboard places the cut cells before the destination column and shifts cells to the
            // right.
            destinationRange.Insert( Excel.XlInsertShiftDirection.xlShiftToRight );

            return true;

        }

        /// <summary>Helper method - deletes required rows of a report ie. the data rows, these data doesn't need to be saved,
        /// the range is just used to set the number of rows to be deleted.
        ///
        /// </summary>
        private bool DeleteBulkRows( Excel.Workbook workbook, int reportId, string rowId, int numOfRows )
        {


            try
            {
                // Zero or negative counts are rejected and logged as errors.
                if (numOfRows < 1)
                {
                    LogHelper.Error( GetType( ).Name + ".DeleteBulkRows" + $" - {nameof( numOfRows )}={numOfRows}!" );
                    
                    return false;

                }

                // A single row takes the one-row delete path, which also handles the header case.
                if (numOfRows == 1)
                {

                    return DeleteRow( workbook, reportId, rowId );


                }
                else
                {

                    
                    var reportRange = GetReportRange( workbook, reportId );

                        if (reportRange == null)
                            return false;

                    var reportRangeFirstRow = reportRange.GetRowOffset( 0 );
                    var rowRange = GetRowForCommand( workbook, reportId, rowId );
                    if (rowRange == null)
                        return false;



                    // Comparing A1 addresses detects whether the command row is the report's first
                    // row, which is always its header row.
                    if (reportRangeFirstRow.Address[Type.Missing,Type.Missing,Excel.XlReferenceStyle.xlA1,Type.Missing,Type.Missing] ==
                        rowRange.Address[Type.Missing,Type.Missing,Excel.XlReferenceStyle.xlA1,Type.Missing,Type.Missing])
                    {

                        // we would like to delete the field title, thus we need to create an empty row,
                        // because there is an issue when using range.delete on title.
                        //
                        
                         var rowAfterRange = reportRange.GetRowOffset( 1 );

                        // now we get the rowid range, in order to
                        // move it to the row below ...

                        var rowIdNewRowTo = GetRowIdFromRange(workbook, reportId, rowAfterRange);

                        // If no row id can be found below the header, the method fails before
                        // anything is deleted.
                        if (rowIdNewRowTo.IsNullOrEmpty( ))
                            return false;

                            // The data rows go first: numOfRows - 1 rows, starting at the row
                            // after the header. The header itself is counted in numOfRows and is
                            // removed separately below.
                            if (!DeleteBulkRowsInternal( workbook, reportRange, reportId, rowIdNewRowTo, numOfRows - 1 ))
                            return false;

                        // The report range is fetched again because the deletion above changed it.
                        // The old range would point at the wrong rows.
                        reportRange = GetReportRange( workbook, reportId );
                            if (reportRange == null)
                                return false;

                        reportRangeFirstRow = reportRange.GetRowOffset( 0 );

                        // DeleteFirstRow deletes data rows with a header row.
                        // (In code, the range returned by this.GetReportrange always has a header row as the first row)

                            return DeleteFirstRow( workbook, reportRangeFirstRow, reportId );

                    }

                        
                            // This branch is reached only when the command row is not the header,
                            // so all numOfRows rows are deleted from the command row down.
                            return DeleteBulkRowsInternal( workbook, reportRange, reportId, rowId, numOfRows);

                    }



                }
            catch (Exception e)
            {

                ExceptionUtils.LogExceptionError( e, (GetType().Name + ".DeleteBulkRows"), null, true );

                return false;

            }


        }
        #endregion
    }

    #endregion
}
