namespace AddinInterfaces.Models.Performance
{
    /// <summary>
    /// Whether a function's calculation is counted before or after its API call.
    /// </summary>
    public enum PerformanceMode
    {
        None,
        PriorApi,
        PostApi
    }
}
