namespace SyncInterfaces.Models {
    /// <summary>
    /// The server object a file is synced for, when it is not a plain document (a data query).
    /// </summary>
    public class CustomSyncObject {
        public int DataQueryId { get; set; }
    }
}
