using System.Collections.Generic;

namespace SyncInterfaces.Models {
    /// <summary>
    /// A batch of log lines with the machine that sends them; property names are the server's
    /// JSON keys.
    /// </summary>
    public class ServerLogs {
        public const string ERROR_LOG = "error";

        public string machine_id { get; set; }
        public string machine_host { get; set; }
        public string device_type { get; set; }
        public List<ServerLog> logs { get; set; }
    }
}
