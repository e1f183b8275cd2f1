using System.Collections.Generic;
using AddinInterfaces.Models;
using Talvezo.DotNet.Models.ReportBuilder;

namespace TalveZo.DotNet.Infra.Abstracts
{
    // The host's spreadsheet types behind the report builder: the shared update logic
    // (ReportDataUpdater, ReportFormulaBuilder) works through these, the add-in binds them to
    // Excel interop.

    public interface IWorksheetWrapper<TWorkbook, TWorksheet, TRange>
    {
        TWorkbook GetWorkbook(TWorksheet worksheet);
        string GetName(TWorksheet worksheet);
    }

    public interface IRangeWrapper<TRange, TWorksheet, TCell>
    {
        IEnumerable<TCell> GetCells(TRange range);
        TWorksheet GetWorksheet(TRange range);
    }

    public interface ICellWrapper<TWorksheet, TCell, TStyle>
    {
        string GetFullAddress(TCell cell);
        bool IsFormula(TCell cell);
        string GetFormula(TCell cell);
        void SetFormula(TCell cell, string formula);
        TCell GetCell(TWorksheet worksheet, int row, int column);
        void SetValue(TCell cell, object value);
        void PutValue(TCell cell, object value);
        void PutValue(TCell cell, object value, DataType dataType);
        object GetValue(TCell cell);
        string GetStringValue(TCell cell);
        void SetStyle(TCell cell, TStyle style);
        void SetStyle(TCell cell, ReportBuilderCellStyleData styleData, ReportBuilderCellData cellData, bool setCustomStyle);
        TStyle GetStyle(TCell cell);
        void SetConditionalFormatting(TCell cell, ReportBuilderIconSetConditionalFormattingData iconSetConditionalFormatting);
    }

    /// <summary>
    /// The address of the cell an offset away from the single cell of a named range.
    /// </summary>
    public interface IOffsetAddressProvider<TWorksheet>
    {
        string GetOffsetAddress(TWorksheet worksheet, string nameRange, ReportBuilderFormulaAddress source);
    }

    /// <summary>
    /// Turns a cell's formula template into the formula written to the sheet.
    /// </summary>
    public interface IReportFormulaBuilder<TWorksheet>
    {
        string BuildFormula(TWorksheet worksheet, int reportId, string reportKind, ReportBuilderCellData cellData);
        string GetObjectNameRange(int reportId, string reportKind);
    }

    public interface IReportDataUpdater<TWorksheet, TRange, TCell>
    {
        /// <summary>Writes one cell; the cell written, or null on failure.</summary>
        TCell TrySetCellData(TWorksheet worksheet, ReportBuilderCellData cellData, int row, int column, int reportId,
            string reportKind = null, ReportBuilderThemeData themeData = null);

        /// <summary>The user cells of the report that hold data.</summary>
        List<TCell> ExtractUserCellsSetData(TRange reportRange, int reportId);

        /// <summary>The report's cells whose formulas refer to the report's own names, by address.</summary>
        Dictionary<string, string> ExtractComplexFormulas(TRange reportRange, int reportId, string reportKind);
    }
}
