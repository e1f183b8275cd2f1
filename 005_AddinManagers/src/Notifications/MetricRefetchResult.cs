namespace AddinManagers.Notifications
{
    /// <summary>
    /// Deferred asks the dispatcher to deliver the request again on the next flush.
    /// </summary>
    public enum MetricRefetchResult
    {
        Applied,
        Deferred
    }
}
