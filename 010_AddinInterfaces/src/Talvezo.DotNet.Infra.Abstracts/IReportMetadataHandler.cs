using Talvezo.DotNet.Models.ReportBuilder;

namespace TalveZo.DotNet.Infra.Abstracts
{
    /// <summary>
    /// The reports' metadata kept in the workbook's storage, and read back from a report's sheet.
    /// </summary>
    public interface IReportMetadataHandler<TWorkbook, TWorksheet>
    {
        void SaveReportsMetadataInStorage(TWorkbook workbook, ReportsMetadata reports);
        ReportsMetadata GetReportsMetadataFromStorage(TWorkbook workbook);
        void UpdateReportMetadataInStorage(TWorkbook workbook, ReportMetadata report);
        void RemoveReportMetadataFromStorage(TWorkbook workbook, int id);
        ReportMetadata GetReportMetadataFromStorage(TWorkbook workbook, int id);
        ReportMetadata GetReportMetadataFromSheet(TWorksheet sheet, ReportMetadata reportMetadata);
    }
}
