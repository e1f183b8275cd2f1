namespace AddinInterfaces.Models.Performance
{
    /// <summary>
    /// What a data manager's forced recalculation of its widgets hands back about its timing (the
    /// function manager answers with its function summaries; other managers answer none).
    /// </summary>
    public class WidgetsPerformanceInfo
    {
    }
}
