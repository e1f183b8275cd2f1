/*
 * Holds one agent request's id, transport, principal, parameters and progress sink, all fixed at
 * construction, plus a settable Result.
 */
using System;
using System.Collections.Generic;

namespace AddinInterfaces.AgentChannels
{
    public class AgentInvocationContext : IAgentInvocationContext
    {
        public AgentInvocationContext(string requestId, string transport, string principal,
            IDictionary<string, string> parameters, IProgress<object> progress)
        {
            RequestId = requestId;
            Transport = transport;
            Principal = principal;
            // Params is never null: a missing dictionary becomes an empty one, so lookups simply
            // find no key.
            Params = parameters ?? new Dictionary<string, string>();
            Progress = progress;
        }

        public string RequestId { get; }
        public string Transport { get; }
        public string Principal { get; }
        public IDictionary<string, string> Params { get; }
        public IProgress<object> Progress { get; }
        public object Result { get; set; }
    }
}
