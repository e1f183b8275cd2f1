namespace SyncInterfaces.Models {
    /// <summary>
    /// The signed-in user's settings that a client hands to the service at login.
    /// </summary>
    public class ConfigSettings {
        public string AccountType { get; set; }
        public bool UseProxy { get; set; }
        public bool BypassProxy { get; set; }
        public int? WebView2DebuggingPort { get; set; }
    }
}
