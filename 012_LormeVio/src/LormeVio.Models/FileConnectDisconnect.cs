namespace LormeVio.Models {
    /// <summary>
    /// One file a client connects to, or disconnects from, a server folder (guid).
    /// </summary>
    public class FileConnectDisconnect {
        public string file { get; set; }
        public string guid { get; set; }
    }
}
