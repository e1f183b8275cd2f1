/*
 * Keeps an Excel report or budget grid in step with builder commands and resolves its parts
 * through workbook defined names. Row and column lookups find the named first cell of a line, then
 * extend it to the edge of the whole report's named range. The update and delete methods act on
 * the ranges those lookups return. Most helpers take an optional report kind and fall back to
 * _state.ReportKind: "report" selects the report name provider, and any other value selects the
 * budget provider. UpdateReportInStorage and ShouldUpdateReport decide from stored metadata
 * instead.
 */
using ExcelExtensions;
using AddinInterfaces.Models;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using ExcelDna.Integration;

namespace TelteBex.Reports
{
    public partial class ReportCommandsActivator : IReportCommandsActivator<Workbook>
    {
		/// <summary>
		/// Returns true when the column has no range, since there is nothing left to delete.
		/// Returns false on any lookup failure or exception; the exception is logged.
		/// </summary>
		private bool DeleteColumn(Workbook workbook, int reportId, string columnId)
		{
			try
			{
				var columnToDelete = GetColumnForCommand(workbook, reportId, columnId);
				if (columnToDelete == null)
				{
					return true;
				}
				// The report's offset-0 column gets special handling, so it is compared with the
				// target by the RefersTo of each first cell's name.
				var lastColumn = GetReportRange(workbook, reportId)?.GetColumnOffset(0);
				if (lastColumn == null)
				{
					return false;
				}
				if (lastColumn.FirstCell().Name.RefersTo == columnToDelete.FirstCell().Name.RefersTo)
				{
					return DeleteFirstColumn(workbook, lastColumn, reportId);
				}
				// The column's defined name is deleted before the sheet column. A failed name
				// removal aborts the method before any cells change.
				var columnRangeName = GetColumnNameRangeFromRange(workbook, reportId, columnToDelete);
				if (columnRangeName == null || !SafeDeleteNamedRange(workbook, columnRangeName))
				{
					return false;
				}
				columnToDelete.EntireColumn.Delete(Type.Missing);
				return true;
			}
			catch (Exception ex)
			{
				ExceptionUtils.LogExceptionError(ex, GetType().Name + ".DeleteColumn");
				return false;
			}
		}

		/// <summary>
		/// The cells in the first column's position are kept: its content is cleared, the second
		/// column is copied over it, and then the second column is deleted. The third argument is
		/// passed on as the report id when resolving the column names.
		/// </summary>
		private bool DeleteFirstColumn(Workbook workbook, Range firstColumn, int columnId)
		{
			try
			{
				var secondColumn = firstColumn.GetColumnOffset(1);
				if (secondColumn == null)
				{
					return false;
				}
				// Both names are resolved before anything is cleared. A missing name therefore
				// leaves the sheet untouched.
				var leftColumnName = GetColumnNameRangeFromRange(workbook, columnId, secondColumn);
				var rightColumnName = GetColumnNameRangeFromRange(workbook, columnId, firstColumn);
				if (leftColumnName == null || rightColumnName == null)
				{
					return false;
				}
				firstColumn.EntireColumn.TryClear();
				secondColumn.EntireColumn.Copy(firstColumn.EntireColumn);
				secondColumn.EntireColumn.Delete(Type.Missing);
				// The surviving cells take the moved column's name, and the first column's old
				// name is dropped. Short-circuiting means a failed rename skips the delete.
				return TryApplyNameToRange(workbook, firstColumn.FirstCell(), leftColumnName, true) &&  SafeDeleteNamedRange(workbook, rightColumnName);
			}
			catch (Exception ex)
			{
				ExceptionUtils.LogExceptionError(ex, GetType().Name + ".DeleteFirstColumn");
				return false;
			}
		}

        private bool UpdateRow(Workbook workbook, int reportId, string rowId, List<ReportBuilderCellData> cellDatas, ReportBuilderThemeData themeData)
        {
            // The command must supply exactly one cell per column in the row. A missing row logs a
            // count of 0.
            Range rowRange = GetRowForCommand(workbook, reportId, rowId);
            if (rowRange == null || rowRange.Columns.Count != cellDatas.Count)
            {
                LogHelper.Error($"{GetType().Name}.{nameof(UpdateRow)} - row has {rowRange?.Columns.Count ?? 0} cells but command update has {cellDatas.Count} cells");
                return false;
            }

            return UpdateRow(rowRange, cellDatas, reportId, themeData);
        }

