using System;
using System.Collections.Generic;

namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// One agent request as a handler sees it: its id, where it came from, its parameters
    /// and the result the handler leaves for the response.
    /// </summary>
    public interface IAgentInvocationContext
    {
        string RequestId { get; }
        string Transport { get; }
        string Principal { get; }
        IDictionary<string, string> Params { get; }
        IProgress<object> Progress { get; }
        object Result { get; set; }
    }
}
