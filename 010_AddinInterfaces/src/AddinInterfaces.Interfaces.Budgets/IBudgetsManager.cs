using System.Threading.Tasks;
using AddinInterfaces.Interfaces;

namespace AddinInterfaces.Interfaces.Budgets
{
    /// <summary>
    /// The workbook's budgets.
    /// </summary>
    public interface IBudgetsManager
    {
        System.Collections.Generic.Dictionary<int, AddinInterfaces.Models.Reports.ReportSettingsModel> GetBudgetsSettings(Microsoft.Office.Interop.Excel.Workbook workbook);
        bool UpdateBudgetsSettings(Microsoft.Office.Interop.Excel.Workbook workbook, System.Collections.Generic.Dictionary<int, AddinInterfaces.Models.Reports.ReportSettingsModel> reportsSettings);
        /// <summary>The budget cycle and year of a budget-scenario file (empty otherwise).</summary>
        AddinInterfaces.Models.BudgetPeriodModel GetBudgetPeriod(ICallContext context);
        Task<bool> RefreshBudgets(ICallContext context, bool refreshWidgets, AnalyticsData analytics = null);
        Task<bool> RefreshBudget(ICallContext context, int reportId, bool refreshWidgets = true, AnalyticsData analytics = null);
        void RemoveBudget(Microsoft.Office.Interop.Excel.Workbook workbook, int budgetId);
        bool IsBudgetAvailable(ICallContext context);
        bool CheckAndHandleFiltersAvailability(ICallContext context);
        Talvezo.DotNet.Infra.Abstracts.IBudgetMetadataHandler<Microsoft.Office.Interop.Excel.Workbook, Microsoft.Office.Interop.Excel.Worksheet> MetadataHandler { get; }
        void HandleSheetDeletion(ICallContext context, string sheetName);
    }
}