        /// <summary>
        /// The list is zero-based and the Excel range is one-based. For three cells, list items 0
        /// to 2 are written to range[1,1] through range[1,3].
        /// </summary>
        private bool UpdateRow(Range range, List<ReportBuilderCellData> cellDatas, int reportId, ReportBuilderThemeData themeData)
        {
            if (cellDatas.IsNullOrEmpty())
            {
                return true;
            }
            for (var index = 1; index <= cellDatas.Count; index++)
            {
                ReportBuilderCellData cellData = cellDatas[index - 1];
                var excelCell = range[1, index];
                // Stops at the first cell that fails. Cells already written stay changed.
                if (!TrySetCellData(excelCell, cellData, reportId, themeData))
                {
                    return false;
                }
            }
            return true;
        }

        private bool UpdateColumn(Workbook workbook, int reportId, string columnId, List<ReportBuilderCellData> cellDatas, ReportBuilderThemeData themeData)
        {
            Range columnRange = GetColumnForCommand(workbook, reportId, columnId);
            // The command must supply exactly one cell per row in the column.
            if (columnRange == null || columnRange.Rows.Count != cellDatas.Count)
            {
                LogHelper.Error($"{GetType().Name}.{nameof(UpdateColumn)} - column has {columnRange?.Rows.Count ?? 0} cells but command update has {cellDatas.Count} cells");
                return false;
            }

            return UpdateColumn(columnRange, cellDatas, reportId, themeData);
        }

        private bool UpdateColumn(Range range, List<ReportBuilderCellData> cellDatas, int reportId, ReportBuilderThemeData themeData)
        {
            if (cellDatas.IsNullOrEmpty())
            {
                return true;
            }
            for (var index = 1; index <= cellDatas.Count; index++)
            {
                ReportBuilderCellData cellData = cellDatas[index - 1];
                // Row index varies and the column is fixed at 1, so item 0 goes to the top cell of
                // the column.
                var excelCell = range[index, 1];
                if (!TrySetCellData(excelCell, cellData, reportId, themeData))
                {
                    return false;
                }
            }
            return true;
        }

