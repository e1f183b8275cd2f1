/*
 * Builds the workbook names of a budget from its id and its row or column ids. Budget 7 is
 * dr_budget_7, its row r1 is dr_budget_7_row_r1 and its column c2 is dr_budget_7_column_c2. Row
 * and column ids are appended as given, and a name's membership is checked against the budget's
 * own name.
 */
using TalveZo.DotNet.Infra.Abstracts;

namespace TalveZo.DotNet.Infra.Services
{
    /// <summary>
    /// Budget names: "dr_budget_{id}", its rows "dr_budget_{id}_row_{rowId}" and its columns
    /// "dr_budget_{id}_column_{columnId}".
    /// </summary>
    public class BudgetNameRangesProvider : IBudgetNameRangesProvider
    {
        private const string Prefix = "dr_budget_";

        public string GetBudgetNameRange(int budgetId) => Prefix + budgetId;

        public string GetBudgetRowNameRange(int budgetId, string rowId) => GetBudgetNameRange(budgetId) + "_row_" + rowId;

        public string GetBudgetColumnNameRange(int budgetId, string columnId) => GetBudgetNameRange(budgetId) + "_column_" + columnId;

        public bool IsBudgetNameRange(string name, int budgetId) => NameRangesOf.Belongs(name, GetBudgetNameRange(budgetId));
    }
}
