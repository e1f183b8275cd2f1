using System;
using SyncInterfaces;

namespace SyncInterfaces.Models {
    /// <summary>
    /// What clients are told about one file's sync.
    /// </summary>
    public class FileReport {
        public string FilePath { get; set; }
        public string FolderId { get; set; }
        public string DocumentId { get; set; }
        public SyncResult Result { get; set; }
        public string ErrorInfo { get; set; }
        public DateTime UTCTime { get; set; }
        public long UTCTimeStamp { get; set; }
    }
}
