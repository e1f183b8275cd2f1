/*
 * Builds relative API paths for budget commands and cloning, putting the ID into the exreports
 * reports path.
 */
using SyncInterfaces.Urls;

namespace AddinAPI.Urls
{
    public class BudgetsUrls: BaseUrls
    {
        public BudgetsUrls(string machine) : base(machine) { }

        public string GetBudgetCommands(int budgetId) => $"api/exreports/reports/{budgetId}/commands";
        public string CloneReport(int reportId) => $"api/exreports/reports/{reportId}/clone";
    }
}
