/*
 * The report counterpart of the budgets manager: settings keyed by an int id, a metadata handler
 * typed for Excel's Workbook and Worksheet, refreshes as tasks and removal by id.
 */
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;

namespace AddinInterfaces.Interfaces.Reports
{
    /// <summary>
    /// The workbook's reports.
    /// </summary>
    public interface IReportsManager
    {
        System.Collections.Generic.Dictionary<int, AddinInterfaces.Models.Reports.ReportSettingsModel> GetReportsSettings(Microsoft.Office.Interop.Excel.Workbook workbook);
        bool UpdateReportsSettings(Microsoft.Office.Interop.Excel.Workbook workbook, System.Collections.Generic.Dictionary<int, AddinInterfaces.Models.Reports.ReportSettingsModel> reportsSettings);
        TalveZo.DotNet.Infra.Abstracts.IReportMetadataHandler<Microsoft.Office.Interop.Excel.Workbook, Microsoft.Office.Interop.Excel.Worksheet> MetadataHandler { get; }
        /// <summary>
        /// refreshWidgets must be given for a refresh of all reports. For one report it defaults to
        /// true, and analytics default to null in both.
        /// </summary>
        Task<bool> RefreshReports(ICallContext context, bool refreshWidgets, AnalyticsData analytics = null);
        Task<bool> RefreshReport(ICallContext context, int reportId, bool refreshWidgets = true, AnalyticsData analytics = null);
        void RemoveReport(Microsoft.Office.Interop.Excel.Workbook workbook, int reportId);
        void HandleSheetDeletion(ICallContext context, string sheetName);
    }
}
