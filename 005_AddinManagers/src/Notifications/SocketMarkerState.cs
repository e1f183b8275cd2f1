namespace AddinManagers.Notifications
{
    /// <summary>
    /// What the desktop app's socket marker file says about its connection.
    /// </summary>
    public enum SocketMarkerState
    {
        Absent,
        Unknown,
        Connected,
        Disconnected
    }
}
