using System.Text.RegularExpressions;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;

namespace TalveZo.DotNet.Infra.Services
{
    /// <summary>
    /// Builds the formula a report cell gets: each {key} placeholder of the cell's formula is
    /// replaced by the address of the cell its FormulaAddresses entry points at, measured from the
    /// named cell of the report's row or column (or the report itself) on the same sheet.
    /// </summary>
    public class ReportFormulaBuilder<TWorksheet> : IReportFormulaBuilder<TWorksheet>
    {
        private static readonly Regex Placeholder = new Regex(@"\{([^{}]+)\}");

        private readonly IReportNameRangesProvider _reportNameRangesProvider;
        private readonly IBudgetNameRangesProvider _budgetNameRangesProvider;
        private readonly IOffsetAddressProvider<TWorksheet> _offsetAddressProvider;

        public ReportFormulaBuilder(IReportNameRangesProvider reportNameRangesProvider,
            IBudgetNameRangesProvider budgetNameRangesProvider,
            IOffsetAddressProvider<TWorksheet> offsetAddressProvider)
        {
            _reportNameRangesProvider = reportNameRangesProvider;
            _budgetNameRangesProvider = budgetNameRangesProvider;
            _offsetAddressProvider = offsetAddressProvider;
        }

        /// <summary>
        /// The cell's formula with its placeholders resolved; null when the cell has no formula or
        /// a placeholder cannot be resolved (the caller then writes the value).
        /// </summary>
        public string BuildFormula(TWorksheet worksheet, int reportId, string reportKind, ReportBuilderCellData cellData)
        {
            var formula = cellData?.Formula;
            if (string.IsNullOrWhiteSpace(formula))
            {
                return null;
            }

            bool resolved = true;
            var result = Placeholder.Replace(formula, match =>
            {
                ReportBuilderFormulaAddress address = null;
                if (cellData.FormulaAddresses == null ||
                    !cellData.FormulaAddresses.TryGetValue(match.Groups[1].Value, out address) || address == null)
                {
                    resolved = false;
                    return match.Value;
                }

                var cellAddress = _offsetAddressProvider.GetOffsetAddress(worksheet, GetSourceNameRange(reportId, reportKind, address), address);
                if (string.IsNullOrEmpty(cellAddress))
                {
                    resolved = false;
                    return match.Value;
                }

                return cellAddress;
            });

            return resolved ? result : null;
        }

        /// <summary>
        /// The name of the report (or budget) itself: "dr_report_{id}" / "dr_budget_{id}".
        /// </summary>
        public string GetObjectNameRange(int reportId, string reportKind) =>
            IsReport(reportKind)
                ? _reportNameRangesProvider.GetReportNameRange(reportId)
                : _budgetNameRangesProvider.GetBudgetNameRange(reportId);

        private string GetSourceNameRange(int reportId, string reportKind, ReportBuilderFormulaAddress address)
        {
            if (string.IsNullOrEmpty(address.RefId))
            {
                return GetObjectNameRange(reportId, reportKind);
            }

            bool isColumn = address.RefObject == "column";
            if (IsReport(reportKind))
            {
                return isColumn
                    ? _reportNameRangesProvider.GetReportColumnNameRange(reportId, address.RefId)
                    : _reportNameRangesProvider.GetReportRowNameRange(reportId, address.RefId);
            }

            return isColumn
                ? _budgetNameRangesProvider.GetBudgetColumnNameRange(reportId, address.RefId)
                : _budgetNameRangesProvider.GetBudgetRowNameRange(reportId, address.RefId);
        }

        // As the command activator's name helpers: "report" is a report, any other kind a budget.
        private static bool IsReport(string reportKind) => reportKind == null || reportKind == "report";
    }
}
