namespace AddinInterfaces.Models.Performance
{
    /// <summary>
    /// A timed step of a refresh or drill-down, reported in the performance summary.
    /// </summary>
    public interface IPerformanceSummary
    {
        double? TotalTime { get; set; }
        void Start();
        void Stop();
        void Cancel();
    }
}
