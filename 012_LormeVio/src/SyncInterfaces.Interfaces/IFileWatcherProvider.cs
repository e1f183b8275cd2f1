/*
 * Declares what the sync service needs from whatever watches its folders. Local changes come
 * through the standard FileSystemEventHandler and ErrorEventHandler delegates, a polled change
 * comes with its FileState, and server-side changes arrive as batches of FileReport. The validity
 * checks, CommitFile and ReportError let a caller ask about a path and then record the outcome.
 * The interface itself fixes no call order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SyncInterfaces.Models;

namespace SyncInterfaces.Interfaces {
    /// <summary>
    /// Watches the managed folders and raises their file events; knows the managed files, keyed
    /// by path, and reports on them to the server.
    /// </summary>
    public interface IFileWatcherProvider {
        event FileSystemEventHandler FileChanged;
        event FileSystemEventHandler FileCreated;
        event FileSystemEventHandler FileRenamed;
        event FileSystemEventHandler FileDeleted;
        event ErrorEventHandler FileWatchError;
        /// <summary>
        /// Raised with a FileState rather than FileSystemEventArgs, so a handler gets the folder id
        /// and AutoSyncFolder flag along with the path.
        /// </summary>
        event EventHandler<FileState> FileChangedPolling;
        /// <summary>
        /// Each of the three server-side events carries a whole batch of reports per raise, not one
        /// file.
        /// </summary>
        event Action<List<FileReport>> FileDisconnectedFromServer;
        event Action<List<FileReport>> FileConnectedFromServer;
        event Action<List<FileReport>> FileConfigUpdatedFromServer;

        Dictionary<string, FileState> ManagedFiles { get; }

        void Init();
        void Start();
        void End();
        void UpdateConnection();
        void DoServerPollingNow();
        bool IsValidFileForSync(string filePath);
        bool IsValidFileFromLocalDB(string filePath, DateTime fileModifiedTime);
        /// <summary>
        /// recordModifiedTime is nullable, like DRSyncer's RecordModifiedTime, which stays null
        /// unless its Sync succeeded.
        /// </summary>
        void CommitFile(string filePath, DateTime fileModifiedTime, string documentId, DateTime? recordModifiedTime);
        void ReportError(CustomSyncObject customSyncObject, string text);
        void AddToDeletedConfigFiles(string configFile);
        void TryAddLocalDirectory(string dir);
        FolderRootSettings GetFolderRootSettings(string dir);
        /// <summary>
        /// These two take the new path first and the old path second, while RenameFileBox and
        /// RenameFolder take old then new.
        /// </summary>
        bool IsFileChanged(string fullPath, string oldFullPath);
        bool IsFileRenamed(string fullPath, string oldFullPath);
        bool RenameFileBox(string oldFullPath, string fullPath);
        bool RenameFolder(string oldFullPath, string fullPath);
        IEnumerable<string> GetFilesUnderDirectory(string dir);
        void CancelRunningTests();
        bool UpdatePhysicalFilesPermissions(bool force);
    }
}
