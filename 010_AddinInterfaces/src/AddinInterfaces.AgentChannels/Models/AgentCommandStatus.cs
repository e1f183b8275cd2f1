namespace AddinInterfaces.AgentChannels.Models
{
    /// <summary>Where an agent command stands, as its response reports it.</summary>
    public enum AgentCommandStatus
    {
        Progress,
        Completed,
        Failed,
        Cancelled
    }
}
