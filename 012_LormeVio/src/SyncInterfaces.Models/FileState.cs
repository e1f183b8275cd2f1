namespace SyncInterfaces.Models {
    /// <summary>
    /// A managed file, the folder it belongs to and whether that folder syncs by itself.
    /// </summary>
    public class FileState {
        public string FilePath { get; set; }
        public string FolderId { get; set; }
        public bool AutoSyncFolder { get; set; }
    }
}
