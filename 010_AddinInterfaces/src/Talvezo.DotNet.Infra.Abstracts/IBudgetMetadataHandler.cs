using Talvezo.DotNet.Models.ReportBuilder;

// The callers name the budget-side interfaces under this casing of the namespace.
namespace Talvezo.DotNet.Infra.Abstracts
{
    /// <summary>
    /// The budgets' metadata kept in the workbook's storage, and read back from a budget's sheet.
    /// </summary>
    public interface IBudgetMetadataHandler<TWorkbook, TWorksheet>
    {
        void SaveBudgetsMetadataInStorage(TWorkbook workbook, ReportsMetadata reports);
        ReportsMetadata GetBudgetsMetadataFromStorage(TWorkbook workbook);
        void UpdateBudgetMetadataInStorage(TWorkbook workbook, ReportMetadata report);
        void RemoveBudgetMetadataFromStorage(TWorkbook workbook, int id);
        ReportMetadata GetBudgetMetadataFromStorage(TWorkbook workbook, int id);
        ReportMetadata GetBudgetMetadataFromSheet(TWorksheet sheet, ReportMetadata reportMetadata);
    }

    public interface IBudgetIdsMigrator<TWorkbook>
    {
        /// <summary>Renames a report's row, column and report names to the budget names of the same ids.</summary>
        bool MigrateReportIdsToBudgetIds(TWorkbook workbook, ReportMetadata metadata);
    }

    /// <summary>
    /// A cell's offset from a report's first cell, and back.
    /// </summary>
    public interface IReportCellOffsetHandler<TRange, TCell>
    {
        ReportOffsetAddressModel GetOffsetAddressModel(TRange range, TCell cell);
        TCell GetCellFromOffsetAddressModel(ReportOffsetAddressModel addressModel, TRange range);
    }
}
