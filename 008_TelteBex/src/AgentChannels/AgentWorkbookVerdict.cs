using System.Collections.Generic;

namespace TelteBex.AgentChannels
{
    /// <summary>The workbook-level answer per write dispatch: whether the write is allowed, and
    /// (when the workbook is open elsewhere) who is on it, with the matching block message.</summary>
    public sealed class AgentWorkbookVerdict
    {
        /// <summary>
        /// One shared empty array keeps OpenedByDisplayNames non-null for Allowed without
        /// allocating per call.
        /// </summary>
        private static readonly string[] Nobody = System.Array.Empty<string>();

        /// <summary>The permissive instance.</summary>
        public static readonly AgentWorkbookVerdict Allowed = new AgentWorkbookVerdict(true, Nobody);

        /// <summary>
        /// Private so only Allowed and InUse create instances; a blocking verdict therefore always
        /// has at least one name.
        /// </summary>
        private AgentWorkbookVerdict(bool isAllowed, IReadOnlyList<string> openedBy)
        {
            IsAllowed = isAllowed;
            OpenedByDisplayNames = openedBy;
            // Built once at construction.
            Message = BuildMessage(isAllowed, openedBy);
        }

        /// <summary>True when the write is allowed.</summary>
        public bool IsAllowed { get; }

        /// <summary>Display names of the other users on this workbook; empty when allowed. Never null.</summary>
        public IReadOnlyList<string> OpenedByDisplayNames { get; }

        /// <summary>A blocking verdict for the given users; Allowed for a null or empty list.</summary>
        public static AgentWorkbookVerdict InUse(IReadOnlyList<string> openedBy) =>
            openedBy == null || openedBy.Count == 0 ? Allowed : new AgentWorkbookVerdict(false, openedBy);

        /// <summary>The blocking message (empty when Allowed). Never null.</summary>
        public string Message { get; }

        private static string BuildMessage(bool isAllowed, IReadOnlyList<string> openedBy)
        {
            if (isAllowed)
                return string.Empty;
            // One name reads "Another Talvezo user has this workbook open: Ann. …"; two give
            // "Other Talvezo users have this workbook open: Ann, Bob. …".
            return (openedBy.Count == 1 ? "Another Talvezo user has" : "Other Talvezo users have") +
                   " this workbook open: " + string.Join(", ", openedBy) +
                   ". The agent is paused while the file is co-open.";
        }
    }
}
