namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// Unknown: no trustworthy answer. Solo: only this user has the workbook open.
    /// StaleReadDetected: others have it open, so what the agent would read or write may be stale.
    /// </summary>
    public enum AgentPresenceState
    {
        Unknown,
        Solo,
        StaleReadDetected
    }
}
