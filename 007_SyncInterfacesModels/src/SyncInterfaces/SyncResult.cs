namespace SyncInterfaces {
    /// <summary>
    /// Outcome of one file's sync.
    /// </summary>
    public enum SyncResult {
        None,
        Started,
        Success,
        NotChanged,
        NotRelevant,
        ServerFileNotFound,
        SkippedNotAuthorized,
        Failed,
    }
}
