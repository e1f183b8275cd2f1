using System;
using System.Collections.Generic;

namespace TelteBex.AgentChannels
{
    /// <summary>
    /// The request ids dispatched this session, so a repeated id is not executed twice.
    /// </summary>
    public class RequestIdLedger
    {
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
        private readonly object _gate = new object();

        /// <summary>Marks the id; false when it was already marked.</summary>
        public bool TryMark(string requestId)
        {
            lock (_gate)
            {
                return _seen.Add(requestId);
            }
        }
    }
}
