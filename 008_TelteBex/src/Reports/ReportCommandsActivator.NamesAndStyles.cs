/*
 * Helpers used while a report is built in an Excel workbook: they put names on report rows and
 * columns, apply widths, heights, freeze panes and column groups, record cell data, and delete
 * rows or columns. Style dictionaries are keyed by absolute sheet row or column number.
 * GetRowAndColumnStylesMapping builds these keys, UpdateColumnsGroups adds hidden flags to the
 * column dictionary, and UpdateColumnAndRowStyles and AdjustReportColumnsWidth then read it. Most
 * helpers catch and log exceptions and return false, null or a partial result instead of throwing,
 * so callers must check return values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using Talvezo.DotNet.Infra.Abstracts;
using DotNetUtils;

// ReSharper disable once CheckNamespace
namespace TelteBex.Reports
{
    public partial class ReportCommandsActivator : IReportCommandsActivator<Workbook>
    {
        /// <summary>
        /// Deletes a workbook name through the name manager and turns any exception into a logged
        /// error and a false result.
        /// </summary>
        private bool SafeDeleteNamedRange(Workbook workbook, string nameRange)
        {
            try
            {
                return _ctrl.NameRangesManager.SafeDeleteName(workbook, nameRange);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{GetType().Name}.SafeDeleteNamedRange nameRange={nameRange}", true);
                return false;
            }
        }
        
        /// <summary>
        /// Names the range and, on success only, syncs the name manager with the workbook; any
        /// failure returns false with the manager left untouched.
        /// </summary>
        private bool TryApplyNameToRange(Workbook workbook, Range range, string nameRange, bool checkNameRangeExists = true)
        {
            // In the checked path the result of the naming call is ignored; success is judged only
            // by whether the name then exists in the workbook.
            if (checkNameRangeExists)
            {
                range.TryApplyNameToRange(workbook.Application, nameRange);
                try
                {
                    // Names.Item throws when the name is missing, so reaching the next statement
                    // proves the name was created.
                    workbook.Names.Item(nameRange);
                }
                catch (Exception)
                {
                    return false;
                }
                _ctrl.NameRangesManager.SyncNameFromWorkbook(workbook, nameRange);
                return true;
            }

            // In the unchecked path the TrySetName result alone decides success.
            if (!range.TrySetName(nameRange))
            {
                return false;
            }

            _ctrl.NameRangesManager.SyncNameFromWorkbook(workbook, nameRange);
            return true;
        }

        /// <summary>
        /// Builds the row's name from the report id and row id; a null or empty name returns false
        /// before the workbook is touched.
        /// </summary>
        private bool TryApplyRowNameToRange(Workbook workbook, Range range, int reportId, string rowId, bool checkNameRangeExists = true)
        {
            String nameRange = GetRowNameRange(reportId, rowId);
            if (string.IsNullOrEmpty(nameRange))
                return false;

            return TryApplyNameToRange(workbook, range, nameRange, checkNameRangeExists);
        }

        /// <summary>
        /// Column counterpart of TryApplyRowNameToRange, with the same empty-name rule.
        /// </summary>
        private bool TryApplyColumnNameToRange(Workbook workbook, Range range, int reportId, string columnId, bool checkNameRangeExists = true)
        {
            String nameRange = GetColumnNameRange(reportId, columnId);
            if (string.IsNullOrEmpty(nameRange))
                return false;

            return TryApplyNameToRange(workbook, range, nameRange, checkNameRangeExists);
        }

        
        /// <summary>
        /// Keys in both dictionaries are absolute sheet row and column numbers. Widths are set only
        /// for visible columns with a positive width, and heights only for positive values.
        /// Exceptions are logged and leave any changes already made in place.
        /// </summary>
        private void UpdateColumnAndRowStyles(Range range, Dictionary<int, RowStyle> rowStylesMapping, Dictionary<int, ColumnStyle> columnStylesMapping)
        {
            
            try
            {
                int freezeColumn = -1;
                int freezeRow = -1;
                if (columnStylesMapping != null && columnStylesMapping.Any())
                {
                    foreach (var columnStyle in columnStylesMapping)
                    {
                        var style = columnStyle.Value;
                        if (style != null && style.Width > 0 && !style.Hidden)
                            (range.Worksheet.Cells.Columns[columnStyle.Key] as Range).TrySetColumnWidth(columnStyle.Value.Width);

                        // The freeze cell is one past the flagged column, so the flagged column
                        // and every column to its left stay fixed; if several columns are flagged,
                        // the last one enumerated wins.
                        if(columnStyle.Value.Freeze)
                            freezeColumn = columnStyle.Key + 1;

                    }
                }

                if (rowStylesMapping != null && rowStylesMapping.Any())
                {
                    if (range.Worksheet.Cells.Rows.Count > 0)
                    {
                        int firstRowIndex = range.FirstCell().Row;
                        
                        var resultHeights = Enumerable.Range(firstRowIndex, range.Rows.Count + firstRowIndex).ToDictionary(n => n, n => 0.0);
                        
                        foreach (var rowStyle in rowStylesMapping)
                        {
                            var style = rowStyle.Value;
                            if (style != null && style.Height > 0)
                                (range.Worksheet.Cells.Rows[rowStyle.Key] as Range).TrySetRowHeight(rowStyle.Value.Height);

                            
                            if (rowStyle.Value.Freeze)
                            {
                                // Same offset for rows, e.g. a frozen row 4 gives freezeRow 5.
                                freezeRow = rowStyle.Key + 1;
                            }
                        }

                        for (int i = firstRowIndex; i < range.Rows.Count; i++)
                        {

                            if (resultHeights[i] > 0)
                            {
                                range.Worksheet.Cells.Rows[i].Height = resultHeights[i];
                            }

                        }
                    }

                }

                // Panes are frozen only when both a row and a column are flagged. Example: column
                // 2 and row 4 give cell (5,3), so rows 1 to 4 and columns 1 to 2 stay in place.
                if (freezeColumn > 0 && freezeRow > 0)
                {
                    var cellToFreeze = range.Worksheet.Cells[freezeRow, freezeColumn] as Range;
                    if (cellToFreeze == null)
                    {
                        return;
                    }

                    cellToFreeze.FreezePanes();
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + ".UpdateColumnAndRowStyles", true);
            }
        }
        /// <summary>
        /// Returns column styles first and row styles second. A style's key is the row or column
        /// found for its command id, falling back to its stored Index when the lookup gives null;
        /// keys of zero or less are dropped. When RowStyles or ColumnStyles is null, the matching
        /// dictionary is null, not empty.
        /// </summary>
        private Tuple<Dictionary<int, ColumnStyle>, Dictionary<int, RowStyle>> GetRowAndColumnStylesMapping(Range range, ReportAndCommands reportAndCommands)
        {
            Dictionary<int, ColumnStyle> columnStylesMapping = new Dictionary<int, ColumnStyle>();
            Dictionary<int, RowStyle> rowStylesMapping = new Dictionary<int, RowStyle>();
         
            try
            {
                // Two styles resolving to the same key make ToDictionary throw. The catch then
                // logs and returns the mappings as assigned so far; the column mapping is still
                // empty if the row step threw.
                rowStylesMapping = reportAndCommands.RowStyles?
                    .ToDictionary(rs =>
                        GetRowForCommand(range.Worksheet.Parent as Workbook, reportAndCommands.Id, rs.Id)?.Row ?? rs.Index,
                        rs => rs)
                    .Where(rs => rs.Key > 0)
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
                
                columnStylesMapping = reportAndCommands.ColumnStyles?
                    .ToDictionary(cs => 
                            GetColumnForCommand(range.Worksheet.Parent as Workbook, reportAndCommands.Id, cs.Id)?.Column ?? cs.Index, 
                        cs => cs)
                    .Where(cs => cs.Key > 0)
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + ".GetRowAndColumnStylesMapping", true);
            }
            
            return new Tuple<Dictionary<int, ColumnStyle>, Dictionary<int, RowStyle>>(columnStylesMapping,rowStylesMapping);
        }
        
        /// <summary>
        /// Converts id-based groups to index-based ones and keeps only groups with positive indices
        /// and ToIndex strictly greater than FromIndex, so one-column groups are dropped. Null or
        /// empty input gives an empty list; an exception gives null.
        /// </summary>
        private List<GroupObjects> GetIndexBasedGroupColumns(Range range, int reportId, List<GroupObjectsWithIds> groupColumnsWithIds)
        {
            try
            {
                if (groupColumnsWithIds == null || !groupColumnsWithIds.Any()) return new List<GroupObjects>();
                    
               return  groupColumnsWithIds
                    .Select(abstractGroup => ToGroupObjects(abstractGroup, range, reportId))
                    .Where(gc => gc != null && gc.FromIndex > 0 && gc.ToIndex > 0 && gc.ToIndex > gc.FromIndex)
                    .ToList();
                    
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + ".GetIndexBasedGroupColumns - Failed!", true);
                return null;
            }
        }
        

        /// <summary>
        /// Groups each column span on the sheet and, when grouping succeeds, writes the group's
        /// Hidden flag into the style for every column from FromIndex to ToIndex inclusive.
        /// Example: 3 to 5 hidden sets Hidden on keys 3, 4 and 5, creating styles for any that are
        /// missing. The passed dictionary is modified in place and returned, or a new one when it
        /// was null.
        /// </summary>
        public Dictionary<int, ColumnStyle> UpdateColumnsGroups(Worksheet worksheet, List<GroupObjects> groupObjectsList, Dictionary<int, ColumnStyle> columnStylesMapping)
        {
            try
            {
                // With no groups the mapping is returned as given, which may be null.
                if(groupObjectsList == null || !groupObjectsList.Any()) return columnStylesMapping;

                if(columnStylesMapping == null)
                    columnStylesMapping = new Dictionary<int, ColumnStyle>();
                
                foreach (var column in groupObjectsList)
                {
                    
                    var groupForColumn = worksheet.GroupColumns(column.FromIndex,column.ToIndex, column.Hidden);
                    if (groupForColumn)
                        for (int indx = column.FromIndex; indx <= column.ToIndex; indx++)
                            if (columnStylesMapping.ContainsKey(indx))
                                columnStylesMapping[indx].Hidden = column.Hidden;
                            else
                                columnStylesMapping[indx] = new ColumnStyle { Hidden = column.Hidden };
                    
                }

                return columnStylesMapping;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("UpdateColumnsGroups - Failed!", true);
            }

            // Reached only after an exception; the mapping may be partly updated.
            return columnStylesMapping;
        }
        
        /// <summary>
        /// Walks the absolute column numbers the report covers, so they match the style keys.
        /// Hidden styled columns are hidden, columns with a positive styled width keep it, and
        /// every other column is auto-fitted.
        /// </summary>
        private void AdjustReportColumnsWidth(Range reportRange, Dictionary<int, ColumnStyle> columnStyles)
        {
            try
            {
                int firstColumnIndex = reportRange.FirstCell().Column;
                int lastColumnIndex = reportRange.LastCell().Column;
                for (int colIndex = firstColumnIndex; colIndex <= lastColumnIndex; colIndex++)
                {
                    // Columns on a range is 1-based relative to the range. Example: a report
                    // starting at column D (4) maps colIndex 4 to Columns[1].
                    var col = (reportRange.Columns[colIndex - firstColumnIndex + 1] as Range)?.EntireColumn;
                    
                    if(col == null)
                        continue;
                        
                    bool hasWidth = false;
                    if (columnStyles != null && columnStyles.TryGetValue(colIndex, out var colInfo))
                    {
                        if (colInfo.Hidden)
                        {
                            col.Hidden = true;
                            // Skips auto-fit so a hidden column keeps its width.
                            continue;
                        }

                        // If width from JSON, then do not adjust it by the autofit
                        if (colInfo.Width > 0)
                        {
                            hasWidth = true;
                        }
                    }

                    if (!hasWidth)
                    {
                        col.TryAutoFit();
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + ".AdjustReportColumnsWidth", true);
            }
        }
        
        /// <summary>
        /// Records the cell's existing formula and value on cellData before writing, then counts
        /// the write as successful when the updater returns a non-null result.
        /// </summary>
        private bool TrySetCellData(Range cell, ReportBuilderCellData cellData, int reportId, ReportBuilderThemeData themeData)
        {
            UpdateCellDataWithActionsInfo(cell, cellData);
            return _dataUpdater.TrySetCellData(cell.Worksheet, cellData, cell.Row, cell.Column, reportId, themeData: themeData) != null;
        }

        private void UpdateCellDataWithActionsInfo(Range cell, ReportBuilderCellData cellData)
        {
            // A fresh actions object replaces any previous one, copying the user-cell and clean
            // flags.
            cellData.Actions = new ReportBuilderCellDataActions
            {
                IsUserCell = cellData.IsUserCell,
                CleanCell = cellData.CleanCell
            };

            if (!cellData.Actions.CleanCell)
            {
                // For cells that are not cleaned, the current formula and value are captured, and
                // the value is cleared when the actions object reports it redundant.
                cellData.Actions.Formula = (string) cell.Formula;
                cellData.Actions.Value = cell.Value;
                if (cellData.Actions.IsValueRedundant())
                    cellData.Actions.Value = null;
            }
        }

        /// <summary>
        /// Null commands give null. Otherwise user cell data already stored on the commands takes
        /// precedence. The extraction call still runs before that check.
        /// </summary>
        private ReportUsersCellsData GetUserCellsMetadata(Range reportRange, ReportAndCommands commands)
        {
            if (commands is null)
                return null;

            var userCellsRange = _dataUpdater.ExtractUserCellsSetData(reportRange, commands.Id);

            if (commands.UserCellsCellData is not null)
                return commands.UserCellsCellData;

            ReportUsersCellsData userCellsData = new ReportUsersCellsData();
            // Each extracted range becomes an address relative to the report range; null addresses
            // and ones already present are skipped, so the list has no duplicates.
            foreach(var range in userCellsRange)
            {
                var addressModel = _reportCellOffsetHandler.GetOffsetAddressModel(reportRange, range);
                var addressResult = userCellsData.UserCellsAddresses;
                if (addressModel is not null && !addressResult.Contains(addressModel))
                    addressResult.Add(addressModel);
            }
            
            return userCellsData;

        }


        /// <summary>
        /// Migration runs only when budget metadata is stored for the report and the report's
        /// "report" range can be found; otherwise the call does nothing.
        /// </summary>
        private void MigrateToBudgetIdsIfNeeded(Workbook workbook, int reportId)
        {
            var sldReportSheet = _budgetMetadataHandler.GetBudgetMetadataFromStorage(workbook, reportId);
            
            if(sldReportSheet is null)
                return;
            
            var reportRange = GetReportRange(workbook, reportId, "report");
            if (reportRange is null)
                return;

            LogHelper.Info($"{GetType().Name}.{nameof(MigrateToBudgetIdsIfNeeded)} - Migrating budget ids for budget with id = {reportId}");
            _budgetIdsMigrator.MigrateReportIdsToBudgetIds(workbook, sldReportSheet);
        }

        private bool IsReportArrayFormula(Range range)
        {
            try
            {
                // True only when the range's array formula text is exactly an empty-string
                // formula; a null range or any exception from reading it gives false.
                return range != null && range.FormulaArray?.ToString() == "=\"\"";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Remaining cells shift up to fill the deleted rows.
        /// </summary>
        private bool TryDeleteRowsRange(Range rowsRangeToDelete)
        {
            return rowsRangeToDelete.TryDeleteRange(XlDeleteShiftDirection.xlShiftUp);
        }
        
        /// <summary>
        /// Remaining cells shift left to fill the deleted columns.
        /// </summary>
        private bool TryDeleteColumnsRange(Range columnsRangeToDelete)
        {
            return columnsRangeToDelete.TryDeleteRange(XlDeleteShiftDirection.xlShiftToLeft);
        }
    }
}
