namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Traces each refresh of a file by its refresh id: when it started (and from what), how long
    /// it took, or why it failed.
    /// </summary>
    public interface IRefreshPerformanceTrace
    {
        void RefreshStarted(string filePath, string refreshId, string source);
        void RefreshCompleted(string filePath, long elapsedMilliseconds, string refreshId);
        void RefreshFailed(string filePath, string message, string refreshId);
        bool IsRunning(string refreshId);
    }
}
