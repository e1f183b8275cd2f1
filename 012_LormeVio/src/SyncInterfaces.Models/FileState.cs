namespace SyncInterfaces.Models {
    /// <summary>
    /// A managed file and the server folder it belongs to.
    /// </summary>
    public class FileState {
        public string FilePath { get; set; }
        public string FolderId { get; set; }
    }
}
