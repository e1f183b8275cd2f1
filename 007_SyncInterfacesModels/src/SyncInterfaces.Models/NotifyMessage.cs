namespace SyncInterfaces.Models {
    /// <summary>
    /// The JSON envelope of every message between the service and its clients. Id ties a reply
    /// to its request; Data holds the payload as a JSON string.
    /// </summary>
    public class NotifyMessage {
        public string Id { get; set; }
        public NotifyMessageType MessageType { get; set; }
        public string Data { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }

        public static NotifyMessage Create(string id, NotifyMessageType messageType, string data = null) {
            return new NotifyMessage {Id = id, MessageType = messageType, Data = data};
        }

        public void Update(bool success, string errorMessage) {
            Success = success;
            ErrorMessage = errorMessage;
        }
    }
}
