using DotNetUtils;

namespace SyncInterfaces.Models {
    /// <summary>
    /// The error body the server answers with.
    /// </summary>
    public class ServerError {
        public string Message { get; set; }

        /// <summary>
        /// Null when json is blank or is not an error object.
        /// </summary>
        public static ServerError TryLoadFromJson(string json) {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try {
                return Utils.DeserializeJSON<ServerError>(json);
            } catch {
                return null;
            }
        }
    }
}
