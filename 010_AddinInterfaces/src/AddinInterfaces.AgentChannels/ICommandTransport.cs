namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// A channel agent requests arrive through and their answers leave by (the agent control sheet).
    /// </summary>
    public interface ICommandTransport
    {
    }
}
