/*
 * Writes a report's cells into the sheet through the host wrappers, and later reads back the user
 * cells and the formulas that refer to the report. TrySetCellData picks the cell's content:
 * cleared, the user's own formula or value, a formula from the formula builder, or the typed
 * value. It then applies the theme style, the cell's own style and any icon-set formatting, and
 * records each user cell by full address under its report id. ExtractUserCellsSetData depends on
 * those records, so it only finds cells written earlier by the same instance.
 * ExtractComplexFormulas scans the range's formulas for the report's own name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AddinInterfaces.Models;
using DotNetUtils;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;

namespace TalveZo.DotNet.Infra.Services
{
    /// <summary>
    /// Writes report cells through the host wrappers: value or built formula, theme style and
    /// cell style; a user cell gets back what the user had in it. Remembers the user cells it wrote
    /// per report.
    /// </summary>
    public class ReportDataUpdater<TWorkbook, TWorksheet, TRange, TCell, TStyle> : IReportDataUpdater<TWorksheet, TRange, TCell>
        where TCell : class
    {
        private readonly IReportFormulaBuilder<TWorksheet> _formulaBuilder;
        private readonly IWorksheetWrapper<TWorkbook, TWorksheet, TRange> _worksheetWrapper;
        private readonly IRangeWrapper<TRange, TWorksheet, TCell> _rangeWrapper;
        private readonly ICellWrapper<TWorksheet, TCell, TStyle> _cellWrapper;
        private readonly Talvezo.DotNet.Infra.Abstracts.IStyleWrapper<TWorkbook, TStyle> _styleWrapper;

        // Full addresses of the user cells written, by report id.
        private readonly Dictionary<int, HashSet<string>> _userCells = new Dictionary<int, HashSet<string>>();

        /// <summary>
        /// The five wrappers are stored as given and not checked for null; the style wrapper is
        /// used only when a cell's style key is found in the theme.
        /// </summary>
        public ReportDataUpdater(
            IReportFormulaBuilder<TWorksheet> formulaBuilder,
            IWorksheetWrapper<TWorkbook, TWorksheet, TRange> worksheetWrapper,
            IRangeWrapper<TRange, TWorksheet, TCell> rangeWrapper,
            ICellWrapper<TWorksheet, TCell, TStyle> cellWrapper,
            Talvezo.DotNet.Infra.Abstracts.IStyleWrapper<TWorkbook, TStyle> styleWrapper)
        {
            _formulaBuilder = formulaBuilder;
            _worksheetWrapper = worksheetWrapper;
            _rangeWrapper = rangeWrapper;
            _cellWrapper = cellWrapper;
            _styleWrapper = styleWrapper;
        }

        /// <summary>
        /// Missing cell data, a missing cell and any exception from a wrapper all end in null, so
        /// the caller cannot tell them apart.
        /// </summary>
        public TCell TrySetCellData(TWorksheet worksheet, ReportBuilderCellData cellData, int row, int column, int reportId,
            string reportKind = null, ReportBuilderThemeData themeData = null)
        {
            try
            {
                if (cellData == null)
                {
                    return null;
                }

                var cell = _cellWrapper.GetCell(worksheet, row, column);
                if (cell == null)
                {
                    return null;
                }

                // CleanCell takes precedence: the cell is emptied even when it is a user cell with
                // content, and the styling and user-cell recording below still run.
                if (cellData.CleanCell)
                {
                    _cellWrapper.SetValue(cell, null);
                }
                else if (cellData.IsUserCell && HasUserContent(cellData.Actions))
                {
                    // The user's own formula or value stays in the cell.
                    if (!string.IsNullOrEmpty(cellData.Actions.Formula))
                    {
                        _cellWrapper.SetFormula(cell, cellData.Actions.Formula);
                    }
                    else
                    {
                        _cellWrapper.SetValue(cell, cellData.Actions.Value);
                    }
                }
                else
                {
                    // A null formula means the cell has none or a placeholder could not be
                    // resolved; the raw value is then written with the type named by
                    // cellData.Type.
                    var formula = _formulaBuilder.BuildFormula(worksheet, reportId, reportKind, cellData);
                    if (formula != null)
                    {
                        _cellWrapper.SetFormula(cell, formula);
                    }
                    else
                    {
                        _cellWrapper.PutValue(cell, cellData.Value, Types.FromString(cellData.Type));
                    }
                }

                // The style is looked up by the cell's style key in the theme; with no key, no
                // theme styles or no match, styleData stays null.
                ReportBuilderCellStyleData styleData = null;
                if (!string.IsNullOrEmpty(cellData.Style) && themeData?.CellStyles != null)
                {
                    themeData.CellStyles.TryGetValue(cellData.Style, out styleData);
                }

                if (styleData != null)
                {
                    // The named workbook style is created or refreshed from the theme data and
                    // applied first, so the per-cell formatting below lands on top of it.
                    var style = _styleWrapper.AddOrUpdateStyle(_worksheetWrapper.GetWorkbook(worksheet), cellData.Style, styleData);
                    if (style != null)
                    {
                        _cellWrapper.SetStyle(cell, style);
                    }
                }

                // Runs for every cell, themed or not; the last argument tells the wrapper whether
                // a theme style was found.
                _cellWrapper.SetStyle(cell, styleData, cellData, styleData != null);

                if (cellData.IconSetConditionalFormatting != null)
                {
                    _cellWrapper.SetConditionalFormatting(cell, cellData.IconSetConditionalFormatting);
                }

                // Recording happens after writing, so a user cell emptied by CleanCell is still
                // remembered; the later extraction drops cells left empty.
                if (cellData.IsUserCell)
                {
                    if (!_userCells.TryGetValue(reportId, out var addresses))
                    {
                        _userCells[reportId] = addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }

                    addresses.Add(_cellWrapper.GetFullAddress(cell));
                }

                return cell;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{GetType().Name}.{nameof(TrySetCellData)} row={row} column={column} report={reportId}");
                return null;
            }
        }

        public List<TCell> ExtractUserCellsSetData(TRange reportRange, int reportId)
        {
            var result = new List<TCell>();
            try
            {
                // Returns an empty list for a null range, or when this instance has written no
                // user cell for the report.
                if (reportRange == null || !_userCells.TryGetValue(reportId, out var addresses) || addresses.Count == 0)
                {
                    return result;
                }

                foreach (var cell in _rangeWrapper.GetCells(reportRange))
                {
                    // A cell counts only if its address was recorded and it still holds a formula
                    // or non-empty text; addresses compare ignoring case, like the stored set.
                    if (addresses.Contains(_cellWrapper.GetFullAddress(cell)) &&
                        (_cellWrapper.IsFormula(cell) || !string.IsNullOrEmpty(_cellWrapper.GetStringValue(cell))))
                    {
                        result.Add(cell);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and the cells collected up to that point are returned.
                ex.LogExceptionError($"{GetType().Name}.{nameof(ExtractUserCellsSetData)} report={reportId}");
            }

            return result;
        }

        public Dictionary<string, string> ExtractComplexFormulas(TRange reportRange, int reportId, string reportKind)
        {
            var result = new Dictionary<string, string>();
            try
            {
                if (reportRange == null)
                {
                    return result;
                }

                // The report's own name, for example dr_budget_7 for id 7 and a kind other than
                // "report", is matched as case-sensitive text anywhere in each formula.
                var reportName = _formulaBuilder.GetObjectNameRange(reportId, reportKind);
                foreach (var cell in _rangeWrapper.GetCells(reportRange).Where(c => _cellWrapper.IsFormula(c)))
                {
                    var formula = _cellWrapper.GetFormula(cell);
                    if (formula != null && formula.IndexOf(reportName, StringComparison.Ordinal) >= 0)
                    {
                        // Keyed by full address, so a cell seen twice keeps the formula read last.
                        result[_cellWrapper.GetFullAddress(cell)] = formula;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{GetType().Name}.{nameof(ExtractComplexFormulas)} report={reportId}");
            }

            return result;
        }

        /// <summary>
        /// A user cell keeps its own content only when it has a non-empty formula or a non-null
        /// value; otherwise it is built like any other cell.
        /// </summary>
        private static bool HasUserContent(ReportBuilderCellDataActions actions) =>
            actions != null && (!string.IsNullOrEmpty(actions.Formula) || actions.Value != null);
    }
}
