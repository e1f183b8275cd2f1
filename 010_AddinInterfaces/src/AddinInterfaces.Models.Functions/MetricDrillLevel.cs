namespace AddinInterfaces.Models.Functions
{
    /// <summary>The level a metric is drilled at: the metric's own rows or the raw rows under them.</summary>
    public static class MetricDrillLevel
    {
        public const string Metric = "metric";
        public const string Raw = "raw";

        /// <summary>A level name in its sent form, lower case; an empty one is the metric level.</summary>
        public static string Normalize(string level)
            => string.IsNullOrWhiteSpace(level) ? Metric : level.Trim().ToLowerInvariant();
    }
}
