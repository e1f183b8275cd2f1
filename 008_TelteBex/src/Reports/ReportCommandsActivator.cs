/*
 * Applies per-report lists of structural edit commands to report ranges in an Excel workbook, and
 * returns whether every report was processed without a failure. For each report it checks that the
 * report should be updated, records its kind in the shared `_state`, finds the report range and
 * removes the hidden guard row and column around it. It then dispatches the commands in order and
 * stops at the first one that fails. Afterwards it rebuilds formulas, column groups, row and
 * column styles and widths, saves the report, and re-adds the guard row and column in a `finally`
 * block. Bulk row moves are split into end-of-report, start-of-report and interior cases, because
 * each one adjusts the report's named range differently.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using AddinInterfaces.Interfaces.Reports;
using AddinInterfaces.Models;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using ExcelExtensions;
using ExcelDna.Integration;
using Newtonsoft.Json;
using excel = Microsoft.Office.Interop.Excel;
using static TelteBex.Reports.ReportCommandsFunctions.CustomGroupingFlows;
using Talvezo.DotNet.WinUtils;

namespace TelteBex.Reports
{
    public partial class ReportCommandsActivator : IReportCommandsActivator<excel.Workbook>
    {
        private readonly IReportStylesHandler _reportStylesHandler;
        /// <summary>
        /// After every 50th command (index 50, 100, 150, …), `ApplyCommands` pumps the UI message
        /// queue. This keeps Excel responsive during long command lists.
        /// </summary>
        private const int NumOfCommandsToReleaseMessageQueue = 50;

        /// <summary>
        /// The state is shared across every report this instance processes. `ApplyCommands`
        /// overwrites `ReportKind` for each report before running its commands, and the
        /// post-processing reads that value back.
        /// </summary>
        private ReportBuilderCommandsState _state = new ReportBuilderCommandsState();
        private readonly IReportDataUpdater<excel.Worksheet, excel.Range, excel.Range> _dataUpdater;
        private readonly IReportMetadataHandler<excel.Workbook, excel.Worksheet> _reportMetadataHandler;
        private readonly IBudgetMetadataHandler<excel.Workbook, excel.Worksheet> _budgetMetadataHandler;
        private readonly IReportNameRangesProvider _reportNameRangesProvider;
        private readonly IBudgetNameRangesProvider _budgetNameRangesProvider;
        private readonly IReportCellOffsetHandler<excel.Range, excel.Range> _reportCellOffsetHandler;
        private readonly IBudgetIdsMigrator<excel.Workbook> _budgetIdsMigrator;
        private readonly AddinInterfaces.Models.ControlObjects _ctrl;

        // ReSharper disable once TooManyDependencies
        public ReportCommandsActivator(
            AddinInterfaces.Models.ControlObjects ctrl,
            IReportDataUpdater<excel.Worksheet, excel.Range, excel.Range> dataUpdater,
            IReportMetadataHandler<excel.Workbook, excel.Worksheet> reportMetadataHandler,
            IBudgetMetadataHandler<excel.Workbook, excel.Worksheet> budgetMetadataHandler,
            IReportNameRangesProvider reportNameRangesProvider,
            IBudgetNameRangesProvider budgetNameRangesProvider,
            IReportCellOffsetHandler<excel.Range, excel.Range> reportCellOffsetHandler,
            IBudgetIdsMigrator<excel.Workbook> budgetIdsMigrator,
            IReportStylesHandler reportStylesHandler)
        {
            // The constructor only stores its dependencies. All workbook work happens later, when
            // `ApplyCommands` is called.
            _ctrl = ctrl;
            _dataUpdater = dataUpdater;
            _reportMetadataHandler = reportMetadataHandler;
            _budgetMetadataHandler = budgetMetadataHandler;
            _reportNameRangesProvider = reportNameRangesProvider;
            _budgetNameRangesProvider = budgetNameRangesProvider;
            _reportCellOffsetHandler = reportCellOffsetHandler;
            _budgetIdsMigrator = budgetIdsMigrator;
            _reportStylesHandler = reportStylesHandler;
        }

        public bool ApplyCommands(excel.Workbook workbook, List<ReportAndCommands> reports)
        {
            // Every report in the list is processed even when an earlier one fails. For an empty
            // list, the method returns true without logging the success line.
            LogHelper.Info($"{GetType().Name}.{nameof(ApplyCommands)} - Started");

            bool success = true;
            foreach (ReportAndCommands reportAndCommands in reports)
            {
                // A single false result makes the batch result false, but the loop still goes on
                // to the remaining reports.
                if (!ApplyCommands(workbook, reportAndCommands))
                {
                    success = false;
                }
            }

            if (success)
            {
                // The success line is logged only when every report succeeded. Failures are logged
                // per report inside the single-report overload.
                LogHelper.Info($"{GetType().Name}.{nameof(ApplyCommands)} - Ended Successfully");
            }

            return success;
        }

        public bool ApplyCommands(excel.Workbook workbook, ReportAndCommands reportAndCommands)
        {
            // The range is declared outside the `try` so that the `finally` block can re-lock
            // whatever range was last fetched. If the report was never found, this is null, and
            // `TryLockReport` then does nothing.
            excel.Range reportRange = null;
            var result = true;

            try
            {
                // A report that should not be updated counts as a success, so it does not fail the
                // batch. No unlocking, commands or storage update happen for it.
                if (!ShouldUpdateReport(workbook, reportAndCommands.Id, reportAndCommands.ReportKind))
                {
                    LogHelper.Info(
                        $"{GetType().Name}.{nameof(ApplyCommands)} - report-id = {reportAndCommands.Id} is not dynamic. No update will occur.");
                    return true;
                }

                // The kind must be stored before any command runs. Post-processing such as
                // `ExtractComplexFormulas` reads it from `_state` rather than from the incoming
                // model.
                _state.ReportKind = reportAndCommands.ReportKind;
                // ID migration runs only when the report kind equals exactly the literal compared
                // here. It runs before the range lookup, so the lookup sees the migrated IDs.
                if (reportAndCommands.ReportKind == "budegt")
                {
                    MigrateToBudgetIdsIfNeeded(workbook, reportAndCommands.Id);
                }

                reportRange = GetReportRange(workbook, reportAndCommands.Id);
                if (reportRange == null)
                {
                    LogHelper.Error(
                        $"{GetType().Name}.{nameof(ApplyCommands)} - id:{reportAndCommands.Id} - reportRange could not be found!");
                    return false;
                }

                LogHelper.Debug(
                    $"{GetType().Name}.{nameof(ApplyCommands)} - report-id = {reportAndCommands.Id} start");
                // Unlocking strips the hidden guard row below and guard column to the right of the
                // report. Inserts, deletes and moves then work on the bare report, and the guards
                // are added back in `finally`.
                TryUnlockReport(reportRange);

                // `sw` times the whole command list. `subSw` is restarted for each command to time
                // that command alone.
                var sw = new Stopwatch();
                var subSw = new Stopwatch();
                sw.Start();
                int index = 0;
                foreach (ReportCommand command in reportAndCommands.Commands)
                {
                    index++;
                    // The index is incremented before this check, so the first pump happens after
                    // the 50th command, not before the first.
                    if (index % NumOfCommandsToReleaseMessageQueue == 0)
                    {
                        LogHelper.Info(
                            $"{GetType().Name}.{nameof(ApplyCommands)} - Processes all Windows messages currently in the message queue after {index} commands");
                        _ctrl.UI.DoEvents();
                    }

                    subSw.Restart();
                    bool isSupported = true;
                    // The dispatch keys on both `Type` and `Object`. Any pairing not listed, such
                    // as an insert whose object is neither row nor column, sets `isSupported` to
                    // false instead of failing.
                    switch (command.Type)
                    {
                        case "insert":
                            if (command.Object == "row")
                            {
                                result = InsertRow(workbook, reportAndCommands.Id, command.CurrentRefId,
                                    command.NewRefId, command.Cells, reportAndCommands.Theme);
                                break;
                            }

                            if (command.Object == "column")
                            {
                                result = InsertColumn(workbook, reportAndCommands.Id, command.CurrentRefId,
                                    command.NewRefId, command.Cells, reportAndCommands.Theme);
                                break;
                            }

                            isSupported = false;
                            break;
                        case "delete":
                            if (command.Object == "row")
                            {
                                result = DeleteRow(workbook, reportAndCommands.Id, command.CurrentRefId);
                                break;
                            }

                            if (command.Object == "column")
                            {
                                result = DeleteColumn(workbook, reportAndCommands.Id, command.CurrentRefId);
                                break;
                            }

                            isSupported = false;
                            break;
                        case "update":
                            if (command.Object == "row")
                            {
                                result = UpdateRow(workbook, reportAndCommands.Id, command.CurrentRefId, command.Cells,
                                    reportAndCommands.Theme);
                                break;
                            }

                            if (command.Object == "column")
                            {
                                result = UpdateColumn(workbook, reportAndCommands.Id, command.CurrentRefId,
                                    command.Cells, reportAndCommands.Theme);
                                break;
                            }

                            isSupported = false;
                            break;
                        case "move_bulk":
                            if (command.Object == "row")
                            {
                                result = MoveBulkRows(workbook, reportAndCommands.Id, command.CurrentRefId,
                                    command.MoveToRefId, command.NumOfObjects);
                                break;
                            }

                            if (command.Object == "column")
                            {
                                result = MoveBulkColumns(workbook, reportAndCommands.Id, command.CurrentRefId,
                                    command.MoveToRefId, command.NumOfObjects);
                                break;
                            }

                            isSupported = false;
                            break;
                        case "delete_bulk":
                            if (command.Object == "row")
                            {
                                result = DeleteBulkRows(workbook, reportAndCommands.Id, command.CurrentRefId,
                                    command.NumOfObjects);
                                break;
                            }

                            if (command.Object == "column")
                            {
                                result = DeleteBulkColumns(workbook, reportAndCommands.Id, command.CurrentRefId,
                                    command.NumOfObjects);
                                break;
                            }

                            isSupported = false;
                            break;
                        // A style update ignores `command.Object`. It passes only the style names
                        // and the report theme.
                        case "update_styles":
                            result = UpdateStyles(workbook, reportAndCommands.Id, command.CellStyles,
                                reportAndCommands.Theme);
                            break;
                        default:
                            isSupported = false;
                            break;
                    }

                    // An unsupported command is skipped without touching `result` and without the
                    // timing log. The value left from the previous supported command, or the
                    // initial true, carries forward.
                    if (!isSupported)
                    {
                        LogHelper.Warn(
                            $"{GetType().Name}.{nameof(ApplyCommands)} command with type={command.Type}, object={command.Object} is not supported!");
                        continue;
                    }

                    LogHelper.Info(
                        $"{GetType().Name}.{nameof(ApplyCommands)} command with type = {command.Type}, object = {command.Object} took {subSw.ElapsedMilliseconds} ms");

                    // The first failing command stops the remaining commands. Execution still
                    // falls through to the post-processing below, and the method finally returns
                    // false through `result`.
                    if (!result)
                    {
                        LogHelper.Error(
                            $"{GetType().Name}.{nameof(ApplyCommands)} - report-id = {reportAndCommands.Id} command = {command.Type} for {command.Object} with id = {command.CurrentRefId} Failed!");
                        break;
                    }
                }

                LogHelper.Info($"{GetType().Name}.{nameof(ApplyCommands)} applying {reportAndCommands.Commands.Count} commands took {sw.ElapsedMilliseconds} ms");

                // The range is fetched again because the commands may have moved or resized it.
                // This fresh range is also the one `finally` re-locks.
                reportRange = GetReportRange(workbook, reportAndCommands.Id);
                if (reportRange == null)
                {
                    LogHelper.Error(
                        $"{GetType().Name}.{nameof(ApplyCommands)} - id:{reportAndCommands.Id} - reportRange could not be found!");
                    return false;
                }

                _dataUpdater.ExtractComplexFormulas(GetReportRange(workbook, reportAndCommands.Id), reportAndCommands.Id, _state.ReportKind);

                // User cell metadata is captured before columns are ungrouped and styles are
                // reapplied. It is read from the range as it stands right after the commands.
                ReportUsersCellsData reportUsersCellsData = GetUserCellsMetadata(reportRange, reportAndCommands);
                reportRange.UngroupColumns(true);
                // `Item1` maps column indexes to column styles and `Item2` maps row indexes to row
                // styles.
                Tuple<Dictionary<int, ColumnStyle>, Dictionary<int, RowStyle>> columnAndRowStyles = GetRowAndColumnStylesMapping(reportRange, reportAndCommands);
                List<GroupObjects> groupColumns = GetIndexBasedGroupColumns(reportRange, reportAndCommands.Id, reportAndCommands.ColumnGroups);
                // The column-group update returns a replacement column-style map. The tuple is
                // rebuilt so that the styles and widths applied next use the regrouped columns,
                // while row styles stay unchanged.
                columnAndRowStyles = new Tuple<Dictionary<int, ColumnStyle>, Dictionary<int, RowStyle>>(UpdateColumnsGroups(reportRange.Worksheet, groupColumns, columnAndRowStyles.Item1), columnAndRowStyles.Item2);
                UpdateColumnAndRowStyles(reportRange, columnAndRowStyles.Item2, columnAndRowStyles.Item1);
                AdjustReportColumnsWidth(reportRange, columnAndRowStyles.Item1);
                // Storage is updated last, using the metadata gathered above, so it reflects the
                // final layout after styles and widths are applied.
                UpdateReportInStorage(workbook, reportAndCommands.Id, reportUsersCellsData, reportAndCommands);
            }
            catch (Exception e)
            {
                // Any exception, including one thrown during post-processing, makes this report
                // fail. The guard row and column are still restored by `finally`.
                e.LogExceptionError($"{GetType().Name}.{nameof(ApplyCommands)} - report-id = {reportAndCommands.Id} Failed!");
                return false;
            }
            finally
            {
                // Locking runs on every exit path, including the early returns, so the report is
                // not left without its guards after a failed command.
                TryLockReport(reportRange);
            }

            return result;
        }

        /// <summary>
        /// Adds the guards: a hidden row just below the report and a hidden column just right of
        /// it, each holding an array formula of an empty string. It returns false when the feature
        /// flag is off, when the range is null, or on any exception.
        /// </summary>
        private bool TryLockReport(excel.Range reportRange)
        {
            try
            {
                if (!CanLockReport)
                {
                    return false;
                }

                if (reportRange == null)
                {
                    return false;
                }

                // The cell one row past the report's last row is checked first. If it already
                // holds the report array formula, no second guard row is inserted, so repeated
                // locking is idempotent.
                excel.Range arrayToInsert = reportRange.GetLastRow().GetRowOffset(1);
                if (!IsReportArrayFormula(arrayToInsert))
                {
                    // A whole row is inserted at that position, and the range one row above the
                    // original reference is then filled and hidden.
                    arrayToInsert.EntireRow.TryInsertRow(false);
                    arrayToInsert = arrayToInsert.GetRowOffset(-1);
                    arrayToInsert.FormulaArray = "=\"\"";
                    arrayToInsert.EntireRow.Hidden = true;
                }

                // The column guard follows the same pattern one column past the report's last
                // column. It is computed from the original `reportRange` after the row insert.
                excel.Range columnsArray = reportRange.GetLastColumn().GetColumnOffset(1);
                if (!IsReportArrayFormula(columnsArray))
                {
                    columnsArray.EntireColumn.TryInsertColumn();
                    columnsArray = columnsArray.GetColumnOffset(-1);
                    columnsArray.FormulaArray = "=\"\"";
                    columnsArray.EntireColumn.Hidden = true;
                }

                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionError($"{GetType().Name}.{nameof(TryLockReport)}");
                return false;
            }
        }

        /// <summary>
        /// Removes the guards that `TryLockReport` adds. Unlike locking, it does not check the
        /// feature flag, so guards left over from an earlier lock are still removed when the flag
        /// is off.
        /// </summary>
        private bool TryUnlockReport(excel.Range reportRange)
        {
            try
            {
                if (reportRange == null)
                {
                    return false;
                }

                excel.Range rangeToRemove = reportRange.GetLastRow().GetRowOffset(1);
                if (IsReportArrayFormula(rangeToRemove))
                {
                    // The array formula is cleared and the row is unhidden before the entire row
                    // is deleted, so the guard leaves no trace on the sheet.
                    rangeToRemove.FormulaArray = null;
                    rangeToRemove.EntireRow.Hidden = false;
                    rangeToRemove.EntireRow.Delete(Type.Missing);
                }

                excel.Range columnsRange = reportRange.GetLastColumn().GetColumnOffset(1);
                if (IsReportArrayFormula(columnsRange))
                {
                    columnsRange.FormulaArray = null;
                    columnsRange.EntireColumn.Hidden = false;
                    columnsRange.EntireColumn.Delete(Type.Missing);
                }

                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionError($"{GetType().Name}.{nameof(TryUnlockReport)}");
                return false;
            }
        }

        /// <summary>
        /// Locking is controlled by a feature flag read through the add-in manager on every access.
        /// </summary>
        private bool CanLockReport => _ctrl.AddinManager.HasFeatureFlag("enable_lock_area_for_reports_and_budgets");

        private bool UpdateStyles(excel.Workbook workbook, int reportId, List<string> cellStyles, ReportBuilderThemeData theme)
        {
            try
            {
                // An empty or missing list of style names counts as a failed command, not a no-op,
                // so it stops the remaining commands in `ApplyCommands`.
                if (cellStyles == null || !cellStyles.Any())
                {
                    return false;
                }

                if (theme?.CellStyles == null || !theme.CellStyles.Any())
                {
                    return false;
                }

                // Only theme styles that are non-null, listed in the command, and recognized as
                // belonging to this report are kept. For example, with theme styles A, B and C and
                // a command listing A, C and D, where A and C belong to the report, the map holds
                // A and C.
                Dictionary<string, ReportBuilderCellStyleData> cellStylesPerName = theme.CellStyles
                    .Where(p => p.Value != null && cellStyles.Contains(p.Key) && _reportStylesHandler.IsReportStyle(p.Key, reportId))
                    .ToDictionary(p => p.Key, p => p.Value);

                return _reportStylesHandler.UpdateReportCustomStyleNames(workbook, reportId, cellStylesPerName);
            }
            catch (Exception e)
            {
                e.LogExceptionError($"{GetType().Name}.{nameof(UpdateStyles)}");
                return false;
            }
        }

        /// <summary>
        /// Validates the move and then routes it: an empty destination ID means the end of the
        /// report, a destination on the report's first row means the start, and anything else is an
        /// interior move.
        /// </summary>
        private bool MoveBulkRows(excel.Workbook workbook, int reportId, string rowId, string destinationRowId, int numOfRows)
        {
            try
            {
                // A zero or negative count is rejected before any workbook access.
                if (numOfRows <= 0)
                {
                    return false;
                }

                excel.Range reportRange = GetReportRange(workbook, reportId);
                if (reportRange == null)
                {
                    return false;
                }

                excel.Range firstRowRange = reportRange.GetRowOffset(0);
                excel.Range rowRange = GetRowForCommand(workbook, reportId, rowId);
                if (rowRange == null)
                {
                    return false;
                }

                // The rows are compared by A1 address strings. If the source row is the report's
                // first row, the move is refused.
                if (firstRowRange.Address[Type.Missing, Type.Missing,
                        excel.XlReferenceStyle.xlA1] == rowRange.Address[Type.Missing, Type.Missing, excel.XlReferenceStyle.xlA1])
                {
                    LogHelper.Error($"{GetType().Name}.{nameof(MoveBulkRows)} - command does not support cutting report's first row");
                    return false;
                }

                if (string.IsNullOrEmpty(destinationRowId))
                {
                    return MoveBulkRowsToEndOfReport(workbook, reportRange, reportId, rowId, numOfRows);
                }

                // A destination ID that cannot be resolved to a row becomes 0 through the
                // null-conditional chain, and the command then fails.
                int destinationRow = GetRowForCommand(workbook, reportId, destinationRowId)?.Row ?? 0;

                if (destinationRow == 0)
                {
                    return false;
                }

                // A move onto the first row is handled separately, because the report's named
                // ranges must then be adjusted for rows that now lie at the top.
                if (destinationRow == firstRowRange.Row)
                {
                    return MoveBulkRowsToStartOfReport(workbook, reportRange, reportId, rowId, numOfRows);
                }

                return MoveBulkRowsInternal(workbook, reportRange, reportId, rowId, destinationRow, numOfRows);
            }
            catch (Exception e)
            {
                e.LogExceptionError($"{GetType().Name}.{nameof(MoveBulkRows)}");
                return false;
            }
        }

        /// <summary>
        /// Moves the rows to just below the report's last cell, then re-applies the report name to
        /// a range extended by the moved row count.
        /// </summary>
        private bool MoveBulkRowsToEndOfReport(excel.Workbook workbook, excel.Range reportRange, int reportId,
            string rowId, int numOfRows)
        {
            try
            {
                excel.Range lastCell = reportRange.LastCell();
                // If `LastCell` returns null, the lifted `null + 1` stays null and becomes 0,
                // which fails the command. For a last cell on row 20, the destination is row 21.
                int destinationRow = lastCell?.Row + 1 ?? 0;

                if (destinationRow == 0)
                {
                    return false;
                }

                bool moveSucceeded =
                    MoveBulkRowsInternal(workbook, reportRange, reportId, rowId, destinationRow, numOfRows);

                if (!moveSucceeded)
                {
                    return false;
                }

                // The range is fetched again after the move, because the cut-and-insert may have
                // shifted its boundaries.
                excel.Range newReportRange = GetReportRange(workbook, reportId);
                if (newReportRange == null)
                {
                    return false;
                }

                excel.Range firstRow = newReportRange.FirstCell();
                excel.Range lastRow = newReportRange.LastCell();

                excel.Worksheet sheet = reportRange.Worksheet;
                // The new area runs from the report's first cell down to `numOfRows` rows past its
                // current last cell. For example, a range ending on row 17 with 3 moved rows is
                // renamed through row 20, so the moved rows fall back inside the report name.
                var movedRange = sheet.Range[
                    sheet.Cells[firstRow.Row, firstRow.Column],
                    sheet.Cells[lastRow.Row + numOfRows, lastRow.Column]];

                // The report's existing safe range name is re-applied to the enlarged range, and
                // the command result is whether that naming succeeded.
                return TryApplyNameToRange(workbook, movedRange, newReportRange.GetSafeRangeName());
            }
            catch (Exception e)
            {
                e.LogExceptionError($"{GetType().Name}.{nameof(MoveBulkRowsToEndOfReport)}");
                return false;
            }
        }

        /// <summary>
        /// Moves the rows so they land at the report's first cell row, then adjusts the named
        /// ranges for rows placed at the start.
        /// </summary>
        private bool MoveBulkRowsToStartOfReport(excel.Workbook workbook, excel.Range reportRange, int reportId,
            string rowId, int numOfRows)
        {
            try
            {
                // A null first cell yields 0 and fails the command before any rows are moved.
                int destinationRow = reportRange.FirstCell()?.Row ?? 0;

                if (destinationRow == 0)
                {
                    return false;
                }

                bool moveSucceeded =
                    MoveBulkRowsInternal(workbook, reportRange, reportId, rowId, destinationRow, numOfRows);

                // Thanks to short-circuit evaluation, the named-range adjustment runs only after a
                // successful move. If the move fails, the command fails without the names being
                // touched.
                return moveSucceeded && AdjustNameRangesAfterRowsToStart(workbook, reportRange, reportId, numOfRows);
            }
            catch (Exception e)
            {
                e.LogExceptionError($"{GetType().Name}.{nameof(MoveBulkRowsToStartOfReport)}");
                return false;
            }
        }
    }
}
