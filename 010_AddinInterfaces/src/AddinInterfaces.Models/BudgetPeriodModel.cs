namespace AddinInterfaces.Models
{
    /// <summary>
    /// The budget cycle and year of a budget-scenario file (from its cycle and period tags).
    /// </summary>
    public class BudgetPeriodModel
    {
        public string BudgetCycle { get; set; }
        public int? BudgetYear { get; set; }
    }
}
