namespace TalveZo.DotNet.Infra.Abstracts
{
    /// <summary>
    /// The workbook names a report and its rows and columns are kept under.
    /// </summary>
    public interface IReportNameRangesProvider
    {
        string GetReportNameRange(int reportId);
        string GetReportRowNameRange(int reportId, string rowId);
        string GetReportColumnNameRange(int reportId, string columnId);
        bool IsReportNameRange(string name, int reportId);
    }
}
