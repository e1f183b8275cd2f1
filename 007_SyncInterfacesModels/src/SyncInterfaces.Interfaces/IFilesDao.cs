namespace SyncInterfaces.Interfaces {
    /// <summary>
    /// The local record of synced files, keyed by file path.
    /// </summary>
    public interface IFilesDao {
        void Delete(string filePath);
    }
}
