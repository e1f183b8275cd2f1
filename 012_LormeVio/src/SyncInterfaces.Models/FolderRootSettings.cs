namespace SyncInterfaces.Models {
    /// <summary>
    /// How a managed root folder syncs: by itself (AutoSync), and with its subfolders or not.
    /// </summary>
    public class FolderRootSettings {
        public bool AutoSync { get; set; }
        public bool FolderIncludeSub { get; set; }
    }
}
