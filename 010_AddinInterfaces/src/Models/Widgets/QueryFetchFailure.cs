namespace AddinInterfaces.Models.Widgets
{
    /// <summary>
    /// Why one query of a function got no data; AskAgainThisRefresh makes the next calculation
    /// ask for it again instead of showing the failure.
    /// </summary>
    public class QueryFetchFailure
    {
        public string Reason { get; set; }
        public bool Retryable { get; set; }
        public bool AskAgainThisRefresh { get; set; }
    }
}
