namespace AddinInterfaces.Models.Performance
{
    /// <summary>
    /// Timing of one report's refresh.
    /// </summary>
    public class ReportPerformanceSummary : CommandsPerformanceSummaryBase
    {
    }

    /// <summary>
    /// The reports' timings within one refresh, by report id.
    /// </summary>
    public class ReportPerformanceSummaryAggregate : PerformanceSummaryWithIdsAggregateBase<ReportPerformanceSummary>
    {
    }
}
