namespace AddinManagers.Notifications
{
    /// <summary>
    /// Last known answer of the presence heartbeat route.
    /// </summary>
    public enum PresenceHeartbeatState
    {
        Unknown,
        Answering,
        Failing,
        NotFound
    }
}
