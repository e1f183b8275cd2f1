/*
 * Record of one file's last sync, built by Create from two sync requests: path, folder and
 * modified time come from the item, and document id and result come from the result request.
 */
using System;
using SyncInterfaces;
using SyncInterfaces.Models;

namespace LormeVio.DB {
    /// <summary>
    /// The record of a file's last sync.
    /// </summary>
    public class DBFile {
        public string FilePath { get; set; }
        public string FolderId { get; set; }
        public DateTime FileModifiedTime { get; set; }
        public string DocumentId { get; set; }
        public SyncResult Result { get; set; }

        /// <summary>
        /// A null SyncFileConfig leaves FolderId null.
        /// </summary>
        public static DBFile Create(SyncItemRequest item, SyncItemRequest result) {
            return new DBFile {
                FilePath = item.FilePath,
                FolderId = item.SyncFileConfig?.FolderID,
                FileModifiedTime = item.FileModifiedTime,
                DocumentId = result.ResultDocumentId,
                Result = result.Result
            };
        }
    }
}
