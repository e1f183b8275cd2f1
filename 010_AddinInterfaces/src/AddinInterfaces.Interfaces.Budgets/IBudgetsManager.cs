using System.Threading.Tasks;
using AddinInterfaces.Interfaces;

namespace AddinInterfaces.Interfaces.Budgets
{
    /// <summary>
    /// The workbook's budgets.
    /// </summary>
    public interface IBudgetsManager
    {
        Task<bool> RefreshBudgets(ICallContext context, bool refreshWidgets, AnalyticsData analytics = null);
    }
}
