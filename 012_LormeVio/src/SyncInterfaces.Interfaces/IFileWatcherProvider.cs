using System.Collections.Generic;
using SyncInterfaces.Models;

namespace SyncInterfaces.Interfaces {
    /// <summary>
    /// Knows the files the service manages, keyed by path, and reports on them to the server.
    /// </summary>
    public interface IFileWatcherProvider {
        Dictionary<string, FileState> ManagedFiles { get; }
        void CancelRunningTests();
        bool UpdatePhysicalFilesPermissions(bool force);
    }
}
