/*
 * The JSON envelope of an agent command, serialized by Newtonsoft.Json with camelCase property
 * names. The four factories all go through Create, so each envelope carries the request id,
 * command id, file name and sequence. Completed and InProgress carry data, Cancelled and Failed
 * carry none, and only Failed sets the error fields. Properties marked to ignore nulls drop out of
 * the JSON when they are unset.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace AddinInterfaces.AgentChannels.Models
{
    /// <summary>
    /// The envelope an agent command answers with: it echoes the request and command ids and the
    /// file, numbers progress envelopes, and carries either the command's data or, when it failed,
    /// an errorCode (the AgentErrorCode name) and an errorMessage.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class AgentCommandResponse
    {
        public string RequestId { get; set; }
        public string CommandId { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Taken as given from the caller; nothing here checks or advances it.
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// Written as camelCase text rather than a number, so Completed becomes "completed" and
        /// Progress becomes "progress".
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
        public AgentCommandStatus Status { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorCode { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Cancelled and Failed always pass null here, so their JSON has no data key.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object Data { get; set; }

        public static AgentCommandResponse Completed(string requestId, string commandId, string fileName, int sequence, object data) =>
            Create(AgentCommandStatus.Completed, requestId, commandId, fileName, sequence, data);

        /// <summary>
        /// InProgress maps to the Progress status, not to a status of its own name.
        /// </summary>
        public static AgentCommandResponse InProgress(string requestId, string commandId, string fileName, int sequence, object data) =>
            Create(AgentCommandStatus.Progress, requestId, commandId, fileName, sequence, data);

        public static AgentCommandResponse Cancelled(string requestId, string commandId, string fileName, int sequence) =>
            Create(AgentCommandStatus.Cancelled, requestId, commandId, fileName, sequence, null);

        public static AgentCommandResponse Failed(string requestId, string commandId, string fileName, int sequence,
            AgentErrorCode errorCode, string errorMessage)
        {
            var response = Create(AgentCommandStatus.Failed, requestId, commandId, fileName, sequence, null);
            // Uses the enum member name as it stands, e.g. ContentTooLarge; the camelCase strategy
            // renames properties, not this value.
            response.ErrorCode = errorCode.ToString();
            response.ErrorMessage = errorMessage;
            return response;
        }

        private static AgentCommandResponse Create(AgentCommandStatus status, string requestId, string commandId, string fileName, int sequence, object data) =>
            new AgentCommandResponse
            {
                Status = status,
                RequestId = requestId,
                CommandId = commandId,
                FileName = fileName,
                Sequence = sequence,
                Data = data
            };
    }
}
