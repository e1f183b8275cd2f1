using LormeVio.DB;

namespace SyncInterfaces.Interfaces {
    /// <summary>
    /// The local record of synced files, keyed by file path.
    /// </summary>
    public interface IFilesDao {
        DBFile Get(string filePath);
        void AddOrUpdate(DBFile file);
        void Delete(string filePath);
        void DeleteByLocationAndFile(string filePath, string folderId);
        void DeleteByDirectory(string dir);
    }
}
