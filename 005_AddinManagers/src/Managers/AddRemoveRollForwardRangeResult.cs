namespace AddinManagers.Managers
{
    /// <summary>
    /// The outcome of adding or removing a roll-forward range.
    /// </summary>
    public enum AddRemoveRollForwardRangeResult
    {
        Success,
        Error,
        InvalidRangeError,
        OnlyOneColumnAllowed,
        AlreadyAdded,
    }
}
