namespace AddinManagers.Notifications
{
    /// <summary>
    /// Outcome of parsing one notification file: Incomplete may still be mid-write, Invalid never
    /// will be.
    /// </summary>
    public enum NotificationParseResult
    {
        Ok,
        Incomplete,
        Invalid
    }
}
