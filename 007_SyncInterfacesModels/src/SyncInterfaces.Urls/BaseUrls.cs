namespace SyncInterfaces.Urls {
    /// <summary>
    /// Server routes, relative to the machine address the client is built with.
    /// </summary>
    public class BaseUrls {
        public BaseUrls(string machine) {
            Machine = machine;
        }

        public string Machine { get; }

        public string AddLogs => "api/sync/logs";

        public string PhysicalFilesPermissions => "api/sync/physical-permissions";
    }
}
