using System;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// How an expired session (taken over by the server) ends: the predicate is set at start from a feature flag.
    /// </summary>
    public class SessionExpiryGate
    {
        public Func<bool> LegacyImmediateLogout { get; set; }
    }
}
