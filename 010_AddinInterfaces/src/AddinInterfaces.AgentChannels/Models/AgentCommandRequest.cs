using System.Collections.Generic;

namespace AddinInterfaces.AgentChannels.Models
{
    /// <summary>An agent request as read from its JSON: which command, under which id, with which parameters.</summary>
    public class AgentCommandRequest
    {
        public string RequestId { get; set; }
        public string CommandId { get; set; }
        public int? TimeoutMs { get; set; }
        public Dictionary<string, string> Params { get; set; } = new Dictionary<string, string>();
    }
}
