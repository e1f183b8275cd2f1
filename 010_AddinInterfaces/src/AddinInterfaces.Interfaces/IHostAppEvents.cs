namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The host application's event handlers (Excel, PowerPoint); EnableEvents mutes them while the
    /// add-in changes documents itself.
    /// </summary>
    public interface IHostAppEvents
    {
        bool EnableEvents { get; set; }
        void Init();
        void End();
    }
}
