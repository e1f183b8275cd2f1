/*
 * Immutable presence answer, built only through its static members; OthersPresent yields the
 * StaleReadDetected state.
 */
using System.Collections.Generic;

namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// A presence answer: its state and, when others have the workbook open, their names.
    /// </summary>
    public class AgentPresenceResult
    {
        private AgentPresenceResult(AgentPresenceState state, List<string> otherUserDisplayNames)
        {
            State = state;
            // The name list is never null: Unknown and Solo get an empty one.
            OtherUserDisplayNames = otherUserDisplayNames ?? new List<string>();
        }

        public AgentPresenceState State { get; }

        public List<string> OtherUserDisplayNames { get; }

        /// <summary>
        /// Each read of Unknown or Solo builds a new instance, so callers never share a name list.
        /// </summary>
        public static AgentPresenceResult Unknown => new AgentPresenceResult(AgentPresenceState.Unknown, null);

        public static AgentPresenceResult Solo => new AgentPresenceResult(AgentPresenceState.Solo, null);

        public static AgentPresenceResult OthersPresent(List<string> otherUserDisplayNames) =>
            new AgentPresenceResult(AgentPresenceState.StaleReadDetected, otherUserDisplayNames);
    }
}
