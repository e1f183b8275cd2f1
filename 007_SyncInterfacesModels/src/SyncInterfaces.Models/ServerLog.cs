namespace SyncInterfaces.Models {
    /// <summary>
    /// One log line for the server; property names are the server's JSON keys.
    /// </summary>
    public class ServerLog {
        public string action { get; set; }
        public string file_name { get; set; }
        public string location { get; set; }
        public string text { get; set; }
        public int? query_id { get; set; }
    }
}
