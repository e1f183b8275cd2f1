using System;
using SyncInterfaces.Models;

namespace SyncInterfaces.Interfaces {
    /// <summary>
    /// Syncs one file with the server: InitSync, IsSyncable, Sync, then FinalizeSync whatever
    /// happened.
    /// </summary>
    public interface IFileSync {
        SyncItemRequest FileSyncRequest { get; }
        SyncStatus Status { get; }
        SyncResult Result { get; }
        string LastError { get; }
        string DocumentId { get; }
        DateTime? RecordModifiedTime { get; }
        bool InitSync();
        bool IsSyncable();
        bool Sync();
        void FinalizeSync();
    }
}
