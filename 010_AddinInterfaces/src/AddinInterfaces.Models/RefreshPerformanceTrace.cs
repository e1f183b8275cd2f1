/*
 * Logs refreshes and tracks which refresh ids are running. RefreshStarted adds the id with its
 * file path, and RefreshCompleted or RefreshFailed removes it, so IsRunning is true only between a
 * start and its end. A null id is logged but never tracked.
 */
using System.Collections.Concurrent;
using AddinInterfaces.Interfaces;
using DotNetUtils;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// Logs each refresh's start, end and failure, and keeps the refreshes still running.
    /// </summary>
    public class RefreshPerformanceTrace : IRefreshPerformanceTrace
    {
        /// <summary>
        /// Maps refresh id to file path; a concurrent dictionary, so adds and removes from several
        /// threads need no lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _running = new ConcurrentDictionary<string, string>();

        public void RefreshStarted(string filePath, string refreshId, string source)
        {
            // Starting the same id twice overwrites its file path instead of throwing.
            if (refreshId != null)
                _running[refreshId] = filePath;
            LogHelper.Info($"Refresh started id={refreshId} file={filePath} source={source}");
        }

        public void RefreshCompleted(string filePath, long elapsedMilliseconds, string refreshId)
        {
            if (refreshId != null)
                _running.TryRemove(refreshId, out _);
            LogHelper.Info($"Refresh completed id={refreshId} file={filePath} elapsed={elapsedMilliseconds}ms");
        }

        public void RefreshFailed(string filePath, string message, string refreshId)
        {
            if (refreshId != null)
                _running.TryRemove(refreshId, out _);
            LogHelper.Warn($"Refresh failed id={refreshId} file={filePath} reason={message}");
        }

        public bool IsRunning(string refreshId) => refreshId != null && _running.ContainsKey(refreshId);
    }
}
