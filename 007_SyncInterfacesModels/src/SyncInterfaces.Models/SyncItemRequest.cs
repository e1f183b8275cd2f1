/*
 * Holds one queued file's sync state between tries. Init reloads the folder config and resets the
 * outcome. After an IFileSync run, FillResult copies its status, result, error, document id and
 * record time back. IsTimeForItem holds the next try until NextSyncTime, and GetKey returns
 * FilePath as the ISearchableItem key.
 */
using System;
using System.IO;
using DotNetUtils.Interfaces;
using SyncInterfaces.Interfaces;

namespace SyncInterfaces.Models {
    /// <summary>
    /// One file waiting to be synced, keyed by its path, with the outcome of its last try.
    /// </summary>
    public class SyncItemRequest : ISearchableItem {
        public string FilePath { get; set; }
        public DateTime? NextSyncTime { get; set; }
        public SyncStatus Status { get; set; }
        public bool UseCachedDates { get; set; }
        public int FailedAttempts { get; set; }
        public DateTime FileModifiedTime { get; set; }
        public SyncFileConfig SyncFileConfig { get; set; }
        public CustomSyncObject CustomSyncObject { get; set; }
        public SyncResult Result { get; set; }
        public string LastError { get; set; }
        public string ResultDocumentId { get; set; }
        public DateTime? RecordModifiedTime { get; set; }

        public bool IsSuccess => Result == SyncResult.Success;

        /// <summary>
        /// NotChanged and NotRelevant count as finished just like Success; None, Started,
        /// ServerFileNotFound, SkippedNotAuthorized and Failed do not.
        /// </summary>
        public bool IsCompletedOrNotRelevant =>
            IsSuccess || Result == SyncResult.NotChanged || Result == SyncResult.NotRelevant;

        public string GetKey() => FilePath;

        /// <summary>
        /// A null NextSyncTime means the item is due now; the comparison is against UtcNow, so
        /// NextSyncTime has to be set in UTC.
        /// </summary>
        public bool IsTimeForItem() => NextSyncTime == null || NextSyncTime <= DateTime.UtcNow;

        public void InitFileLastWrite() {
            FileModifiedTime = File.GetLastWriteTimeUtc(FilePath);
        }

        /// <summary>
        /// Loads the folder's config and clears the outcome of the previous try.
        /// </summary>
        public void Init() {
            // SyncFileConfig becomes null when neither the file's folder nor any folder above it
            // has a config, or when one can't be read or written.
            SyncFileConfig = SyncFileConfig.TryInitConfigFile(Path.GetDirectoryName(FilePath));
            Status = SyncStatus.Initialized;
            Result = SyncResult.None;
            // ResultDocumentId and RecordModifiedTime are not cleared here and keep the previous
            // try's values until FillResult overwrites them.
            LastError = null;
        }

        public void FillResult(IFileSync fileSync) {
            Status = fileSync.Status;
            Result = fileSync.Result;
            LastError = fileSync.LastError;
            ResultDocumentId = fileSync.DocumentId;
            RecordModifiedTime = fileSync.RecordModifiedTime;
        }

        public string ToHelpString() => $"Sync of {Path.GetFileName(FilePath)} ended with {Result}. ";
    }
}
