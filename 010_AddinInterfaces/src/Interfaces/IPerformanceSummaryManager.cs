using AddinInterfaces.Models.Performance;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Starts and keeps the performance summaries of refreshes and drill-downs.
    /// </summary>
    public interface IPerformanceSummaryManager
    {
        PerformanceSummary GetLastSummary(ICallContext context);
        PerformanceSummary GetLastSummary(string fileName);
        RefreshPerformanceSummary RefreshStarted(ICallContext context);
        DrillDownPerformanceSummary DrillDownStarted(ICallContext context);
    }
}
