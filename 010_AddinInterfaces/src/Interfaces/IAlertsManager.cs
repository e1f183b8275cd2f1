namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// User-facing messages at three levels; text comes through ResourceManager.
    /// </summary>
    public interface IAlertsManager
    {
        IResourceManager ResourceManager { get; set; }
        void InfoMessage(string msg);

        void WarnMessage(string msg);

        void ErrorMessage(string msg);
    }
}
