namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// Tells whether other users have a workbook open, for the agent's privacy gate.
    /// </summary>
    public interface IAgentPresenceSource
    {
        AgentPresenceResult GetPresence(string workbookFullName);
    }
}
