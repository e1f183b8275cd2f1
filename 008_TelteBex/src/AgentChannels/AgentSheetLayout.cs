/*
 * Fixed layout of the agent control sheet: its sheet name and schema version, the defined names
 * that locate its cells, the rows and columns of the inbox, outbox and status lists, timing
 * intervals, and the status words for the status column.
 */
namespace TelteBex.AgentChannels
{
    public static class AgentSheetLayout
    {
        public const string SheetName = "__dr_agent";
        public const string SchemaVersion = "1.0";

        public const string MetaRange = "dr_agent_meta";
        public const string NextRange = "dr_agent_next";
        public const string SeqRange = "dr_agent_seq";
        public const string CancelSeqRange = "dr_agent_cancel_seq";
        public const string HeartbeatRange = "dr_agent_listener_heartbeat";
        public const string InboxRange = "dr_agent_inbox";
        public const string OutboxRange = "dr_agent_outbox";
        public const string StatusRange = "dr_agent_status";

        /// <summary>
        /// Data begins at row 2, so row 1 lies outside every list's data area.
        /// </summary>
        public const int FirstDataRow = 2;
        public const int DefaultMaxRows = 256;
        /// <summary>
        /// Inbox, outbox and status sit in columns 1, 2 and 3, that is A, B and C.
        /// </summary>
        public const int InboxColumn = 1;
        public const int OutboxColumn = 2;
        public const int StatusColumn = 3;

        public const int HeartbeatIntervalMs = 2000;
        public const int LivenessLogIntervalMs = 10000;
        /// <summary>
        /// 32000 stays below Excel's 32,767-character limit for text in a single cell.
        /// </summary>
        public const int MaxOutboxChars = 32000;

        public const string StatusQueued = "queued";
        public const string StatusRunning = "running";
        public const string StatusProgress = "progress";
        public const string StatusDone = "done";
        public const string StatusFailed = "failed";
        public const string StatusCancelled = "cancelled";
        public const string StatusCancelRequested = "cancel-requested";
    }
}