        private Range GetColumnForCommand(Workbook workbook, int reportId, string rowId)
        {
            try
            {
				// Starts from the first cell of the column's own defined name. The column is then
				// stretched down to the report's last row.
				Range firstCell = workbook.TryGetNamedValue(GetColumnNameRange(reportId, rowId))?.SafeGetRange()?.FirstCell();
				if (firstCell == null)
				{
					return null;
				}
				int? rowIndex = workbook.TryGetNamedValue(GetReportNameRange(reportId))?.SafeGetRange().LastCell()?.Row;
				if (rowIndex != null)
				{
					// The row offset is the distance to the report's last row. For example, a
					// first cell in row 5 and a report ending in row 12 give an offset of 7.
					return firstCell.GetRangeByOffset((int)rowIndex - firstCell.Row, 0);
				}
			}
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(GetRowForCommand)} - rowId:{rowId}, reportId:{reportId}");
            }
            return null;
        }

		private Range GetRowForCommand(Workbook workbook, int reportId, string rowId)
		{
			try
			{
                // A row is the named first cell stretched right to the report's last column. For
                // example, a first cell in column 3 and a report ending in column 10 give a column
                // offset of 7.
                Range firstCell = workbook.TryGetNamedValue(GetRowNameRange(reportId, rowId))?.SafeGetRange()?.FirstCell();
                if (firstCell == null)
                {
                    return null;
                }
                int? columnIndex = workbook.TryGetNamedValue(GetReportNameRange(reportId))?.SafeGetRange().LastCell()?.Column;
				if (columnIndex != null)
				{
					return firstCell.GetRangeByOffset(0, (int)columnIndex - firstCell.Column);
				}
			}
			catch (Exception ex)
			{
				ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(GetRowForCommand)} - rowId:{rowId}, reportId:{reportId}");
			}
			return null;
		}

		private Range GetReportRange(Workbook workbook, int reportId, string reportKind = null)
		{
            if (reportKind == null)
            {
                reportKind = _state.ReportKind;
			}
			// Returns null when the report's defined name is absent from the workbook.
			var reportRange = reportKind == "report" ? _reportNameRangesProvider.GetReportNameRange(reportId) : _budgetNameRangesProvider.GetBudgetNameRange(reportId);
			Microsoft.Office.Interop.Excel.Name rangeName = workbook.TryGetNamedValue(reportRange);
			if (rangeName == null)
			{
				return null;
			}
			return rangeName.SafeGetRange();
		}

		private string GetRowNameRangeFromRange(Workbook workbook, int reportId, Range rowRange, string reportKind = null)
		{
			if (rowRange == null)
			{
				return null;
			}
			if (reportKind == null)
			{
				reportKind = _state.ReportKind;
			}
			// The pattern is anchored at the start, so only names beginning with this report's
			// "_row_" prefix count. When several names cover the first cell, the first match wins,
			// or null if none match.
			var rowRegex = reportKind == "report"
				? new Regex("^" + _reportNameRangesProvider.GetReportNameRange(reportId) + "_row_")
				: new Regex("^" + _budgetNameRangesProvider.GetBudgetNameRange(reportId) + "_row_");
			return _ctrl.NameRangesManager.GetNamesRangesFromRange(workbook, rowRange.FirstCell(), rowRegex)
				.FirstOrDefault();
		}

		private string GetRowIdFromRange(Workbook workbook, int reportId, Range rowRange, string reportKind = null)
		{
			if (reportKind == null)
			{
				reportKind = _state.ReportKind;
			}
            var rowNameRange = GetRowNameRangeFromRange(workbook, reportId, rowRange, reportKind);
            // A null or blank name is returned as it is, so callers see no id.
            if (rowNameRange.IsNullOrWhiteSpace())
            {
                return rowNameRange;
            }
			var reportRange = reportKind == "report"
				? _reportNameRangesProvider.GetReportNameRange(reportId) + "_row_"
				: _budgetNameRangesProvider.GetBudgetNameRange(reportId) + "_row_";
			// Replace removes every occurrence of the prefix, not just the leading one. A name
			// made of the prefix followed by "abc" yields "abc".
			return rowNameRange.Replace(reportRange, string.Empty);
		}

		private string GetColumnNameRangeFromRange(Workbook workbook, int reportId, Range columnRange, string reportKind = null)
		{
			if (columnRange == null)
			{
				return null;
			}
			if (reportKind == null)
			{
				reportKind = _state.ReportKind;
			}
			// Matches names on the first cell of the given range that begin with this report's
			// "_column_" prefix. Returns the first match, or null.
			var columnRegex = reportKind == "report"
				? new Regex("^" + _reportNameRangesProvider.GetReportNameRange(reportId) + "_column_")
				: new Regex("^" + _budgetNameRangesProvider.GetBudgetNameRange(reportId) + "_column_");
			return _ctrl.NameRangesManager.GetNamesRangesFromRange(workbook, columnRange.FirstCell(), columnRegex)
				.FirstOrDefault();
		}

		private string GetColumnIdFromRange(Workbook workbook, int reportId, Range rowRange, string reportKind = null)
		{
			if (reportKind == null)
			{
				reportKind = _state.ReportKind;
			}
			// Removes the report's "_column_" prefix from the matched name. Null or blank names
			// pass through unchanged.
			var columnNameRange = GetColumnNameRangeFromRange(workbook, reportId, rowRange, reportKind);
			if (columnNameRange.IsNullOrWhiteSpace())
			{
				return columnNameRange;
			}
			var rangeColumn = reportKind == "report"
				? _reportNameRangesProvider.GetReportNameRange(reportId) + "_column_"
				: _budgetNameRangesProvider.GetBudgetNameRange(reportId) + "_column_";
			return columnNameRange.Replace(rangeColumn, string.Empty);
		}

		/// <summary>
		/// Any kind other than "report" falls to the budget provider, including unknown values.
		/// </summary>
		private string GetReportNameRange(int reportId, string reportKind = null)
		{
			if (reportKind == null)
			{
				reportKind = _state.ReportKind;
			}
			switch (reportKind)
			{
				case "report":
					return _reportNameRangesProvider.GetReportNameRange(reportId);
				default:
					return _budgetNameRangesProvider.GetBudgetNameRange(reportId);
			}
		}


		private string GetRowNameRange(int reportId, string rowId, string reportKind = null)
		{
			if (reportKind == null)
			{
				reportKind = _state.ReportKind;
			}
			switch (reportKind)
			{
				case "report":
					return _reportNameRangesProvider.GetReportRowNameRange(reportId, rowId);
				default:
					return _budgetNameRangesProvider.GetBudgetRowNameRange(reportId, rowId);
			}
		}

        private string GetColumnNameRange(int reportId, string columnId, string reportKind = null)
        {
            if (reportKind == null)
            {
                reportKind = _state.ReportKind;
            }
            switch (reportKind)
            {
                case "report":
                    return _reportNameRangesProvider.GetReportColumnNameRange(reportId, columnId);
                default:
                    return _budgetNameRangesProvider.GetBudgetColumnNameRange(reportId, columnId);
            }
        }

		/// <summary>
		/// Does nothing when the report range is missing from the workbook. The handler is chosen
		/// from reportAndCommands.ReportKind: the literal "budegt" selects the budget handlers and
		/// any other value selects the report handlers.
		/// </summary>
		private void UpdateReportInStorage(Workbook workbook, int reportId, ReportUsersCellsData userCellsData, ReportAndCommands reportAndCommands)
		{
			Range reportRange = GetReportRange(workbook, reportId);
			if (reportRange != null)
			{
				Worksheet ws = reportRange.Worksheet;
				string reportKind = reportAndCommands.ReportKind;
				ReportMetadata reportMetadataInStorage = reportKind == "budegt" ? _budgetMetadataHandler.GetBudgetMetadataFromStorage(workbook, reportId) : _reportMetadataHandler.GetReportMetadataFromStorage(workbook, reportId);
				if (reportMetadataInStorage == null)
				{
					LogHelper.Error($"{GetType().Name}.{nameof(UpdateReportInStorage)} - report id = {reportId} does not exists in storage");
					return;
				}
				// Stored metadata is needed first because the sheet read is seeded with it. A
				// report with no stored entry is logged and skipped.
				ReportMetadata reportMetadata = reportKind == "budegt" ? _budgetMetadataHandler.GetBudgetMetadataFromSheet(ws, reportMetadataInStorage) : _reportMetadataHandler.GetReportMetadataFromSheet(ws, reportMetadataInStorage);
				if (reportMetadata == null)
				{
					return;
				}
				// The fields read from the sheet are kept. User cells, theme cell styles (null
				// when there is no theme), design option and cycle values are overwritten from the
				// command before writing back.
				reportMetadata.UserCellsCellData = userCellsData;
				reportMetadata.CellStyles = reportAndCommands.Theme?.CellStyles;
				reportMetadata.DesignOption = reportAndCommands.DesignOption;
				reportMetadata.CycleName = reportAndCommands.CycleName;
				reportMetadata.CycleYear = reportAndCommands.CycleYear;
				if (reportKind == "budegt")
				{
					_budgetMetadataHandler.UpdateBudgetMetadataInStorage(workbook, reportMetadata);
				}
				else
				{
					_reportMetadataHandler.UpdateReportMetadataInStorage(workbook, reportMetadata);
				}
			}
		}

        /// <summary>
        /// Returns true when no metadata is stored or the stored report is dynamic. Returns false
        /// when reading metadata throws.
        /// </summary>
        private bool ShouldUpdateReport(Workbook workbook, int reportId, string reportKind)
        {
            try
            {
                var reportMetadata = reportKind == "budegt" ? _budgetMetadataHandler.GetBudgetMetadataFromStorage(workbook, reportId) : _reportMetadataHandler.GetReportMetadataFromStorage(workbook, reportId);
                return reportMetadata == null || reportMetadata.IsDynamic;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".ShouldUpdateReport");
                return false;
            }
        }
	}
}
