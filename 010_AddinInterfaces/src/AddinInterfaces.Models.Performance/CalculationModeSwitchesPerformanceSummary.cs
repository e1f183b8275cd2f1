namespace AddinInterfaces.Models.Performance
{
    /// <summary>
    /// Timing of a refresh while it switches Excel's calculation mode (manual during the refresh, restored after).
    /// </summary>
    public class CalculationModeSwitchesPerformanceSummary : PerformanceSummaryBase
    {
    }
}
