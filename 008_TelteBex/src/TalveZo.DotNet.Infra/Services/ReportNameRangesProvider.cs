using TalveZo.DotNet.Infra.Abstracts;

namespace TalveZo.DotNet.Infra.Services
{
    /// <summary>
    /// Report names: "dr_report_{id}", its rows "dr_report_{id}_row_{rowId}" and its columns
    /// "dr_report_{id}_column_{columnId}".
    /// </summary>
    public class ReportNameRangesProvider : IReportNameRangesProvider
    {
        private const string Prefix = "dr_report_";

        public string GetReportNameRange(int reportId) => Prefix + reportId;

        public string GetReportRowNameRange(int reportId, string rowId) => GetReportNameRange(reportId) + "_row_" + rowId;

        public string GetReportColumnNameRange(int reportId, string columnId) => GetReportNameRange(reportId) + "_column_" + columnId;

        public bool IsReportNameRange(string name, int reportId) => NameRangesOf.Belongs(name, GetReportNameRange(reportId));
    }

    internal static class NameRangesOf
    {
        /// <summary>
        /// A name (sheet-qualified or not) is the object's own name or one of its row/column
        /// names: "dr_report_12" and "Sheet1!dr_report_12_row_3" belong to report 12,
        /// "dr_report_123" does not.
        /// </summary>
        public static bool Belongs(string name, string objectName)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            var local = name.Substring(name.LastIndexOf('!') + 1);
            return local == objectName || local.StartsWith(objectName + "_", System.StringComparison.Ordinal);
        }
    }
}
