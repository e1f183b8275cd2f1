namespace AddinInterfaces.Models.Errors
{
    /// <summary>One metric error code: its card texts and the resolver that shows it.</summary>
    public class MetricErrorInfo
    {
        public string Code { get; set; }
        public string Header { get; set; }
        public string Description { get; set; }
        public string ResolverName { get; set; }
        /// <summary>The server's message carries the reason and is shown rather than the catalog text.</summary>
        public bool KeepsServerMessage { get; set; }
    }
}
