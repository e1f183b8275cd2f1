namespace AddinManagers.Notifications
{
    /// <summary>
    /// Whether server change notifications can be relied on; anything but Healthy falls back to
    /// the fast poll.
    /// </summary>
    public enum NotificationHealth
    {
        Healthy,
        NotSignedIn,
        FolderMissing,
        SocketDisconnected
    }
}
