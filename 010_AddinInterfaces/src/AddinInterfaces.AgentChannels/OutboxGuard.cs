using AddinInterfaces.AgentChannels.Models;

namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// Keeps an answer within what its outbox holds: an envelope over the cap is replaced by a
    /// failed one that says how large it was.
    /// </summary>
    public static class OutboxGuard
    {
        public static bool IsOverCap(int length, int cap) => length > cap;

        public static AgentCommandResponse BuildContentTooLarge(AgentCommandResponse response, int length, int cap) =>
            AgentCommandResponse.Failed(response?.RequestId, response?.CommandId, response?.FileName, response?.Sequence ?? 0,
                AgentErrorCode.ContentTooLarge,
                $"The response is {length} characters, over the {cap} a response cell holds; ask for less (a smaller range, a page).");
    }
}
