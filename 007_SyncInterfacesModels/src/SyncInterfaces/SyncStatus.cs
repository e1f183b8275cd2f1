namespace SyncInterfaces {
    /// <summary>
    /// Where a queued sync request stands.
    /// </summary>
    public enum SyncStatus {
        Ready,
        Initialized,
        Syncing,
        Done,
    }
}
