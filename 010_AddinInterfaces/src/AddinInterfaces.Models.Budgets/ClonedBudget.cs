using AddinInterfaces.Models.Reports;

namespace AddinInterfaces.Models.Budgets
{
    /// <summary>
    /// A budget range copied to another place of the workbook (a cloned report of the budget kind).
    /// </summary>
    public class ClonedBudget : ClonedReport
    {
        public override string ObjectType => "budget";
    }
}
