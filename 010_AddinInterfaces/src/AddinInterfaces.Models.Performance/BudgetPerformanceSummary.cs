namespace AddinInterfaces.Models.Performance
{
    /// <summary>
    /// Timing of one budget's refresh.
    /// </summary>
    public class BudgetPerformanceSummary : CommandsPerformanceSummaryBase
    {
    }

    /// <summary>
    /// The budgets' timings within one refresh, by budget id.
    /// </summary>
    public class BudgetPerformanceSummaryAggregate : PerformanceSummaryWithIdsAggregateBase<BudgetPerformanceSummary>
    {
    }
}
