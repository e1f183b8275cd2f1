/*
 * Renames a workbook's report-oriented defined names to their budget counterparts for one report.
 * Each row name is renamed first, then each column name, then the report-level name. Every old and
 * new name pair comes from the report and budget name providers for the same report id and row or
 * column id. The actual renaming is done by the name-range manager. The three collaborators are
 * set once in the constructor.
 */
using System;
using Talvezo.DotNet.Infra.Abstracts;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;
using AddinInterfaces.Interfaces;

namespace TelteBex.Budgets
{
    /// <summary>
    /// Migrates report name ranges to be budget oriented 
    /// </summary>
    public partial class BudgetIdsMigrator : IBudgetIdsMigrator<Workbook>
    {
        private readonly INameRangesManager _nameRangesManager;
        private readonly IReportNameRangesProvider _reportNameRangesProvider;
        private readonly IBudgetNameRangesProvider _budgetNameRangesProvider;

        public BudgetIdsMigrator(IReportNameRangesProvider reportNameRangesProvider,
            IBudgetNameRangesProvider budgetNameRangesProvider,
            INameRangesManager nameRangesManager)
        {
            _reportNameRangesProvider = reportNameRangesProvider;
            _budgetNameRangesProvider = budgetNameRangesProvider;
            _nameRangesManager = nameRangesManager;
        }

        /// <summary>
        /// Returns true only if every rename call finished without throwing. An exception stops the
        /// remaining renames, is logged under the class and method name, and yields false, while
        /// renames already made stay in the workbook.
        /// </summary>
        public bool MigrateReportIdsToBudgetIds(Workbook workbook, ReportMetadata metadata)
        {
            try
            {
                // Rows and columns are renamed before the report-level name, so a failure partway
                // leaves the report name under its report form.
                foreach (var rowId in metadata.RowIds)
                {
                    string oldRowNameRange = _reportNameRangesProvider.GetReportRowNameRange(metadata.Id, rowId);
                    string newRowNameRange = _budgetNameRangesProvider.GetBudgetRowNameRange(metadata.Id, rowId);
                    _nameRangesManager.SafeRenameName(workbook, oldRowNameRange, newRowNameRange);
                }

                foreach (var colId in metadata.ColumnIds)
                {
                    string oldColNameRange = _reportNameRangesProvider.GetReportColumnNameRange(metadata.Id, colId);
                    string newColNameRange = _budgetNameRangesProvider.GetBudgetColumnNameRange(metadata.Id, colId);
                    _nameRangesManager.SafeRenameName(workbook, oldColNameRange, newColNameRange);
                }

                // The report-level pair depends only on the report id, not on any row or column.
                string oldReportNameRange = _reportNameRangesProvider.GetReportNameRange(metadata.Id);
                string newReportNameRange = _budgetNameRangesProvider.GetBudgetNameRange(metadata.Id);
                _nameRangesManager.SafeRenameName(workbook, oldReportNameRange, newReportNameRange);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{GetType().Name}.{nameof(MigrateReportIdsToBudgetIds)}");
                return false;
            }

            return true;
        }
    }
}
