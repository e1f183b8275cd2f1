namespace TalveZo.DotNet.Infra.Abstracts
{
    /// <summary>
    /// The workbook names a budget and its rows and columns are kept under.
    /// </summary>
    public interface IBudgetNameRangesProvider
    {
        string GetBudgetNameRange(int budgetId);
        string GetBudgetRowNameRange(int budgetId, string rowId);
        string GetBudgetColumnNameRange(int budgetId, string columnId);
        bool IsBudgetNameRange(string name, int budgetId);
    }
}
