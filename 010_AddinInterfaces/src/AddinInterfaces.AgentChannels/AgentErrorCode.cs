namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// Why an agent command failed, written by its name into the response (batch items, the
    /// outbox of the agent sheet).
    /// </summary>
    public enum AgentErrorCode
    {
        ValidationFailed,
        InvalidRequest,
        UnknownCommand,
        SheetNotFound,
        InvalidCellAddress,
        DuplicateRequest,
        PrivacyRefused,
        Cancelled,
        Timeout,
        Internal,
        InternalError,
        ContentTooLarge
    }
}
